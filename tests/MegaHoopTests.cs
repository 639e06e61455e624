/*
 * Runs the mega-hoop in demo mode. StoppedAtTheSectionsEdge sets hoop code 6, calibrates, loads a
 * design taller than one section, starts it and waits for the section change, then clears the
 * events so each test sees only what follows. The tests attach the next section and continue,
 * attach a wrong one, or cancel; the last moves the hoop away for a bobbin change and back.
 */
using System.Xml;
using Xunit;
using static EcOnPc.Tests.GuiSession;

namespace EcOnPc.Tests
{
	/// <summary>
	/// The mega-hoop section change while embroidering and the hoop relocation, in demo mode.
	/// </summary>
	public class MegaHoopTests
	{
		static GuiSession StoppedAtTheSectionsEdge()
		{
			// 220 mm up from its start: taller than a section, which reaches 900 up from its centre
			string design = TestDesign.Write("tall", new int[][] { new int[] { 0, 0, 10, 220 }, new int[] { 1, 0, 0, 1 } });
			GuiSession gui = new GuiSession();
			// Only the hoop code gets a value here; the other demo-state parameters are passed
			// empty.
			gui.Request(Command("SetDemoState", "presserFoot", "", "feedDog", "", "needle", "", "freeArm", "", "hoopCode", "6"));
			gui.Request(Command("Calibrate", "expectedFootState", "efsDown"));
			gui.Request(Command("LoadDesign", "file", design));
			Assert.Equal("true", gui.Request(Command("StartEmbroidery", "colorIndex", "0", "stitchIndex", "0", "xPos", "0", "yPos", "400")).GetAttribute("value"));
			XmlElement change = gui.WaitForEvent("sSSectionChange");
			Assert.Equal("6", change.GetAttribute("hoopCode"));
			// The change comes at y 900, the section's reach, and names section 7 as the next one.
			Assert.Equal("900", change.GetAttribute("yPos"));
			Assert.Equal("7", change.GetAttribute("nextHoopCode"));
			Assert.Equal("10", change.GetAttribute("stitchIndex"));
			gui.Events.Clear();
			return gui;
		}

		static XmlElement AttachAndContinue(GuiSession gui, string hoopCode, string expected)
		{
			gui.Request(Command("SetDemoState", "presserFoot", "", "feedDog", "", "needle", "", "freeArm", "", "hoopCode", hoopCode));
			XmlElement reply = gui.Request(Command("ContinueHoopSectionChange", "hoopCode", hoopCode));
			Assert.Equal(expected, reply.GetAttribute("value"));
			return reply;
		}

		[Fact]
		public void TheEmbroideryStopsAtTheSectionsEdgeAndGoesOnInTheNextSection()
		{
			using (GuiSession gui = StoppedAtTheSectionsEdge())
			{
				AttachAndContinue(gui, "7", "true");
				gui.WaitForEvent("embroideryFinished");
				// FindLast picks the final progress event, which must count all 220 stitches and
				// stand at y 1500.
				XmlElement last = gui.Events.FindLast(e => e.GetAttribute("exception") == "embroideryProgress");
				Assert.Equal("220", last.GetAttribute("doneStitch"));
				Assert.Equal("1500", last.GetAttribute("yPos"));
			}
		}

		[Fact]
		public void AWrongSectionGivesTheSectionChangeAgain()
		{
			using (GuiSession gui = StoppedAtTheSectionsEdge())
			{
				// With section 5 attached, continuing is refused and the change is raised again,
				// now reporting 5 while still asking for 7.
				AttachAndContinue(gui, "5", "false");
				XmlElement change = gui.WaitForEvent("sSSectionChange");
				Assert.Equal("5", change.GetAttribute("hoopCode"));
				Assert.Equal("7", change.GetAttribute("nextHoopCode"));
			}
		}

		[Fact]
		public void ACancelledSectionChangeLeavesTheEmbroideryStoppedWhereItWas()
		{
			using (GuiSession gui = StoppedAtTheSectionsEdge())
			{
				// After a cancel, continuing is refused and the embroidery stays where it stopped.
				Assert.Equal("true", gui.Request(Command("CancelHoopSectionChange", "hoopCode", "6")).GetAttribute("value"));
				Assert.Equal("false", gui.Request(Command("ContinueHoopSectionChange", "hoopCode", "7")).GetAttribute("value"));
				XmlElement location = gui.Request(Command("GetEmbroideryLocation"));
				// 160 stitches done, 16 to a PC stitch
				Assert.Equal("10", location.GetAttribute("stitchIndex"));
				Assert.Equal("400", location.GetAttribute("yPos"));
				Assert.Null(gui.Events.Find(e => e.GetAttribute("exception") == "embroideryFinished"));
			}
		}

		[Fact]
		public void ABobbinChangeMovesTheHoopAwayAndBackToOriginReturnsIt()
		{
			using (GuiSession gui = new GuiSession())
			{
				gui.Request(Command("Calibrate", "expectedFootState", "efsDown"));
				gui.Request(Command("SetHoopPosition", "xPos", "100", "yPos", "-50", "relative", "false"));
				// For a bobbin change the hoop keeps x 100 and goes to y 2500; backToOrigin
				// returns it to the position set before.
				XmlElement reply = gui.Request(Command("MoveHoopForRelocation", "type", "lowerThreadBobbinChange"));
				Assert.Equal("100", reply.GetAttribute("xPos"));
				Assert.Equal("2500", reply.GetAttribute("yPos"));
				reply = gui.Request(Command("MoveHoopForRelocation", "type", "backToOrigin"));
				Assert.Equal("True", reply.GetAttribute("properMove"));
				Assert.Equal("-50", reply.GetAttribute("yPos"));
			}
		}
	}
}
