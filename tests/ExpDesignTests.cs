/*
 * Checks ExpDesign on the small two-colour design written by TestDesign: loading with its size,
 * stitch counts, time estimates and XML, the PC layer that merges stitches, section change marks,
 * stored embroidery locations in the registry, stepping to the next colour layer, stitch offsets,
 * hoop fit and progress figures. Every test loads a fresh ExpDesign through Load, so a SetProgress
 * or a section change mark made in one test does not carry into another. TestDesign.Write returns
 * the properties file, and the .exp file of the same name lies beside it.
 */
using System.IO;
using System.Xml;
using OptimaCommands;
using Xunit;

namespace EcOnPc.Tests
{
	public class ExpDesignTests
	{
		static ExpDesign Load()
		{
			return new ExpDesign(TestDesign.Write("small", TestDesign.Small));
		}

		[Fact]
		public void ADesignLoadsWithItsLayersSizeAndTimesAndGivesItsXml()
		{
			ExpDesign design = Load();
			Assert.Equal("small.exp", design.DesignInfo.FileName);
			Assert.Equal(2u, design.DesignInfo.NbOfColors);
			Assert.Equal(2, design.ExpColorLayerList.Count);
			Assert.Equal(7u, design.ExpColorList[0].NbOfStitches);
			Assert.Equal(9u, design.ExpColorList[1].NbOfStitches);
			// The design's total is the sum of its layers, 7 + 9 = 16.
			Assert.Equal(16u, design.NbOfStitches);
			Assert.Equal(10f, design.DesignInfo.Width);
			Assert.Equal(84.5f, design.DesignInfo.Height);
			Assert.Equal(7f, design.DesignInfo.StartLeft);
			Assert.Equal(79.5f, design.DesignInfo.StartBottom);
			uint layerTime = design.ExpColorLayerList[1].GetRemainingEmbroideryTime(0);
			// The remaining time of a layer falls as stitches are done.
			Assert.True(layerTime > design.ExpColorLayerList[1].GetRemainingEmbroideryTime(8));
			// Asking again for stitch 0 gives the same time, so the query changes nothing.
			Assert.Equal(layerTime, design.ExpColorLayerList[1].GetRemainingEmbroideryTime(0));

			ExpDesignCollection list = new ExpDesignCollection();
			list.Add(design);
			XmlDocument designList = new XmlDocument();
			// The list holds one design, and 0 is passed as the second argument.
			designList.LoadXml(ExpToXml.CreateDesignListInXml(list, 0));
			Assert.Equal("2", designList.SelectSingleNode("//design_item/no_colours/@value").Value);
			Assert.Equal("84.5", designList.SelectSingleNode("//design_item/height/@value").Value);
			Assert.Equal(2, designList.SelectNodes("//thread_list/thread").Count);

			XmlDocument coordinates = new XmlDocument();
			coordinates.LoadXml(ExpToXml.CreateDesignInXmlFast(design));
			XmlNodeList threads = coordinates.SelectNodes("/Design/thread_list/thread");
			Assert.Equal("30,0,0,50,-100,0,50,-50,5,5", threads[0].SelectSingleNode("coord/p/@t").Value);
			// The second thread's start stitch and position are written as values of their own,
			// apart from its coordinates.
			Assert.Equal("8", threads[1].SelectSingleNode("start_stitch/@value").Value);
			Assert.Equal("5,-423", threads[1].SelectSingleNode("start_position/@value").Value);
		}

		[Fact]
		public void ThePcLayerMergesStitchesOfOneDirectionAndKeepsJumps()
		{
			ExpDesign design = Load();
			OptimaCommands.ExpPcFragment[] pc = design.ExpColorLayerList[0].PcColorLayer;
			Assert.Equal(30, pc[0].deltaX);
			// idxToSource 2 means PC element 0 stands for source stitches 0 to 2 merged into one
			// move.
			Assert.Equal(2, pc[0].idxToSource);
			Assert.Equal(0, design.GetPcStitchIndex(2, 0));
			Assert.Equal(1, design.GetPcStitchIndex(3, 0));
			// Stitch 3 maps to element 1 and stitch 5 to element 3, so from stitch 3 on each
			// source stitch has its own element.
			Assert.Equal(3, design.GetPcStitchIndex(5, 0));
			Assert.Equal(-800, design.ExpColorLayerList[1].PcColorLayer[0].deltaY);
			// In the second layer, stitch 8 maps to element 1.
			Assert.Equal(1, design.GetPcStitchIndex(8, 1));
		}

		[Fact]
		public void ASectionChangeMarkOnAJumpIsTakenBackToTheJump()
		{
			ExpColorLayer layer = Load().ExpColorLayerList[0];
			// A mark asked for stitch 6 lands on the jump at 5 before it.
			layer.SetCodeForHoopSectionChange(6);
			Assert.Equal((byte)EExpCodes.hoopMoveM5, layer.ColorLayer[5].code);
			layer.RemoveCodeForHoopSectionChange();
			// Removing the mark gives the jump back its moveTo code.
			Assert.Equal((byte)EExpCodes.moveTo, layer.ColorLayer[5].code);
		}

		[Fact]
		public void ALocationUnderAKeyNotMadeYetIsInvalidUntilTheFirstStoreMakesIt()
		{
			// A key made from a new GUID has no stored location yet, so no two runs share one.
			string key = @"Software\EcOnPc\Test" + System.Guid.NewGuid().ToString("N");
			EmbroideryLocation location = new EmbroideryLocation(key);
			ExpDesign design = Load();
			Assert.False(location.ValidEmbroideryLocation(design));
			uint stitch = 5, color = 1;
			int x = 0, y = 0;
			THoopCode hoop = THoopCode.hcNoHoop;
			location.RestoreEmbroideryLocation(ref stitch, ref color, ref x, ref y, ref hoop);
			// Restoring from an invalid location leaves the values passed in unchanged.
			Assert.Equal(5u, stitch);
			location.StoreSignatureAndPosition(design, 30, -20, THoopCode.hcMiddleHoop);
			Assert.True(location.ValidEmbroideryLocation(design));
			// The key is deleted, so the test leaves nothing behind in the registry.
			Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(key);
		}

		[Fact]
		public void AdjustToNextColorLayerMovesOnlyFromALayersEnd()
		{
			ExpDesign design = Load();
			uint stitch = 7, color = 0;
			// Stitch 7 equals the stitch count of layer 0, so the position moves to stitch 0 of
			// colour 1.
			design.AdjustToNextColorLayer(ref stitch, ref color);
			Assert.Equal(0u, stitch);
			Assert.Equal(1u, color);
			stitch = 6;
			color = 0;
			// Stitch 6 lies inside layer 0, so nothing changes.
			design.AdjustToNextColorLayer(ref stitch, ref color);
			Assert.Equal(6u, stitch);
			Assert.Equal(0u, color);
			stitch = 9;
			color = 1;
			// Colour 1 is the last layer, so its colour stays even at stitch 9, its end.
			design.AdjustToNextColorLayer(ref stitch, ref color);
			Assert.Equal(1u, color);
		}

		[Fact]
		public void GetNextStitchOffsetWalksFromTheCurrentStitchAcrossAColourChange()
		{
			ExpDesign design = Load();
			design.SetProgress(6);
			Coordinate position = new Coordinate(100, 0);
			design.CalculatePositionOfCurrentStitch(position, false);
			// after six stitches the needle stands at (-20, 0), the centre at (-20, -372)
			Assert.Equal("100,372", position.ToString());
			int layer = -1, stitch = -1;
			Coordinate offset = new Coordinate();
			// Starting with layer and stitch at -1, the walk begins at the current stitch, stitch
			// 6 of layer 0.
			Assert.True(design.GetNextStitchOffset(ref layer, ref stitch, offset));
			Assert.Equal("5,5", offset.ToString());
			Assert.Equal(0, layer);
			Assert.Equal(6, stitch);
			// The next step crosses the colour change to stitch 0 of layer 1.
			Assert.True(design.GetNextStitchOffset(ref layer, ref stitch, offset));
			Assert.Equal("0,-100", offset.ToString());
			Assert.Equal(1, layer);
			Assert.Equal(0, stitch);
			// Eight more steps cover stitches 1 to 8 of layer 1's nine, and the step after them
			// fails at the design's end.
			for (int i = 1; i < 9; i++)
				Assert.True(design.GetNextStitchOffset(ref layer, ref stitch, offset));
			Assert.False(design.GetNextStitchOffset(ref layer, ref stitch, offset));
		}

		[Fact]
		public void TheDesignFitsTheLargeHoopAndNotTheSmallOne()
		{
			ExpDesign design = Load();
			HoopManager hoops = new HoopManager();
			Assert.True(PositionManager.DoesDesignFitIntoHoop(design, hoops.GetHoop(THoopCode.hcLargeHoop), new Coordinate(0, 0)));
			Assert.True(PositionManager.DoesDesignFitIntoHoop(design, hoops.GetHoop(THoopCode.hcMiddleHoop), new Coordinate(0, 0)));
			// The same design shifted 100 up no longer fits the middle hoop.
			Assert.False(PositionManager.DoesDesignFitIntoHoop(design, hoops.GetHoop(THoopCode.hcMiddleHoop), new Coordinate(0, 100)));
			Assert.False(PositionManager.DoesDesignFitIntoHoop(design, hoops.GetHoop(THoopCode.hcSmallHoop), new Coordinate(0, 0)));
		}

		[Fact]
		public void TheProgressFollowsTheStitchCounter()
		{
			ExpDesign design = Load();
			design.SetProgress(3);
			// 16 - 3 = 13 remain, 7 - 3 = 4 of them in colour 0, and 13/16 = 81.25 is truncated to
			// 81.
			Assert.Equal(13u, design.RemainingNbOfStitches);
			Assert.Equal(0u, design.ProgressColorIdx);
			Assert.Equal(4u, design.RemainingNbOfStitchesOfCurrentColor);
			Assert.Equal(81u, design.RemainingPercent);
			uint timeAt3 = design.RemainingEmbroideryTime;
			design.SetProgress(9);
			Assert.Equal(1u, design.ProgressColorIdx);
			// At 9 the progress is 2 stitches into colour 1, so 9 - 2 = 7 of its stitches remain.
			Assert.Equal(7u, design.RemainingNbOfStitchesOfCurrentColor);
			Assert.Equal(0, design.GetPcStitchIndexOfCurrentColor());
			Assert.True(design.RemainingEmbroideryTime < timeAt3);
			design.SetProgress(16);
			Assert.Equal(0u, design.RemainingNbOfStitches);
			Assert.Equal(0u, design.RemainingPercentOfCurrentColor);
			// At 16 all stitches are done, and every remaining figure is zero.
			Assert.Equal(0u, design.RemainingEmbroideryTime);
		}

		[Fact]
		public void AMissingExpFileOrAnUnreadablePropertiesFileIsReported()
		{
			string file = TestDesign.Write("lost", TestDesign.Small);
			// With the .exp file gone, loading throws FileNotFoundException.
			File.Delete(Path.ChangeExtension(file, ".exp"));
			Assert.Throws<FileNotFoundException>(() => new ExpDesign(file));
			// A properties file that is not XML throws XmlException.
			File.WriteAllText(file, "no xml");
			Assert.Throws<XmlException>(() => new ExpDesign(file));
		}
	}
}
