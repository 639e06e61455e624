/*
 * Integer 2D point with value-style operators that return new instances, and SetCoordinate, Add
 * and Subtract that change the instance in place. The PointF conversions scale by ten and flip the
 * Y axis. Division stores its remainder in the left operand's mRest field, and BreakdownTo127Steps
 * uses that remainder to split a vector into equal steps plus a final step.
 */
using System;
using System.Drawing;


namespace EcOnPc
{
	/// <summary>
	/// Summary description for Coordinate.
	/// </summary>
	public class Coordinate
	{
		private int xPos;
		private int yPos;

		public Coordinate mRest;


		public int X
		{
			get { return xPos; }
		}

		public int Y
		{
			get { return yPos; }
		}


		public Coordinate(int x, int y)
		{
			xPos = x;
			yPos = y;
		}

		
		public Coordinate(Coordinate c)
		{
			xPos = c.xPos;
			yPos = c.yPos;
		}

		
		public Coordinate()
		{
		}

		public Coordinate(float x, float y)
		{
			xPos = (int)Math.Round(x);
			yPos = (int)Math.Round(y);			
		}


		/// <summary>
		/// Scales by ten and negates Y, so PointF (1.5, 2) becomes (15, -20); GetCoordinateF
		/// applies the inverse.
		/// </summary>
		public Coordinate(PointF point)
		{
			xPos = (int)Math.Round(point.X * 10.0);
			yPos = (int)Math.Round(-point.Y * 10.0);
		}


		public PointF GetCoordinateF()
		{
			PointF val = new PointF((float)(((float)xPos)/10.0), (float)(((float)-yPos)/10.0));
			return val;
		}


		public override string ToString()
		{
			return xPos.ToString() + "," + yPos.ToString();
		}


		public static Coordinate operator+(Coordinate a, Coordinate b)
		{
			return new Coordinate(a.xPos + b.xPos, a.yPos + b.yPos);
		}

		
		public static Coordinate operator-(Coordinate a, Coordinate b)
		{
			return new Coordinate(a.xPos - b.xPos, a.yPos - b.yPos);			
		}

		
		/// <summary>
		/// Truncates toward zero and stores a - quotient*b in a.mRest, so the left operand is
		/// modified. For example, (300, -50) / 3 gives (100, -16) with mRest (0, -2).
		/// </summary>
		public static Coordinate operator/(Coordinate a, int b)
		{
			Coordinate val = new Coordinate(a.xPos / b, a.yPos / b);
			a.mRest = new Coordinate(a - val*b);
			return val;
		}


		/// <summary>
		/// n = max(|X|,|Y|)/127 + 1, so each equal step stays below 127 per axis. The n steps share
		/// one instance. A remainder fills slot n and the method returns n+1; otherwise that slot
		/// stays null and it returns n. For example, (300, -50) gives three (100, -16) steps, then
		/// (0, -2), and returns 4.
		/// </summary>
		public int BreakdownTo127Steps(out Coordinate[] stepArray)
		{
			int m = Math.Abs(this.X);
			if (m < Math.Abs(this.Y)) {
				m = Math.Abs(this.Y);
			}

			int n = m / 127 + 1;
			Coordinate coordinate2 = new Coordinate(this / n);
			stepArray = new Coordinate[n+1];
			int i;
			for (i = 0; i < n; i++) {
				stepArray[i] = coordinate2;
			}

			if (this.mRest.X == 0 && this.mRest.Y == 0) {
				return n;
			}

			stepArray[i] = this.mRest;
			return (n + 1);
		}


		public static Coordinate operator*(Coordinate a, int b)
		{
			return new Coordinate(a.xPos * b, a.yPos * b);
		}


		public void SetCoordinate(int xCoordinate, int yCoordinate)
		{
			xPos = xCoordinate;
			yPos = yCoordinate;
		}

		
		public void SetCoordinate(Coordinate coordinate)
		{
			xPos = coordinate.X;
			yPos = coordinate.Y;			
		}


		public void Add(Coordinate coordinate)
		{
			xPos += coordinate.X;
			yPos += coordinate.Y;
		}


		public void Add(int xPosition, int yPosition)
		{
			xPos += xPosition;
			yPos += yPosition;
		}


		public void Subtract(Coordinate coordinate)
		{
			xPos -= coordinate.X;
			yPos -= coordinate.Y;
		}


		public void Subtract(int xPosition, int yPosition)
		{
			xPos -= xPosition;
			yPos -= yPosition;
		}

		
		public bool Equals(Coordinate coordinate)
		{
			if (xPos != coordinate.xPos) return false;
			if (yPos != coordinate.yPos) return false;

			return true;
		}
	}
}
