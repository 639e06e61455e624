/*
 * Starts EcOnPc.exe through GuiSession and checks embroidery as the GUI sees it: a run to the end
 * reported in progress events, a stop followed by a restart from the stored location, and starts
 * that are refused. Each test first calibrates with the foot down and loads the long design
 * through Prepared. Replies come from Request, and events are gathered in gui.Events, where
 * WaitForEvent returns the first one that matches.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Xunit;
using static EcOnPc.Tests.GuiSession;

namespace EcOnPc.Tests
{
	/// <summary>
	/// Embroidering a design in demo mode, played by a GUI in the test.
	/// </summary>
	public class EmbroideryTests
	{
		/// <summary>
		/// 2100 stitches in the first colour (a zigzag, then 100 stitches up), 40 in the second
		/// (to the right): it ends 40 right of and 100 above its centre.
		/// </summary>
		static string LongDesign()
		{
			List<int[]> records = new List<int[]>();
			// 1000 pairs of opposite records give the 2000 zigzag stitches.
			for (int i = 0; i < 1000; i++)
			{
				records.Add(new int[] { 0, 10, 0, 1 });
				records.Add(new int[] { 0, -10, 0, 1 });
			}
			// The record with count 100 brings the first colour to 2100 stitches; the 40 of the
			// second colour make 2140 in all.
			records.Add(new int[] { 0, 0, 2, 100 });
			records.Add(new int[] { 1, 0, 0, 1 });
			records.Add(new int[] { 0, 2, 0, 40 });
			records.Add(new int[] { 1, 0, 0, 1 });
			return TestDesign.Write("long", records.ToArray());
		}

		static string Start(string color, string stitch, string x, string y)
		{
			// All four values are passed as text, in the order colour, stitch, x and y.
			return Command("StartEmbroidery", "colorIndex", color, "stitchIndex", stitch, "xPos", x, "yPos", y);
		}

		static int Attribute(XmlElement element, string name)
		{
			// The value is trimmed first, so padding around the number does not make int.Parse
			// fail.
			return int.Parse(element.GetAttribute(name).Trim());
		}

		static GuiSession Prepared(string design)
		{
			// Calibration comes before loading the design; the caller owns the returned session
			// and disposes it.
			GuiSession gui = new GuiSession();
			gui.Request(Command("Calibrate", "expectedFootState", "efsDown"));
			gui.Request(Command("LoadDesign", "file", design));
			return gui;
		}

		[Fact]
		public void ADesignIsEmbroideredToItsEndInFragmentsWithProgress()
		{
			using (GuiSession gui = Prepared(LongDesign()))
			{
				// The reply's value attribute is "true" when the start is accepted.
				Assert.Equal("true", gui.Request(Start("0", "0", "0", "0")).GetAttribute("value"));
				gui.WaitForEvent("embroideryFinished");
				List<XmlElement> progress = gui.Events.FindAll(e => e.GetAttribute("exception") == "embroideryProgress");
				Assert.True(progress.Count > 5);
				for (int i = 1; i < progress.Count; i++)
				{
					// Stitches done rise strictly from one report to the next, and retDesign never
					// grows.
					Assert.True(Attribute(progress[i], "doneStitch") > Attribute(progress[i - 1], "doneStitch"));
					Assert.True(Attribute(progress[i], "retDesign") <= Attribute(progress[i - 1], "retDesign"));
				}
				XmlElement last = progress[progress.Count - 1];
				// 2140 is 2100 stitches of the first colour plus 40 of the second, and nothing
				// remains at the end.
				Assert.Equal(2140, Attribute(last, "doneStitch"));
				Assert.Equal(0, Attribute(last, "retDesign"));
				// the stitches after the split at 2000 and the second colour brought the hoop here
				Assert.Equal(40, Attribute(last, "xPos"));
				Assert.Equal(100, Attribute(last, "yPos"));
				XmlElement hoop = gui.Request(Command("GetCurrentHoopCode", "expectedFootState", "efsDown"));
				Assert.Equal("40", hoop.GetAttribute("xPos"));
				Assert.Equal("100", hoop.GetAttribute("yPos"));
			}
		}

		[Fact]
		public void AStoppedEmbroideryContinuesFromTheStoredLocation()
		{
			using (GuiSession gui = Prepared(LongDesign()))
			{
				// The start is offset by -50 and 20, and the stored location must give back this
				// offset.
				gui.Request(Start("0", "0", "-50", "20"));
				XmlElement progress;
				// Reports below 300 are removed, because WaitForEvent returns the first match in
				// Events and would otherwise return the same early report again.
				while (Attribute(progress = gui.WaitForEvent("embroideryProgress"), "doneStitch") < 300)
					gui.Events.Remove(progress);
				Assert.Equal("true", gui.Request(Command("StopEmbroidery")).GetAttribute("value"));
				// Clearing the events makes the waits after the restart see only new events.
				gui.Events.Clear();
				XmlElement location = gui.Request(Command("GetEmbroideryLocation"));
				Assert.Equal("EmbroideryLocation", location.Name);
				Assert.Equal("0", location.GetAttribute("colorIndex"));
				Assert.Equal("-50", location.GetAttribute("xPos"));
				Assert.Equal("20", location.GetAttribute("yPos"));
				int stopped = Attribute(location, "stitchIndex");
				// The stop followed a report of at least 300 stitches, so the stored index cannot
				// lie below it.
				Assert.True(stopped >= 300);

				Assert.Equal("true", gui.Request(Start("0", stopped.ToString(), "-50", "20")).GetAttribute("value"));
				int done = Attribute(gui.WaitForEvent("embroideryProgress"), "doneStitch");
				// The first report after the restart lies 1 to 200 stitches past the stored index,
				// so counting continues from there and not from zero.
				Assert.InRange(done, stopped + 1, stopped + 200);
				gui.WaitForEvent("embroideryFinished");
			}
		}

		[Fact]
		public void AStartWithThePresserFootUpOrWithADesignOutsideTheHoopIsRefused()
		{
			using (GuiSession gui = Prepared(LongDesign()))
			{
				// An x offset of 700 is expected to place the design outside the hoop, so the
				// start is refused.
				Assert.Equal("false", gui.Request(Start("0", "0", "700", "0")).GetAttribute("value"));
				gui.Request(Command("SetDemoState", "presserFoot", "fsUp"));
				Assert.Equal("false", gui.Request(Start("0", "0", "0", "0")).GetAttribute("value"));
				// A start refused with the foot up also raises a pressureFootInWrongPosition
				// event.
				Assert.Equal("3", gui.WaitForEvent("pressureFootInWrongPosition").GetAttribute("value"));
			}
		}
	}
}
