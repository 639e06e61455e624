/*
 * Plays a GUI against the program in demo mode through GuiSession: each test sends named commands
 * with parameter pairs and checks attributes of the XML replies and of the events raised. One long
 * session walks through status, calibration, hoop moves, a design, settings and the comm switch;
 * the others check a move beyond the hoop, error replies and calibration with the presser foot up.
 */
using System.Xml;
using Xunit;
using static EcOnPc.Tests.GuiSession;

namespace EcOnPc.Tests
{
	/// <summary>
	/// The program as the README starts it, in demo mode, played by a GUI in the test.
	/// </summary>
	public class MainScreenTests
	{
		[Fact]
		public void EachRequestIsAnsweredFromTheProgramsOwnClasses()
		{
			string design = TestDesign.Write("session", TestDesign.Small);
			using (GuiSession gui = new GuiSession())
			{
				// In demo mode the connection reports a finished download, progress 100.
				Assert.Equal("100", gui.Request(Command("GetConnectionStatus")).GetAttribute("progress"));
				XmlElement reply = gui.Request(Command("GetEmbroideryModulStatus"));
				Assert.Equal("pcUncal", reply.SelectSingleNode("Calibration/@value").Value);
				Assert.Equal("fsDown", gui.Request(Command("GetSewingMachineStatus")).SelectSingleNode("PresserFoot/@value").Value);
				Assert.Equal("V 2.05", gui.Request(Command("GetImpressum")).SelectSingleNode("Versions/@sewingMachine").Value);

				// Calibrating with the foot down, as the demo state reports it, gives the middle
				// hoop, code 2.
				reply = gui.Request(Command("Calibrate", "expectedFootState", "efsDown"));
				Assert.Equal("2", reply.GetAttribute("hoopCode"));
				Assert.Equal("False", reply.GetAttribute("footInWrongPosition"));
				Assert.Equal("hcMiddleHoop", gui.Request(Command("GetCurrentHoopCode", "expectedFootState", "efsUnimportant")).GetAttribute("name"));
				Assert.Equal("MiddleHoop", gui.Request(Command("GetHoopInformation", "hoopCode", "2")).SelectSingleNode("HoopType/@value").Value);
				Assert.Equal("-700,-500", gui.Request(Command("GetHoopOutline", "hoopCode", "2")).SelectSingleNode("coord/p/@j").Value);
				reply = gui.Request(Command("SetHoopPosition", "xPos", "120", "yPos", "-80", "relative", "false"));
				Assert.Equal("True", reply.GetAttribute("properMove"));
				Assert.Equal("-80", reply.GetAttribute("yPos"));

				// The name "session" is the one TestDesign.Write gave both the files and the
				// title.
				Assert.Equal("session", gui.Request(Command("LoadDesign", "file", design)).SelectSingleNode("//design_item/name/@value").Value);
				Assert.Equal("16", gui.Request(Command("GetDesignList")).SelectSingleNode("//design_item/no_stitches/@value").Value);
				// The small design holds two colour-change records, so TestDesign writes two
				// threads.
				Assert.Equal(2, gui.Request(Command("GetDesign")).SelectNodes("thread_list/thread").Count);
				// The small design, 84.5 by 10 mm, is expected to fit the middle hoop.
				Assert.Equal("MiddleHoop", gui.Request(Command("GetRecommendedHoop")).GetAttribute("name"));

				reply = gui.Request(Command("SetGaugeOffset", "xPos", "3", "yPos", "-2"));
				Assert.Equal("true", reply.GetAttribute("value"));
				Assert.Equal("-2", gui.Request(Command("GetGaugeOffset")).GetAttribute("yPos"));
				Assert.Equal("true", gui.Request(Command("SetUpperThreadSupervision", "value", "ntAllowed")).GetAttribute("value"));
				Assert.Equal("true", gui.Request(Command("Set8StitchStop", "value", "stIgnored")).GetAttribute("value"));
				Assert.Equal("true", gui.Request(Command("SetSingleColor", "value", "scSingleColor")).GetAttribute("value"));
				Assert.Equal("true", gui.Request(Command("StartStop")).GetAttribute("value"));
				Assert.Equal("true", gui.Request(Command("ReleaseComm")).GetAttribute("value"));
				Assert.Equal("true", gui.Request(Command("EnableComm")).GetAttribute("value"));
				// Lifting the foot through the demo state must raise a pressureFootUp event with
				// value 0.
				Assert.Equal("true", gui.Request(Command("SetDemoState", "presserFoot", "fsUp")).GetAttribute("value"));
				Assert.Equal("0", gui.WaitForEvent("pressureFootUp").GetAttribute("value"));
			}
		}

		[Fact]
		public void AMoveOutsideTheHoopIsRefusedAndARelativeOneGoesInShortSteps()
		{
			using (GuiSession gui = new GuiSession())
			{
				gui.Request(Command("Calibrate", "expectedFootState", "efsDown"));
				// An absolute x of 701 is refused, and the reply still shows x 0.
				XmlElement reply = gui.Request(Command("SetHoopPosition", "xPos", "701", "yPos", "0", "relative", "false"));
				Assert.Equal("False", reply.GetAttribute("properMove"));
				Assert.Equal("0", reply.GetAttribute("xPos"));
				// Moving relative 300, -260 ends at exactly 300, -260, so the refused move left
				// the hoop at 0, 0.
				reply = gui.Request(Command("SetHoopPosition", "xPos", "300", "yPos", "-260", "relative", "true"));
				Assert.Equal("True", reply.GetAttribute("properMove"));
				Assert.Equal("300", reply.GetAttribute("xPos"));
				Assert.Equal("-260", reply.GetAttribute("yPos"));
			}
		}

		[Fact]
		public void AnUnknownCommandOrAMissingDesignGetsAnErrorAndTheNextRequestAnAnswer()
		{
			using (GuiSession gui = new GuiSession())
			{
				// Errors come back as a reply whose value starts with ERROR, and the session must
				// still answer the next request.
				Assert.Equal("ERROR, unknown command", gui.Request(Command("Fly")).GetAttribute("value"));
				Assert.StartsWith("ERROR", gui.Request(Command("LoadDesign", "file", "/nowhere/none.xml")).GetAttribute("value"));
				// Hoop code 4 has no outline here and gets an error reply.
				Assert.StartsWith("ERROR", gui.Request(Command("GetHoopOutline", "hoopCode", "4")).GetAttribute("value"));
				Assert.Equal("FirmDownDone", gui.Request(Command("GetConnectionStatus")).GetAttribute("value"));
			}
		}

		[Fact]
		public void CalibrationIsRefusedWithThePresserFootUp()
		{
			using (GuiSession gui = new GuiSession())
			{
				gui.Request(Command("SetDemoState", "presserFoot", "fsUp"));
				XmlElement reply = gui.Request(Command("Calibrate", "expectedFootState", "efsDown"));
				// With the foot up, calibration answers hoop code 15 and the wrong-foot flag,
				// raises the matching event with value 2, and the module stays uncalibrated.
				Assert.Equal("15", reply.GetAttribute("hoopCode"));
				Assert.Equal("True", reply.GetAttribute("footInWrongPosition"));
				Assert.Equal("2", gui.WaitForEvent("pressureFootInWrongPosition").GetAttribute("value"));
				Assert.Equal("pcUncal", gui.Request(Command("GetEmbroideryModulStatus")).SelectSingleNode("Calibration/@value").Value);
			}
		}
	}
}
