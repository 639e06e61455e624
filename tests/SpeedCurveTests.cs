/*
 * Loads the speed curve file from the program's working folder and checks the speed and interval
 * SpeedCurve gives for a stitch's x and y steps.
 */
using Xunit;

namespace EcOnPc.Tests
{
	public class SpeedCurveTests
	{
		static SpeedCurve LoadedCurve()
		{
			SpeedCurve curve = new SpeedCurve(MainScreen.WorkingFolder.FullName);
			Assert.True(curve.LoadSpeedCurveInformation());
			return curve;
		}

		[Fact]
		public void AJumpAndTheThreeStitchesAfterItGoSlow()
		{
			SpeedCurve curve = LoadedCurve();
			Assert.Equal(25, curve.GetSpeed(100, 0, 4));
			for (int i = 0; i < 3; i++)
				Assert.Equal(25, curve.GetSpeed(2, 2, 0));
			// The fourth stitch after the jump takes the file's value, (670 + 2) / 4 = 168.
			Assert.Equal((670 + 2) / 4, curve.GetSpeed(2, 2, 0));
		}

		[Fact]
		public void TheSlowerAxisSetsTheSpeedFromTheFile()
		{
			SpeedCurve curve = LoadedCurve();
			// row 8 of the file: x 520; row 0 keeps its default y 680
			Assert.Equal((520 + 2) / 4, curve.GetSpeed(8, 0, 0));
			// 0xF8 is -8 as a signed byte and gets row 8's value as well.
			Assert.Equal((520 + 2) / 4, curve.GetSpeed(0xF8, 0, 0));
			// -128: no row for 128, the default 154
			Assert.Equal((154 + 2) / 4, curve.GetSpeed(0x80, 0, 0));
			Assert.Equal(60000 / 520, curve.GetIntervall(8, 0));
			// no row for 100: the default 154
			Assert.Equal(60000 / 154, curve.GetIntervall(-100, 3));
		}

		[Fact]
		public void AMissingCurveFileIsNotLoaded()
		{
			SpeedCurve curve = new SpeedCurve("/nowhere");
			Assert.False(curve.LoadSpeedCurveInformation());
		}
	}
}
