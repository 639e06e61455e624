/*
 * Collects received bytes in a linear 16384-byte array and cuts them into header-sized command
 * frames, skipping bytes that do not start a valid frame. PutByte appends bytes, and
 * EvaluateBufferStatus searches from the lower end for a frame that passes VerifyChecksum.
 * ReleaseGarbage then drops the bytes before that frame, and GetSixPack consumes the frame. The
 * index fields restart at zero only when the unprocessed part becomes empty, which is the only way
 * space is reclaimed. Consumed frames feed a small state machine that extracts a progress counter,
 * and several flags are exposed as read-and-clear properties.
 */
namespace EcOnPc {
    using System;

    public class ReceiverBuffer {
        /// <summary>
        /// Capacity in bytes. The array never wraps, so PutByte reports bsFull once the write index
        /// reaches this value.
        /// </summary>
        private const int kBufLen = 16384;

        //--- Buffer ------------------
        private byte[] mRecvBuffer;
        /// <summary>
        /// Next write position. The bytes from mRecvBufferLowerEndIndex up to here are unprocessed,
        /// and mRecvValidLen counts them.
        /// </summary>
        private int mRecvIndex;
        private int mRecvValidLen;
        private int mRecvBufferLowerEndIndex;
        public int UnprocessedLen {
            get { return mRecvValidLen; }
        }

        /// <summary>
        /// Counts leading unprocessed bytes found not to start a valid frame. While it is nonzero,
        /// no frame is reported until ReleaseGarbage drops those bytes.
        /// </summary>
        private int mGarbageCounter;

        //--- SixPack ------------------
        private OptimaCommands.OptimaCmdHeader mSixPack;
        private bool mSixPackValid;

        private Logger mLogInput;
        public Logger LogInput {
            get { return mLogInput; }
        }

        //--- ProgressDetection ------------------
        // mPDS: progress detection status
        private enum TPrgogressDetectionStatus {
            pdsIdle, pdsSpeedRequest
        }
        private TPrgogressDetectionStatus mPDS = TPrgogressDetectionStatus.pdsIdle;
        private int mReceiverCounter;
        private int mProgressCounter;
        private bool mProgressCounterValid;
        /// <summary>
        /// Read-and-clear: returns true only once per counter captured by ProgressDetectionEx. It
        /// still hands out the last counter when it returns false.
        /// </summary>
        public bool GetProgressCounter(ref int progressCounter) {
            bool ret = mProgressCounterValid;
            mProgressCounterValid = false;
            progressCounter = mProgressCounter;
            return ret;
        }

        public enum TBufferStatus {
            bsUndef, bsSixPackReady, bsGarbage, bsFull
        }

        // --- PollDetection ---
        // mNextPoll tells the CommandHandler that it is time
        // for the next Poll after reception of three
        // relais commands
        private bool mNextPoll;
        public bool NextPoll {
            get {
                bool tmp = mNextPoll;
                mNextPoll = false;
                return tmp;
            }
        }
         
        //--- EmSmDetection ---------------
        private bool mEmSmIsTalking;
        /// <summary>
        /// Set by every PutByte and cleared on read, so it reports whether any byte arrived since
        /// the previous read.
        /// </summary>
        public bool EmSmIsTalking {
            get {
                bool tmp = mEmSmIsTalking;
                mEmSmIsTalking = false;
                return tmp;
            }
        }

        //--- StartDetection ---------------
        // enum TStartDetectionStatus: sds = start detection status
        private enum TStartDetectionStatus {
            sdsIdle, sdsDeviceStatusReuest
        }

        //--- SpeedDetection ---------------
        private static int mNmSpeed;


        //--- constructor ------------------
        public ReceiverBuffer() {
            mRecvBuffer = new byte[kBufLen];

            mLogInput = new Logger("LogInput");
            mLogInput.EnableLog = false;
        }

        /// <summary>
        /// Discards all unprocessed bytes and all detection state. The array contents, the cached
        /// header and the static speed value are left unchanged.
        /// </summary>
        public void Empty() {
            mRecvIndex = 0;
            mRecvValidLen = 0;
            mRecvBufferLowerEndIndex = 0;

            mGarbageCounter = 0;

            mSixPackValid = false;

            mReceiverCounter = 0;
            mPDS = TPrgogressDetectionStatus.pdsIdle;
            mProgressCounter = 0;
            mProgressCounterValid = false;

            mNextPoll = false;

            mEmSmIsTalking = false;
        }

        //--- ReceiverBuffer ------

        public TBufferStatus PutByte(byte c) {
            mRecvValidLen++;
            mRecvBuffer[mRecvIndex++] = c;
            mReceiverCounter++;

            mEmSmIsTalking = true;

            // The byte that fills the last slot is still stored and counted before bsFull is
            // returned.
            if (mRecvIndex >= mRecvBuffer.Length) {
                return TBufferStatus.bsFull;
            }
            return TBufferStatus.bsUndef;
        }

        public unsafe TBufferStatus EvaluateBufferStatus() {
            // A pending garbage count and a found frame are remembered between calls, so repeated
            // calls do not rescan. Garbage is reported first.
            if (mGarbageCounter > 0) {
                return TBufferStatus.bsGarbage;
            }
            if (mSixPackValid) {
                return TBufferStatus.bsSixPackReady;
            }

            // Clears the header left by the previous search, so a scan that finds nothing leaves
            // no stale fields.
            mSixPack.ReceiverId = 0;
            mSixPack.CmdId = 0;
            mSixPack.SenderId = 0;
            mSixPack.DataByte1 = 0;
            mSixPack.DataByte2 = 0;
            mSixPack.CmdChecksum = 0;

            // Slides a header-sized window forward one byte at a time and counts each failing
            // start position as garbage. Example: with 8 unprocessed bytes and a valid frame
            // starting at offset 1, the first window fails, mGarbageCounter becomes 1, the second
            // window passes, and the call returns bsGarbage.
            while (mRecvValidLen - mGarbageCounter >= sizeof(OptimaCommands.OptimaCmdHeader)) {

                mSixPack.ReceiverId = mRecvBuffer[mRecvBufferLowerEndIndex + mGarbageCounter];
                mSixPack.CmdId = mRecvBuffer[mRecvBufferLowerEndIndex + mGarbageCounter + 1];
                mSixPack.SenderId = mRecvBuffer[mRecvBufferLowerEndIndex + mGarbageCounter + 2];
                mSixPack.DataByte1 = mRecvBuffer[mRecvBufferLowerEndIndex + mGarbageCounter + 3];
                mSixPack.DataByte2 = mRecvBuffer[mRecvBufferLowerEndIndex + mGarbageCounter + 4];
                mSixPack.CmdChecksum = mRecvBuffer[mRecvBufferLowerEndIndex + mGarbageCounter + 5];

                // Passed by ref because VerifyChecksum may rewrite the sender and checksum of a
                // CmdId 98 frame. The rewritten values are what GetSixPack later returns.
                if (VerifyChecksum(ref mSixPack)) {
                    // no garbage
                    mSixPackValid = true;
                    break;
                }
                mGarbageCounter++;
            }

            // When both garbage and a frame are found, garbage wins. After ReleaseGarbage, the
            // next call returns bsSixPackReady from the remembered flag, because the lower end
            // then points at the frame.
            if (mGarbageCounter > 0) {
                return TBufferStatus.bsGarbage;
            }
            if (mSixPackValid) {
                return TBufferStatus.bsSixPackReady;
            }

            return TBufferStatus.bsUndef;
        }

        public int ReleaseGarbage() {
            if (mGarbageCounter == 0)
                return 0;
            else {
                // Copies the skipped bytes for the log while advancing the lower end past them.
                byte[] ba = new byte[mGarbageCounter];
                for (int i = 0; i < mGarbageCounter; i++) {
                    ba[i] = mRecvBuffer[mRecvBufferLowerEndIndex++];
                }
                mRecvValidLen -= mGarbageCounter;
                mLogInput.WriteGarbage(ba, mRecvValidLen);

                // Once nothing unprocessed remains, all indices restart at zero so the array is
                // reused from its start. Otherwise the consumed prefix stays occupied.
                if (mRecvValidLen <= 0 ||
                    mRecvBufferLowerEndIndex >= mRecvIndex) {

                    mRecvValidLen = 0;
                    mRecvIndex = 0;
                    mRecvBufferLowerEndIndex = 0;
                }

                mGarbageCounter = 0;

                return ba.Length;
            }
        }

        public unsafe OptimaCommands.OptimaCmdHeader GetSixPack() {
            // Without a prior bsSixPackReady, this logs an error and returns an all-zero header
            // without consuming anything.
            if (!mSixPackValid) {
                mLogInput.WriteError("ReceiverBuffer GetSixPack", 0);

                mSixPack.ReceiverId = 0;
                mSixPack.CmdId = 0;
                mSixPack.SenderId = 0;
                mSixPack.DataByte1 = 0;
                mSixPack.DataByte2 = 0;
                mSixPack.CmdChecksum = 0;

                return mSixPack;
            }

            // Continuing the example: ReleaseGarbage left 7 bytes, this consumes one header, and 1
            // byte stays for a later frame.
            mRecvValidLen -= sizeof(OptimaCommands.OptimaCmdHeader);
            mRecvBufferLowerEndIndex += sizeof(OptimaCommands.OptimaCmdHeader);

            if (mRecvValidLen <= 0 ||
                mRecvBufferLowerEndIndex >= mRecvIndex) {

                mRecvValidLen = 0;
                mRecvIndex = 0;
                mRecvBufferLowerEndIndex = 0;
            }

            mSixPackValid = false;
            // Runs on every consumed frame in arrival order, because the state machine pairs a
            // request with the frame that follows it. Its return value is not used here.
            ProgressDetectionEx(ref mSixPack);

            mLogInput.WriteHeader(ref mSixPack, mRecvValidLen, "bytes todo");

             // A frame with CmdId 50 from sender 40 is logged a second time unless the low four
             // bits of DataByte1 are 7, 9 or 11.
             if(mSixPack.CmdId == 50 &&
                mSixPack.SenderId == 40) {
                switch (mSixPack.DataByte1 & 0x0F) {
                    case 7:
                    case 9:
                    case 11:
                        break;
                    default:
                        mLogInput.WriteHeader(ref mSixPack, mRecvValidLen, "bytes todo");
                        break;
                }
            }
            return mSixPack;
        }

        /// <summary>
        /// A two-state machine over consumed frames. Frames addressed to 42 are ignored and leave
        /// the state unchanged. It returns true for a matching request in pdsIdle or for a matching
        /// answer immediately after one.
        /// </summary>
        private bool ProgressDetectionEx(ref OptimaCommands.OptimaCmdHeader hdr) {
            if (hdr.ReceiverId == 42) return false;

            bool ret = false;

            switch (mPDS) {
                case TPrgogressDetectionStatus.pdsIdle:
                    if (hdr.ReceiverId == 41 &&
                        hdr.SenderId == 40 &&
                        hdr.CmdId == 98) {

                        mPDS = TPrgogressDetectionStatus.pdsSpeedRequest;
                        // Builds a big-endian 16-bit counter from the two data bytes and reduces
                        // it by one when positive. DataByte1 1 and DataByte2 4 give 260, which is
                        // stored as 259.
                        mProgressCounter = hdr.DataByte1 * 256 + hdr.DataByte2;
                        mProgressCounterValid = true;
                        if (mProgressCounter > 0)
                            mProgressCounter--;
                        ret = true;
                    }
                    break;
                case TPrgogressDetectionStatus.pdsSpeedRequest:
                    // Any next frame returns the machine to idle, whether or not it is the
                    // expected answer from 41 to 40 with CmdId 50.
                    mPDS = TPrgogressDetectionStatus.pdsIdle;
                    if (hdr.ReceiverId == 40 &&
                        hdr.SenderId == 41 &&
                        hdr.CmdId == 50) {

                        ret = true;
                    }
                    break;
            }
            return ret;
        }

        /// <summary>
        /// A frame passes only if SenderId and ReceiverId lie in 40..42 inclusive, CmdId lies in
        /// 48..113, and the last byte equals the XOR of the other five. Example: 41, 98, 40, 0, 5
        /// XOR to 102.
        /// </summary>
        public static bool VerifyChecksum(ref OptimaCommands.OptimaCmdHeader cmdHeader) {
            byte checkSum = 0; 
            // special case of speed detection
            if (cmdHeader.CmdId == 98) {
                // if correct speed detection request 
                mNmSpeed = cmdHeader.SenderId * 4;   // speed
                checkSum = (byte)(cmdHeader.ReceiverId ^ cmdHeader.CmdId ^ cmdHeader.SenderId ^ 
                    cmdHeader.DataByte1 ^ cmdHeader.DataByte2);
                if (checkSum == cmdHeader.CmdChecksum) {
                    cmdHeader.SenderId = 40;
                    cmdHeader.CmdChecksum = (byte)(cmdHeader.ReceiverId ^ cmdHeader.CmdId ^ 
                        cmdHeader.SenderId ^ cmdHeader.DataByte1 ^ cmdHeader.DataByte2);
                }
            }

            byte loIdBound = 40;
            byte hiIdBound = 42;
            if (cmdHeader.SenderId < loIdBound) return false;
            if (cmdHeader.SenderId > hiIdBound) return false;
            if (cmdHeader.ReceiverId < loIdBound) return false;
            if (cmdHeader.ReceiverId > hiIdBound) return false;

            loIdBound = 48;
            hiIdBound = 114;
            if (cmdHeader.CmdId < loIdBound) return false;
            // This upper bound is exclusive, unlike the inclusive id bounds above.
            if (cmdHeader.CmdId >= hiIdBound) return false;

            checkSum = (byte)(cmdHeader.ReceiverId ^ cmdHeader.CmdId ^ cmdHeader.SenderId ^ 
                cmdHeader.DataByte1 ^ cmdHeader.DataByte2);
            if (checkSum == cmdHeader.CmdChecksum)
                return true;

            return false;
        }
    }
}
