/*
 * Checks two Coordinate operations: division by a whole number, which leaves the remainder in the
 * dividend's mRest, and the breakdown of a long move into equal steps followed by the rest.
 */
using EcOnPc;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EcOnPc.Tests
{
	public class CoordinateTests
	{
		[Fact]
		public void DivisionKeepsTheRestInTheDividend()
		{
			Coordinate a = new Coordinate(10, -7);
			Coordinate q = a / 3;
			Assert.Equal("3,-2", q.ToString());
			// Division truncates toward zero, so 10 = 3·3 + 1 and -7 = 3·(-2) - 1.
			Assert.Equal("1,-1", a.mRest.ToString());
		}

		[Fact]
		public void BreakdownTo127StepsAddsTheRestAsALastStep()
		{
			Coordinate[] steps;
			int n = new Coordinate(254, -10).BreakdownTo127Steps(out steps);
			Assert.Equal(4, n);
			// 254 and -10 split into three steps of 84 and -3 (252 and -9), and the rest, 2 and
			// -1, is the fourth step.
			Assert.Equal("84,-3", steps[0].ToString());
			Assert.Equal("2,-1", steps[3].ToString());
		}
	}
}
