/*
 * Reads a design-properties XML file once, in the constructor, and exposes the design summary and
 * the list of thread colors it found. The constructor pulls single values through ExtractItem,
 * which sets a search element and keeps calling the overridden Read until Read reports a match.
 * ExtractThreadList then scans the rest of the file, and Read turns each thread start element into
 * an ExpColor by making further ExtractItem calls. The reader only moves forward, so each search
 * starts where the previous one stopped, and the calls must follow the order in which the elements
 * appear in the file.
 */
using System;
using System.Xml;

using System.Runtime.InteropServices; // for [ComVisible()]

using System.Drawing; // for Color
using System.IO;

namespace EcOnPc
{
    [ComVisible(false)]
    public class DesignPropertiesXmlWrapper : XmlTextReader
    {
        /// <summary>
        /// Sentinels for undefined values; kUndefUint is the all-ones 32-bit value.
        /// </summary>
        public const int kUndefInt = -1;
        public const uint kUndefUint = 0xffffffff;
        public const float kUndefFloat = -1;
		
        /// <summary>
        /// _ReadAttributes is true while Read is walking the attributes of the current element;
        /// _ReadAttributeValue is true while it is stepping through one attribute's value nodes.
        /// </summary>
        private Boolean _ReadAttributes;
        private Boolean _ReadAttributeValue;
        /// <summary>
        /// _AttributeValue holds the value captured from the matched element until ExtractItem
        /// takes and clears it; _SearchElement is empty whenever no search is active.
        /// </summary>
        private String _AttributeValue = String.Empty;
        private String _AttributeName = String.Empty;
        private String _SearchElement = String.Empty;

        /// <summary>
        /// _ReadThreadList puts Read into thread-list mode, where thread elements become colors and
        /// a name match does not end the scan; _ThreadListIndex counts the threads added since
        /// ExtractThreadList reset it.
        /// </summary>
        private int _ThreadListIndex;
        private Boolean _ReadThreadList;

        private ExpColorCollection _ExpColorList;
        public ExpColorCollection GetExpColorList
        {
            get { return _ExpColorList; }
        }

        private DesignInformation _DesignInformation;
        public DesignInformation GetDesignInformation
        {
            get { return _DesignInformation; }
        }

        /// <summary>
        /// Counts are parsed as base-10 unsigned integers, and the number of colors is one more
        /// than the number of color changes, so 3 changes give 4 colors.
        /// </summary>
        public DesignPropertiesXmlWrapper(String fileName) : base(fileName)
        {
            WhitespaceHandling = WhitespaceHandling.None;
            _ExpColorList = new ExpColorCollection();
            FileInfo fInfo = new FileInfo(ExtractItem("adx_exp_name"));
            _DesignInformation.FileName = fInfo.FullName;
            // FileName ends up as the bare file name, without a directory, because this assignment
            // comes last.
            _DesignInformation.FileName = fInfo.Name;
            _DesignInformation.NbOfStitches = Convert.ToUInt32(ExtractItem("no_stitches"), 10); 
            _DesignInformation.NbOfJumps = Convert.ToUInt32(ExtractItem("no_jumps"), 10);
            _DesignInformation.NbOfColors = 1 + Convert.ToUInt32(ExtractItem("no_colour_changes"), 10);
            string title = ExtractItem("title");
            title = ReplaceUmlaute(title);
            _DesignInformation.Title = title;
            // Must run last: it reads to the end of the input, so any ExtractItem call after it
            // would find nothing and return an empty string.
            ExtractThreadList();		
        }

        /// <summary>
        /// Works as a state machine with three steps: advance to the next node, walk the element's
        /// attributes one at a time, and step through each attribute's value nodes. It returns
        /// false at end of input or when the searched element is found, and true otherwise, so
        /// callers treat true as "keep searching".
        /// </summary>
        public override Boolean Read()
        {
            if (!_ReadAttributes)
            {
                bool result = base.Read();
                if (_ReadThreadList)
                {
                    // Only the start tag of a thread element is handled; the nested ExtractItem
                    // calls move the reader forward through that thread's detail elements.
                    if ((Name == "thread") && (NodeType != XmlNodeType.EndElement))
                    {
                        ExpColor expColor;
                        string threadCode;

                        // The low byte of the stored number becomes red, the next byte green and
                        // the third blue: 1193046 (0x123456) gives r=0x56, g=0x34 and b=0x12.
                        uint colorValue = Convert.ToUInt32(ExtractItem("thrd_color"), 10);
                        byte r = (byte)(colorValue & 0x000000ff);
                        byte g = (byte)((colorValue / 0x100) & 0x000000ff);
                        byte b = (byte)((colorValue / 0x10000) & 0x000000ff);
                        // Colors whose channels add up to more than 700 are shown as (221,221,255)
                        // instead; for example 255+255+255=765 is replaced.
                        if ((r + g + b) > 700)
                        {
                            r = (byte)221; g = (byte)221; b = (byte)255;
                        }
                        // Packs an opaque color, alpha 0xff, above the red, green and blue bytes.
                        uint value = (uint)(0xff000000 + r * 65536 + g * 256 + b);
                        expColor.ColorVal = Color.FromArgb((int) value);
                        expColor.Density = ExtractItem("thrd_density");
                        threadCode = ExtractItem("thrd_code");
                        // Only the leading digits of the thread code are used: "1234A" gives 1234,
                        // and a code that starts with a letter gives an empty string and therefore
                        // 0.
                        threadCode = RemoveLetter(threadCode);
                        if (threadCode.Length == 0)
                            expColor.ManufactureCode = 0;
                        else
                            expColor.ManufactureCode = Convert.ToUInt32(threadCode, 10);

                        expColor.Brandname = ExtractItem("thrd_brand");
                        expColor.Description = ExtractItem("thrd_description");
                        expColor.NbOfStitches = 0;

                        _ExpColorList.Add(expColor);

                        _ThreadListIndex++;

                        // ExtractItem cleared the thread-list flag for its own searches; setting
                        // it again keeps the outer scan in thread-list mode.
                        _ReadThreadList = true;
                    }
                }
                // Attribute walking starts on the next call only for elements that have
                // attributes, so an element without attributes can never match a search.
                _ReadAttributes = (result && (NodeType == XmlNodeType.Element) && (0 < AttributeCount));
                return result;
            }

            if (_ReadAttributeValue)
            {
                _ReadAttributeValue = ReadAttributeValue();
                return true;
            }
            else
            {
                // On a match the reader moves to the element's first attribute and keeps its
                // value, and returning false ends ExtractItem's loop. In thread-list mode this
                // branch is skipped, so the scan continues to the end of the file.
                if ((Name == _SearchElement) && !_ReadThreadList)
                {
                    _ReadAttributes = MoveToNextAttribute();
                    _AttributeValue = Value;
                    return false;
                }
                else
                {
                    // Each attribute takes one call to move onto it and more calls through its
                    // value; when no attributes are left, the recursive Read advances to the next
                    // node.
                    _ReadAttributes = MoveToNextAttribute();
                    if (_ReadAttributes)
                    {
                        _ReadAttributeValue = true;
                        _AttributeName = Name;
                        return true;
                    }
                    else
                    {
                        _ReadAttributeValue = false;
                        _AttributeName = string.Empty;
                        return Read();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the digits before the first non-digit character; an empty input, or one that
        /// starts with a non-digit, gives an empty string.
        /// </summary>
        private static string RemoveLetter(string strg)
        {
            int i = 0;
            for (i = 0; i < strg.Length; i++)
            {
                if (!char.IsDigit(strg[i]))
                    break;
            }
            return strg.Substring(0, i);
        }

        /// <summary>
        /// Returns the first attribute value of the next element named elementName after the
        /// current position, or an empty string if the file ends first. The loop body is empty
        /// because all the work happens inside Read, and the thread-list flag is left cleared.
        /// </summary>
        private string ExtractItem(string elementName)
        {
            _ReadThreadList = false;

            _SearchElement = elementName;
            do
            {
            }
            while (!EOF && Read());
            elementName = _AttributeValue;
            _AttributeValue = string.Empty;

            _SearchElement = string.Empty;
            return elementName;
        }

        /// <summary>
        /// Reads through to the end of the input with thread-list mode on, so each thread start
        /// element met on the way adds one ExpColor through Read.
        /// </summary>
        private void ExtractThreadList()
        {
            _ReadThreadList = true;
            _ThreadListIndex = 0;
            do
            {
            }
            while (!EOF && Read());
        }

        /// <summary>
        /// Once a character above 127 is seen, the whole replacement table is applied to the whole
        /// string, so later iterations only repeat the pass for characters the table does not
        /// cover. Some characters become two letters, which lengthens the string, and the loop
        /// bound reads the current length. Unlisted characters are left unchanged.
        /// </summary>
        public static string ReplaceUmlaute(string name)
        {
            for (int i = 0; i < name.Length; i++)
            {
                if (name[i] > 127)
                {
                    name = name.Replace('\xC0', 'A');
                    name = name.Replace('\xC1', 'A');
                    name = name.Replace('\xC2', 'A');
                    name = name.Replace('\xC3', 'A');
                    name = name.Replace("\xC4", "Ae");
                    name = name.Replace('\xC5', 'A');
                    name = name.Replace("\xC6", "AE");
                    name = name.Replace('\xC7', 'C');
                    name = name.Replace('\xC8', 'E');
                    name = name.Replace('\xC9', 'E');
                    name = name.Replace('\xCA', 'E');
                    name = name.Replace('\xCB', 'E');
                    name = name.Replace('\xCC', 'I');
                    name = name.Replace('\xCD', 'I');
                    name = name.Replace('\xCE', 'I');
                    name = name.Replace('\xCF', 'I');
                    name = name.Replace('\xD0', 'D');
                    name = name.Replace('\xD1', 'N');
                    name = name.Replace('\xD2', 'O');
                    name = name.Replace('\xD3', 'O');
                    name = name.Replace('\xD4', 'O');
                    name = name.Replace('\xD5', 'O');
                    name = name.Replace("\xD6", "Oe");
                    name = name.Replace('\xD7', 'x');
                    name = name.Replace('\xD8', '0');
                    name = name.Replace('\xD9', 'U');
                    name = name.Replace('\xDA', 'U');
                    name = name.Replace('\xDB', 'U');
                    name = name.Replace("\xDC", "Ue");
                    name = name.Replace('\xDD', 'Y');
                    name = name.Replace('\xDE', 'p');
                    name = name.Replace('\xDF', 'b');
                    name = name.Replace('\xE0', 'a');
                    name = name.Replace('\xE1', 'a');
                    name = name.Replace('\xE2', 'a');
                    name = name.Replace('\xE3', 'a');
                    name = name.Replace("\xE4", "ae");
                    name = name.Replace('\xE5', 'a');
                    name = name.Replace("\xE6", "ae");
                    name = name.Replace('\xE7', 'c');
                    name = name.Replace('\xE8', 'e');
                    name = name.Replace('\xE9', 'e');
                    name = name.Replace('\xEA', 'e');
                    name = name.Replace('\xEB', 'e');
                    name = name.Replace('\xEC', 'i');
                    name = name.Replace('\xED', 'i');
                    name = name.Replace('\xEE', 'i');
                    name = name.Replace('\xEF', 'i');
                    name = name.Replace('\xF0', 'd');
                    name = name.Replace('\xF1', 'n');
                    name = name.Replace('\xF2', 'o');
                    name = name.Replace('\xF3', 'o');
                    name = name.Replace('\xF4', 'o');
                    name = name.Replace('\xF5', 'o');
                    name = name.Replace("\xF6", "oe");
                    name = name.Replace('\xF7', '-');
                    name = name.Replace('\xF8', '0');
                    name = name.Replace('\xF9', 'u');
                    name = name.Replace('\xFA', 'u');
                    name = name.Replace('\xFB', 'u');
                    name = name.Replace("\xFC", "ue");
                    name = name.Replace('\xFD', 'y');
                    name = name.Replace('\xFE', 'b');
                    name = name.Replace('\xFF', 'y');
                }
            }
            return name;
        }
    }
}
