/*
 * Checks HoopManager and the hoop types: each hoop's information and outline as XML, the free arm
 * hoop taking the small hoop's place, verification of an absolute position, MegaHoop sections with
 * their codes and offsets, and which points lie inside a hoop's area or a section. Every test
 * builds its own HoopManager and takes its hoops through GetHoop, so the free arm setting made in
 * one test reaches no other.
 */
using System.Xml;
using OptimaCommands;
using Xunit;

namespace EcOnPc.Tests
{
	public class HoopTests
	{
		[Fact]
		public void HoopManagerHoldsEveryHoopFileWithItsOutline()
		{
			HoopManager manager = new HoopManager();
			THoopCode[] codes = { THoopCode.hcSmallHoop, THoopCode.hcMiddleHoop, THoopCode.hcLargeHoop,
				THoopCode.hcMegaHoopUpper, THoopCode.hcMegaHoopMiddle, THoopCode.hcMegaHoopLower, THoopCode.hcSmallHoopFreeArm };
			// Holds the width of the previous hoop, to compare the three ordinary hoops in turn.
			int lastWidth = 0;
			foreach (THoopCode code in codes)
			{
				XmlDocument information = new XmlDocument();
				information.LoadXml(manager.CreateHoopInformationInXml(((int)code).ToString()));
				// The hoop type in the information starts with the name of the hoop that GetHoop
				// gives for the same code.
				Assert.StartsWith(manager.GetHoop(code).HoopName, information.SelectSingleNode("/hoop/HoopType/@value").Value);
				XmlDocument outline = new XmlDocument();
				outline.LoadXml(manager.CreateHoopOutlineInXml(((int)code).ToString()));
				Assert.Equal(((int)code).ToString(), outline.SelectSingleNode("/HoopOutline/hoopCode/@value").Value);
				// Each outline carries its hoop code and two points.
				Assert.Equal(2, outline.SelectNodes("/HoopOutline/coord/p").Count);
				// The codes up to the large hoop are in ascending order; each of these hoops must
				// be wider than the previous one, or taller than its width.
				if (code <= THoopCode.hcLargeHoop)
				{
					Assert.True(manager.GetHoop(code).Size.X > lastWidth || manager.GetHoop(code).Size.Y > lastWidth);
					lastWidth = manager.GetHoop(code).Size.X;
				}
			}
			Assert.IsType<MegaHoop>(manager.GetHoop(THoopCode.hcMegaHoopMiddle));
			// Code 0 gives an error string with the code's name, hcNoHoop, appended.
			Assert.Equal("<GetHoopInformation value= \"ERROR, file open failedhcNoHoop\" />", manager.CreateHoopInformationInXml("0"));
			// Code 9 gives an error string as well.
			Assert.Contains("ERROR", manager.CreateHoopOutlineInXml("9"));
		}

		[Fact]
		public void HoopManagerTakesTheFreeArmHoopForTheSmallHoopInFreeArmMode()
		{
			HoopManager manager = new HoopManager();
			manager.SetAttachedHoop(THoopCode.hcSmallHoop, TFreiarmCode.mcNormal);
			Assert.Equal(THoopCode.hcSmallHoop, manager.AttachedHoop.HoopCode);
			manager.SetAttachedHoop(THoopCode.hcSmallHoop, TFreiarmCode.mcFreiarm);
			// In free arm mode the small hoop is attached as the free arm hoop, while
			// GetHoopCodeOfAttachedHoop still reports the small hoop.
			Assert.Equal(THoopCode.hcSmallHoopFreeArm, manager.AttachedHoop.HoopCode);
			Assert.Equal(THoopCode.hcSmallHoop, manager.GetHoopCodeOfAttachedHoop());
			Assert.Equal(THoopCode.hcSmallHoopFreeArm, manager.GetHoop(THoopCode.hcSmallHoop).HoopCode);
			// Codes other than the small hoop are not affected by free arm mode.
			Assert.Equal(THoopCode.hcLargeHoop, manager.GetHoop(THoopCode.hcLargeHoop).HoopCode);
			// no hoop holds code 4: the attached one stays
			manager.SetAttachedHoop((THoopCode)4, TFreiarmCode.mcFreiarm);
			Assert.Equal(THoopCode.hcSmallHoopFreeArm, manager.AttachedHoop.HoopCode);
		}

		[Fact]
		public void AnAbsolutePositionIsVerifiedAgainstTheStoredOne()
		{
			Hoop hoop = new HoopManager().GetHoop(THoopCode.hcMiddleHoop);
			// The stored current position is translated into centre-based coordinates and checked
			// against it with an offset of 0.
			Coordinate absolute = hoop.TranslateAbsoluteToCenterHoopCoordinate(hoop.CurrentPosition);
			Assert.True(hoop.VerifyCurrentPositionAbsolute(absolute, new Coordinate(0, 0)));
			// A position 10 off in X fails the check.
			Assert.False(hoop.VerifyCurrentPositionAbsolute(absolute + new Coordinate(10, 0), new Coordinate(0, 0)));
		}

		[Fact]
		public void MegaHoopSectionsMapToTheirCodesAndBack()
		{
			THoopCode[] codes = { THoopCode.hcMegaHoopUpper, THoopCode.hcMegaHoopMiddle, THoopCode.hcMegaHoopLower };
			MegaHoop.Section[] sections = { MegaHoop.Section.sUpper, MegaHoop.Section.sMiddle, MegaHoop.Section.sLower };
			for (int i = 0; i < codes.Length; i++)
			{
				Assert.Equal(sections[i], MegaHoop.GetMegaHoopSection(codes[i]));
				Assert.Equal(codes[i], MegaHoop.GetMegaHoopCode(sections[i]));
			}
			// Codes that are not MegaHoop sections, the large hoop among them, map to sNoSection.
			Assert.Equal(MegaHoop.Section.sNoSection, MegaHoop.GetMegaHoopSection(THoopCode.hcLargeHoop));
			Assert.Equal(MegaHoop.Section.sNoSection, MegaHoop.GetMegaHoopSection(THoopCode.hcUndef));
		}

		[Fact]
		public void SectionOffsetIs800ASectionAndZeroOutsideTheMegaHoop()
		{
			// Offsets count 800 per section: upper as seen from middle is -800, lower as seen from
			// upper is 2·800 = 1600.
			Assert.Equal(-800, PositionManager.GetHoopSectionOffset(THoopCode.hcMegaHoopUpper, THoopCode.hcMegaHoopMiddle));
			Assert.Equal(1600, PositionManager.GetHoopSectionOffset(THoopCode.hcMegaHoopLower, THoopCode.hcMegaHoopUpper));
			// If either code is not a MegaHoop section, the offset is 0.
			Assert.Equal(0, PositionManager.GetHoopSectionOffset(THoopCode.hcLargeHoop, THoopCode.hcMegaHoopUpper));
			Assert.Equal(0, PositionManager.GetHoopSectionOffset(THoopCode.hcMegaHoopLower, THoopCode.hcMiddleHoop));
		}

		[Fact]
		public void PointsInsideAndOutsideTheAreaOfAHoopAndOfASection()
		{
			HoopManager manager = new HoopManager();
			// the middle hoop's area reaches 700 to each side and 500 up and down
			Hoop middle = manager.GetHoop(THoopCode.hcMiddleHoop);
			Assert.True(PositionManager.DoesPointFitIntoHoop(middle, new Coordinate(700, -500)));
			Assert.False(PositionManager.DoesPointFitIntoHoop(middle, new Coordinate(701, 0)));
			Assert.False(PositionManager.DoesPointFitIntoHoop(middle, new Coordinate(0, -501)));

			// a section reaches 900 up and down from its centre; the lower one lies 800 up
			MegaHoop mega = (MegaHoop)manager.GetHoop(THoopCode.hcMegaHoopMiddle);
			Coordinate point = new Coordinate(0, 1000);
			// Y 1000 lies past the middle section's 900.
			Assert.False(mega.IsPointInsideSection(MegaHoop.Section.sMiddle, point));
			// The lower section reaches from 800 - 900 = -100 to 1700, so 1000 lies inside it.
			Assert.True(mega.IsPointInsideSection(MegaHoop.Section.sLower, point));
			// The upper section reaches from -1700 to 100, so 1000 lies outside it.
			Assert.False(mega.IsPointInsideSection(MegaHoop.Section.sUpper, point));
			Assert.Equal(THoopCode.hcMegaHoopLower, mega.EvaluateMegaHoopCode(point));
			// Y 400 lies in both the middle and the lower section, and the middle one is chosen.
			Assert.Equal(THoopCode.hcMegaHoopMiddle, mega.EvaluateMegaHoopCode(new Coordinate(0, 400)));
			// Y -1000 lies only in the upper section.
			Assert.Equal(THoopCode.hcMegaHoopUpper, mega.EvaluateMegaHoopCode(new Coordinate(0, -1000)));
			// The lower section's hoop accepts the point that lies inside that section.
			Assert.True(PositionManager.DoesPointFitIntoHoop(manager.GetHoop(THoopCode.hcMegaHoopLower), point));
		}
	}
}
