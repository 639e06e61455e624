/*
 * Writes timestamped text lines, command headers, raw bytes and stitch fragment data to per-name
 * log files, with an optional binary export file. SetLoggerPath must run before any Logger is
 * constructed, because the constructor builds its paths from the shared folder once. Each
 * text-writing method gets a writer from GetStreamWriter, writes, flushes and closes it, so no
 * handle stays open between calls. Relative times are milliseconds since SetLoggerPath.
 */
using System.IO;
using System.Runtime.InteropServices;
using OptimaCommands;

namespace EcOnPc
{
    public class Logger
    {
        public bool EnableLog
        {
            get { return enableLog; }
            set { enableLog = value; }
        }

        public bool CreateNewFile
        {
            get { return createNewFile; }
            set { createNewFile = value; }
        }

        /// <summary>
        /// Baseline tick count shared by all instances. Unsigned subtraction from it wraps, so
        /// elapsed time survives the 32-bit tick rollover: for example, 5 - 4294967290 gives 11.
        /// </summary>
        private static uint TimeStamp;

        private string filePath = "log.txt";
        private string filePathLong = "log.txt";
        private string filePathBin = "log.exp";

        private static string workingFolder;
        private bool mFullFragment = false;
        private bool mBinaryExp = false;

        private bool enableLog = false;
        private bool createNewFile = false;

        /// <summary>
        /// Paths are fixed here, so a later SetLoggerPath does not move existing loggers. For
        /// example, folder D:\data and name comm give D:\data\comm.txt, D:\data\commlong.txt and
        /// D:\data\comm.exp.
        /// </summary>
        public Logger(string name)
        {
            filePath = workingFolder + @"\" + name + ".txt";
            filePathLong = workingFolder + @"\" + name + "long.txt";
            filePathBin = workingFolder + @"\" + name + ".exp";
        }

        [DllImport("Kernel32.dll")]
        private static extern uint GetTickCount();

        /// <summary>
        /// Both fields are static, so this changes the folder for every later logger and resets the
        /// timestamp baseline for all of them.
        /// </summary>
        public static void SetLoggerPath(string pathName)
        {
            workingFolder = pathName;
            TimeStamp = GetTickCount();
        }

        /// <summary>
        /// Returns a writer at the end of fileName, or null when logging is off or opening fails;
        /// the caller must close it. A pending createNewFile lets one write through even with
        /// enableLog false, after which it is cleared and later calls return null.
        /// </summary>
        public StreamWriter GetStreamWriter(string fileName)
        {
            if (!enableLog && !createNewFile)
                return null;

            FileInfo fi = new FileInfo(fileName);
            FileStream fs = null;

            try
            {
                if (fi.Exists)
                {
                    // Files of 500000 bytes or more are truncated and restarted rather than grown
                    // further; a pending createNewFile also forces truncation.
                    if (fi.Length >= 500000 || createNewFile)
                        fs = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite);
                    else
                        fs = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite);
                }
                else
                {
                    fs = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite);
                }
            }
            catch (IOException)
            {
                if (fs != null)
                    fs.Close();
                // Any IOException while opening turns logging off for this instance, so later
                // calls return null without retrying.
                enableLog = false;
                return null;
            }
            // A fresh file is made once; later writes append to it.
            createNewFile = false;


            StreamWriter w = new StreamWriter(fs);
            // FileMode.Open starts at position zero, so seeking to the end makes writes append
            // instead of overwriting earlier text.
            w.BaseStream.Seek(0, SeekOrigin.End);
            return w;
        }

        public void WriteLogLine(string input)
        {
            // Starts a new line stamped with local time and date, then writes the text with no
            // trailing newline.
            StreamWriter w = GetStreamWriter(filePath);

            if (w == null)
                return;

            w.WriteLine();
            w.Write("{0} {1} ", System.DateTime.Now.ToLongTimeString(), System.DateTime.Now.ToShortDateString());
            w.Write(input);
            w.Flush();
            w.Close();
        }

        public void WriteLogLineEx(string input)
        {
            StreamWriter w = GetStreamWriter(filePath);

            if (w == null)
                return;

            w.WriteLine();
            uint diff = GetTickCount() - TimeStamp;
            // The length check keeps Substring from throwing on inputs shorter than 11 characters.
            // Lines starting with <GUICommand get two leading spaces: with diff 1234 the line
            // begins "  1234\t" instead of "1234\t".
            if ((input.Length >= 11) && input.Substring(0, 11) == "<GUICommand")
                w.Write("  {0}\t", diff.ToString());
            else
                w.Write("{0}\t", diff.ToString());

            w.Write(input);
            w.Flush();
            w.Close();
        }

        public void WriteLog(string input)
        {
            // Writes no newline before or after the text, so it continues whatever line the
            // previous entry left open.
            StreamWriter w = GetStreamWriter(filePath);

            if (w == null)
                return;

            w.Write(input);
            w.Flush();
            w.Close();
        }

        public void WriteError(string input, int code)
        {
            StreamWriter w = GetStreamWriter(filePath);

            if (w == null)
                return;

            w.WriteLine();

            // A zero code drops the number: code 7 gives "ERROR 7: text (time date) " while code 0
            // gives "ERROR: text (time date) ".
            if (code != 0)
                w.Write(
                    "ERROR {0}: {1} ({2} {3}) ",
                    code,
                    input,
                    System.DateTime.Now.ToLongTimeString(),
                    System.DateTime.Now.ToShortDateString());
            else
                w.Write("ERROR: {0} ({1} {2}) ", input, System.DateTime.Now.ToLongTimeString(), System.DateTime.Now.ToShortDateString());

            w.Flush();
            w.Close();
        }

        public void WriteException(string input, System.Exception ex)
        {
            StreamWriter w = GetStreamWriter(filePath);

            if (w == null)
                return;

            w.WriteLine();
            // The exception message comes first and the caller's text second.
            w.Write(
                "EXCEPTION {0}: {1} ({2} {3}) ",
                ex.Message,
                input,
                System.DateTime.Now.ToLongTimeString(),
                System.DateTime.Now.ToShortDateString());

            w.Flush();
            w.Close();
        }

        public void WriteReply(string input)
        {
            StreamWriter w = GetStreamWriter(filePath);

            if (w == null)
                return;

            w.WriteLine();
            w.Write("\t" + input);
            w.Flush();
            w.Close();
        }

        public void WriteHeader(ref OptimaCmdHeader cmdHeader, int nbOfBytes, string type)
        {
            StreamWriter w = GetStreamWriter(filePath);

            if (w == null)
                return;

            w.WriteLine();
            uint diff = GetTickCount() - TimeStamp;
            // Casting to TOptimaCmdId makes ToString print the member name, or the number when no
            // member matches. Fields are tab-separated, ending with the byte count and type label
            // in parentheses.
            TOptimaCmdId id = (TOptimaCmdId)cmdHeader.CmdId;
            w.Write(
                "{0}\t{1} {2}\t{3} {4} {5} {6}\t({7} {8})\t",
                diff.ToString(),
                cmdHeader.ReceiverId.ToString(),
                id.ToString(),
                cmdHeader.SenderId.ToString(),
                cmdHeader.DataByte1.ToString(),
                cmdHeader.DataByte2.ToString(),
                cmdHeader.CmdChecksum.ToString(),
                nbOfBytes.ToString(),
                type);
            w.Flush();
            w.Close();
        }

        public void WriteCounts(int counts)
        {
            StreamWriter w = GetStreamWriter(filePath);

            if (w == null)
                return;

            // Writes no newline, so the count lands at the end of the current line after a space.
            w.Write(" {0}", counts.ToString());
            w.Flush();
            w.Close();
        }

        public void WriteGarbage(byte[] buff, int nbOfBytes)
        {
            StreamWriter w = GetStreamWriter(filePath);

            if (w == null)
                return;

            w.WriteLine();
            uint diff = GetTickCount() - TimeStamp;
            w.Write("{0} garbage ", diff.ToString());
            // Prints every byte of the buffer in decimal regardless of nbOfBytes, which only
            // appears in parentheses at the end.
            for (int i = 0; i < buff.Length; i++)
            {
                w.Write("{0} ", buff[i].ToString());
            }
            w.Write("({0})", nbOfBytes.ToString());
            w.Flush();
            w.Close();
        }

        public void WriteFragment(ExpFragmentBuffer fragmentBuffer, int validElements, 
            byte ChecksumLest, byte ChecksumL, byte ChecksumH, byte ChecksumHest)
        {
            StreamWriter w = GetStreamWriter(filePath);

            if (w == null)
                return;

            // The per-element text and the binary export run only when mFullFragment is set; the
            // checksum line below is written either way.
            if (mFullFragment)
            {
                for (int i = 0; i < validElements; i++)
                {
                    // Only elements with code 5 are listed, each followed by its buffer index in
                    // parentheses.
                    if (fragmentBuffer.expFragment[i].code == 5)
                    {
                        w.WriteLine();
                        w.Write(
                            "{0} {1} {2} {3} ({4})",
                            fragmentBuffer.expFragment[i].deltaX.ToString(),
                            fragmentBuffer.expFragment[i].deltaY.ToString(),
                            fragmentBuffer.expFragment[i].RPM.ToString(),
                            fragmentBuffer.expFragment[i].code.ToString(),
                            i.ToString());
                    }
                }

                // FileMode.Open requires the .exp file to exist already, and a failure to open it
                // is not caught here.
                using (FileStream fs = new FileStream(filePathBin, FileMode.Open, FileAccess.ReadWrite))
                {
                    using (BinaryWriter wb = new BinaryWriter(fs))
                    {
                        wb.BaseStream.Seek(0, SeekOrigin.End);
                        for (int i = 0; i < validElements; i++)
                        {
                            // A nonzero code is written as 0x80 followed by the code byte, ahead
                            // of that element's deltas. Each delta is then cast to a single byte.
                            if (fragmentBuffer.expFragment[i].code != 0)
                            {
                                wb.Write((byte)0x80);
                                wb.Write((byte)fragmentBuffer.expFragment[i].code);
                            }

                            wb.Write((byte)fragmentBuffer.expFragment[i].deltaX);
                            wb.Write((byte)fragmentBuffer.expFragment[i].deltaY);
                        }
                        // Any count other than 2000 gets a closing 0x80, 0x01 pair after the
                        // elements.
                        if (validElements != 2000)
                        {
                            wb.Write((byte)0x80);
                            wb.Write((byte)1);
                        }
                        wb.Flush();
                        wb.Close();
                    }
                }
            }
            w.WriteLine();
            // Checksum bytes are printed from Hest down to Lest, the reverse of the parameter
            // order.
            w.Write("{0} {1} {2} {3} (checksumme of {4} stitches)",
                ChecksumHest.ToString(),
                ChecksumH.ToString(),
                ChecksumL.ToString(),
                ChecksumLest.ToString(),
                validElements.ToString());
            w.Flush();
            w.Close();
        }

        public void WriteBinaryExp(ExpFragmentBuffer fragmentBuffer, int validElements)
        {
            // Writes the same byte stream as WriteFragment's binary part, but without the closing
            // pair. It runs only when mBinaryExp is set and bypasses GetStreamWriter, so enableLog
            // has no effect on it.
            if (mBinaryExp)
            {
                using (FileStream fs = new FileStream(filePathBin, FileMode.Open, FileAccess.ReadWrite))
                {
                    using (BinaryWriter w = new BinaryWriter(fs))
                    {
                        w.BaseStream.Seek(0, SeekOrigin.End);
                        for (int i = 0; i < validElements; i++)
                        {
                            if (fragmentBuffer.expFragment[i].code != 0)
                            {
                                w.Write((byte)0x80);
                                w.Write((byte)fragmentBuffer.expFragment[i].code);
                            }

                            w.Write((byte)fragmentBuffer.expFragment[i].deltaX);
                            w.Write((byte)fragmentBuffer.expFragment[i].deltaY);
                        }
                        w.Flush();
                        w.Close();
                    }
                }
            }
        }
    }
}
