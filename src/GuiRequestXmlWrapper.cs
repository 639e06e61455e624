/*
 * Parses GUI request XML held in a string and builds the XML replies that are sent back.
 * ExtractItem sets a search element and keeps calling the overridden Read, which walks nodes and
 * attributes until that element is met and captures its first attribute value. Successive
 * ExtractItem calls on one instance continue from where the last one stopped, so items must be
 * requested in document order. The static methods each write a small element tree through an
 * XmlTextWriter into a StringWriter and return the text; they share no state with the reader.
 */
using System;
using System.Xml;

using System.Runtime.InteropServices; // for [ComVisible()]

using System.IO;

namespace EcOnPc
{
    [ComVisible(false)]
    public class GuiRequestXmlWrapper : XmlTextReader
    {
        public GuiRequestXmlWrapper(String xml) : base(new StringReader(xml))
        {
            // Whitespace-only nodes are skipped, so Read visits only content nodes.
            WhitespaceHandling = WhitespaceHandling.None;
        }

        /// <summary>
        /// Returns false at end of input or once the searched element has been found; any other
        /// result tells ExtractItem to keep reading. Attribute walking begins only for elements
        /// that have attributes, uses one call to move onto each attribute and further calls
        /// through its value, and then the recursive Read moves on to the next node.
        /// </summary>
        public override Boolean Read()
        {
            if (!_ReadAttributes)
            {
                bool result = base.Read();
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
                // The match places the reader on the element's first attribute, and its value is
                // kept for ExtractItem.
                if (Name == _SearchElement)
                {
                    _ReadAttributes = MoveToNextAttribute();
                    _AttributeValue = Value;
                    return false;
                }
                else
                {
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

        private Boolean _ReadAttributes;
        private Boolean _ReadAttributeValue;
        private String _AttributeValue = String.Empty;
        private String _AttributeName = String.Empty;

        private String _SearchElement = String.Empty;

        /// <summary>
        /// Returns the first attribute value of the next element named elementName, or an empty
        /// string if the input ends first. The search state is then cleared, so a later call starts
        /// fresh from the current position.
        /// </summary>
        public string ExtractItem(String elementName)
        {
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
        /// NoFirmDown is reported as FirmDownRunning with progress 0. FirmDownRunning keeps the
        /// caller's progress, and every other status is reported with progress 100. For example,
        /// NoFirmDown with progress 57 gives value FirmDownRunning and progress 0, while any other
        /// status with progress 57 gives progress 100.
        /// </summary>
        public static String CreateReplyGetConectionStatus(TConnectionStatus status, int progress)
        {
            string ConnectionValue;
            StringWriter strgWrt = new StringWriter();

            XmlTextWriter xmlWrt = new XmlTextWriter(strgWrt);

            xmlWrt.Formatting = Formatting.Indented;

            if (status == TConnectionStatus.NoFirmDown)
            {
                status = TConnectionStatus.FirmDownRunning;
                progress = 0;
            }
            xmlWrt.WriteStartElement("ConnectionStatus");
            xmlWrt.WriteAttributeString("value", status.ToString());
            if (status == TConnectionStatus.FirmDownRunning)
                xmlWrt.WriteAttributeString("progress", progress.ToString());
            else
            {
                progress = 100;
                xmlWrt.WriteAttributeString("progress", progress.ToString());
            }
            xmlWrt.WriteEndElement();
            // The text is taken from the StringWriter before the writer is closed.
            ConnectionValue = strgWrt.ToString();
            xmlWrt.Close();
            return ConnectionValue;
        }

        /// <summary>
        /// Writes an EmbroideryModulStatus element whose valid flag comes from commStatus, with one
        /// child per state, each holding the enum name in a value attribute.
        /// </summary>
        public static string CreateReplyGetEmbroideryModulStatus(bool commStatus, OptimaCommands.TCalibrationState calStatus,
                                    OptimaCommands.THoopCode hoopCode, OptimaCommands.TFreiarmCode freeArmMode, 
                                    OptimaCommands.TTransporterState feedDogStatus, OptimaCommands.TNeedlePosition needlePos,
                                    OptimaCommands.TFootState footStatus)
        {
            string cmdReturn;
            StringWriter strgWrt = new StringWriter();

            XmlTextWriter xmlWrt = new XmlTextWriter(strgWrt);

            xmlWrt.Formatting = Formatting.Indented;

            xmlWrt.WriteStartElement("EmbroideryModulStatus");
            if (commStatus)
            {
                xmlWrt.WriteAttributeString("valid", "true");
            }
            else
            {
                xmlWrt.WriteAttributeString("valid", "false");
            }
            xmlWrt.WriteStartElement("Calibration");
            xmlWrt.WriteAttributeString("value", calStatus.ToString());
            xmlWrt.WriteEndElement();

            xmlWrt.WriteStartElement("HoopCode");

            // An Unknown hoop code is written by name; any other code is written as its numeric
            // enum value, so a member whose value is 3 gives value "3".
            if (hoopCode == OptimaCommands.THoopCode.Unknown)
            {
                xmlWrt.WriteAttributeString("value", hoopCode.ToString());
            }
            else
            {
                int iHoopCode = (int)hoopCode;
                xmlWrt.WriteAttributeString("value", iHoopCode.ToString());
            }
            xmlWrt.WriteEndElement();

            xmlWrt.WriteStartElement("FreeArmMode");
            xmlWrt.WriteAttributeString("value", freeArmMode.ToString());
            xmlWrt.WriteEndElement();

            xmlWrt.WriteStartElement("PresserFoot");
            xmlWrt.WriteAttributeString("value", footStatus.ToString());
            xmlWrt.WriteEndElement();

            xmlWrt.WriteStartElement("Needle");
            xmlWrt.WriteAttributeString("value", needlePos.ToString());
            xmlWrt.WriteEndElement();

            xmlWrt.WriteStartElement("FeedDog");
            xmlWrt.WriteAttributeString("value", feedDogStatus.ToString());
            xmlWrt.WriteEndElement();

            // Closes the outer EmbroideryModulStatus element after its six children.
            xmlWrt.WriteEndElement();
            cmdReturn = strgWrt.ToString();
            xmlWrt.Close();

            return cmdReturn;
        }

        /// <summary>
        /// Uses the same layout as the embroidery module reply, limited to presser foot, needle and
        /// feed dog.
        /// </summary>
        public static string CreateReplyGetSewingMachineStatus(bool status,
                            OptimaCommands.TTransporterState feedDogStatus, 
                            OptimaCommands.TNeedlePosition needlePos,
                            OptimaCommands.TFootState footStatus)
        {
            string cmdReturn;
            StringWriter strgWrt = new StringWriter();

            XmlTextWriter xmlWrt = new XmlTextWriter(strgWrt);

            xmlWrt.Formatting = Formatting.Indented;

            xmlWrt.WriteStartElement("SewingMachineStatus");
            if (status)
                xmlWrt.WriteAttributeString("valid", "true");
            else
                xmlWrt.WriteAttributeString("valid", "false");

            xmlWrt.WriteStartElement("PresserFoot");
            xmlWrt.WriteAttributeString("value", footStatus.ToString());
            xmlWrt.WriteEndElement();

            xmlWrt.WriteStartElement("Needle");
            xmlWrt.WriteAttributeString("value", needlePos.ToString());
            xmlWrt.WriteEndElement();

            xmlWrt.WriteStartElement("FeedDog");
            xmlWrt.WriteAttributeString("value", feedDogStatus.ToString());
            xmlWrt.WriteEndElement();

            xmlWrt.WriteEndElement();
            cmdReturn = strgWrt.ToString();
            xmlWrt.Close();

            return cmdReturn;
        }

        /// <summary>
        /// Builds a standalone XML document with fixed descriptive entries and a Versions element
        /// that carries the three version strings passed in.
        /// </summary>
        public static string CreateImpressumInXml(string versionNM, string versionSRM, string versionEcOnPc)
        {
            StringWriter strgWrt = new StringWriter();
            XmlTextWriter xmlWrt = new XmlTextWriter(strgWrt);

            xmlWrt.Formatting = Formatting.Indented;

            // Passing true writes standalone="yes" into the XML declaration.
            xmlWrt.WriteStartDocument(true);
            xmlWrt.WriteStartElement("Impressum");

            xmlWrt.WriteStartElement("Name");
            xmlWrt.WriteAttributeString("EConPC", "Embroidery Control on Personal Computer V 2.0 Service Pack 2");
            xmlWrt.WriteEndElement();

            xmlWrt.WriteStartElement("Copyright");
            xmlWrt.WriteAttributeString("name", "Copyright © 2007");
            xmlWrt.WriteEndElement();

            xmlWrt.WriteStartElement("Company");
            xmlWrt.WriteAttributeString("name", "Example Stitchworks Ltd");
            xmlWrt.WriteEndElement();

            xmlWrt.WriteStartElement("BrandName");
            xmlWrt.WriteAttributeString("name", "aurora embroidery system");
            xmlWrt.WriteEndElement();

            xmlWrt.WriteStartElement("Adress");
            xmlWrt.WriteAttributeString("name", "Exampletown, Exampleland");
            xmlWrt.WriteEndElement();

            xmlWrt.WriteStartElement("Important");
            xmlWrt.WriteAttributeString("name", "All rights reserved!");
            xmlWrt.WriteEndElement();

            xmlWrt.WriteStartElement("Versions");
            xmlWrt.WriteAttributeString("ECONPC", versionEcOnPc);
            xmlWrt.WriteAttributeString("sewingMachine", versionNM);
            xmlWrt.WriteAttributeString("embroideryModul", versionSRM);
            xmlWrt.WriteEndElement();

            xmlWrt.WriteStartElement("Authors");
            xmlWrt.WriteAttributeString("name", "Alex Sample, Chris Sample, Dana Sample, Eli Sample, Finn Sample");
            xmlWrt.WriteEndElement();

            xmlWrt.WriteEndElement();

            xmlWrt.WriteEndDocument();
            // Pushes any buffered writer output into the StringWriter before its text is taken.
            xmlWrt.Flush();
 
            string reply = strgWrt.ToString();

            xmlWrt.Close();

            return reply;
        }
    }
}
