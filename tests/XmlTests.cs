/*
 * Tests the XML wrappers: GuiRequestXmlWrapper reading a GUI command item by item and building
 * status replies, and DesignPropertiesXmlWrapper reading a design's properties file. Replies are
 * loaded back into an XmlDocument, so the checks look at attributes and nodes rather than text.
 */
using System.IO;
using System.Xml;
using OptimaCommands;
using Xunit;

namespace EcOnPc.Tests
{
	public class XmlTests
	{
		[Fact]
		public void ExtractItemReadsTheCommandAndItsParametersInOrder()
		{
			GuiRequestXmlWrapper reader = new GuiRequestXmlWrapper(
				"<GUICommand name=\"SetHoopPosition\"><xPos value=\"-20\"/><yPos value=\"35\"/><relative value=\"true\"/></GUICommand>");
			Assert.Equal("SetHoopPosition", reader.ExtractItem("GUICommand"));
			Assert.Equal("-20", reader.ExtractItem("xPos"));
			Assert.Equal("35", reader.ExtractItem("yPos"));
			Assert.Equal("true", reader.ExtractItem("relative"));
			// The reader only moves forward, so xPos asked for again after relative gives an empty
			// string.
			Assert.Equal("", reader.ExtractItem("xPos"));
		}

		[Fact]
		public void ConnectionStatusReportsProgressOnlyWhileTheDownloadRuns()
		{
			// Without a download the status reads FirmDownRunning at progress 0; while running it
			// reports the 40 passed in, and once done 100 whatever is passed.
			XmlDocument reply = Load(GuiRequestXmlWrapper.CreateReplyGetConectionStatus(TConnectionStatus.NoFirmDown, 40));
			Assert.Equal("FirmDownRunning", reply.DocumentElement.GetAttribute("value"));
			Assert.Equal("0", reply.DocumentElement.GetAttribute("progress"));
			reply = Load(GuiRequestXmlWrapper.CreateReplyGetConectionStatus(TConnectionStatus.FirmDownRunning, 40));
			Assert.Equal("40", reply.DocumentElement.GetAttribute("progress"));
			reply = Load(GuiRequestXmlWrapper.CreateReplyGetConectionStatus(TConnectionStatus.FirmDownDone, 40));
			Assert.Equal("100", reply.DocumentElement.GetAttribute("progress"));
		}

		[Fact]
		public void ModuleStatusWritesAnUnknownHoopByNameAndOthersByNumber()
		{
			XmlDocument reply = Load(GuiRequestXmlWrapper.CreateReplyGetEmbroideryModulStatus(true, TCalibrationState.pcCalibrated,
				THoopCode.Unknown, TFreiarmCode.mcNormal, TTransporterState.tsDown, TNeedlePosition.npFrei, TFootState.fsUp));
			// The Unknown hoop is written by name, a known one by number, the large hoop as 3.
			Assert.Equal("Unknown", reply.SelectSingleNode("/EmbroideryModulStatus/HoopCode/@value").Value);
			Assert.Equal("fsUp", reply.SelectSingleNode("/EmbroideryModulStatus/PresserFoot/@value").Value);
			reply = Load(GuiRequestXmlWrapper.CreateReplyGetEmbroideryModulStatus(true, TCalibrationState.pcCalibrated,
				THoopCode.hcLargeHoop, TFreiarmCode.mcNormal, TTransporterState.tsDown, TNeedlePosition.npFrei, TFootState.fsUp));
			Assert.Equal("3", reply.SelectSingleNode("/EmbroideryModulStatus/HoopCode/@value").Value);
		}

		[Fact]
		public void StatusRepliesAreValidOnlyWithTheirConnection()
		{
			XmlDocument reply = Load(GuiRequestXmlWrapper.CreateReplyGetEmbroideryModulStatus(false, TCalibrationState.pcCalibrated,
				THoopCode.hcLargeHoop, TFreiarmCode.mcNormal, TTransporterState.tsDown, TNeedlePosition.npFrei, TFootState.fsUp));
			// A false connection flag marks both status replies valid false.
			Assert.Equal("false", reply.DocumentElement.GetAttribute("valid"));
			reply = Load(GuiRequestXmlWrapper.CreateReplyGetSewingMachineStatus(false, TTransporterState.tsDown, TNeedlePosition.npFrei, TFootState.fsUp));
			Assert.Equal("false", reply.DocumentElement.GetAttribute("valid"));
		}

		[Fact]
		public void DesignPropertiesGiveTheCountsAndBothThreads()
		{
			string file = Path.Combine(Path.GetTempPath(), "econpc-properties.xml");
			// The title holds an umlaut, and the test expects it spelled out as oe.
			File.WriteAllText(file, "<design><adx_exp_name value=\"rose.exp\"/><no_stitches value=\"120\"/><no_jumps value=\"3\"/>"
				+ "<no_colour_changes value=\"1\"/><title value=\"R\u00f6schen\"/><thread_list>"
				+ "<thread><thrd_color value=\"255\"/><thrd_density value=\"40\"/><thrd_code value=\"1234A\"/>"
				+ "<thrd_brand value=\"B\"/><thrd_description value=\"red\"/></thread>"
				+ "<thread><thrd_color value=\"16777215\"/><thrd_density value=\"30\"/><thrd_code value=\"X9\"/>"
				+ "<thrd_brand value=\"C\"/><thrd_description value=\"white\"/></thread></thread_list></design>");
			DesignPropertiesXmlWrapper reader = new DesignPropertiesXmlWrapper(file);
			// The information is read after Close, so the wrapper must keep what it read.
			reader.Close();
			DesignInformation info = reader.GetDesignInformation;
			Assert.Equal("rose.exp", info.FileName);
			Assert.Equal(120u, info.NbOfStitches);
			// One colour change gives two colours.
			Assert.Equal(2u, info.NbOfColors);
			Assert.Equal("Roeschen", info.Title);
			ExpColorCollection colors = reader.GetExpColorList;
			Assert.Equal(2, colors.Count);
			// Thread colour 255 is read with its lowest byte as red.
			Assert.Equal(255, colors[0].ColorVal.R);
			// The code 1234A yields its leading digits, 1234.
			Assert.Equal(1234u, colors[0].ManufactureCode);
			// near white is shown as light blue; a code without leading digits is 0
			Assert.Equal(221, colors[1].ColorVal.R);
			Assert.Equal(255, colors[1].ColorVal.B);
			Assert.Equal(0u, colors[1].ManufactureCode);
			Assert.Equal("white", colors[1].Description);
		}

		static XmlDocument Load(string xml)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml(xml);
			return document;
		}
	}
}
