using System;
using System.Xml;
namespace EcOnPc
{
	/// <summary>
	/// Summary description for SpeedCurve.
	/// </summary>
	public class SpeedCurve
	{
		private struct SpeedCurveElement
		{
			public int stchlen;
			public int x;
			public int y;
		}
		private const int kSpCL = 250;
		private const int kResolution = 4;	// 4 tics per Sec; Denominator of kSpCL
		private int mJumpCounter;
		private SpeedCurveElement[] mSpeedCurve;
		private string mSpeedCurveFileName;		// set by constructor
		public SpeedCurve(string workingFolder) 
		{
			mSpeedCurveFileName = workingFolder + @"\SpeedStchLenCurve_CB.xml";
		}
		public bool LoadSpeedCurveInformation()
		{
			// Loads only once; later calls keep the table already in memory and never reread the
			// file.
			if(mSpeedCurve != null)
				return true;
			try
			{
				mSpeedCurve = new SpeedCurveElement[kSpCL];
				// load with default values
				int ji = 0;
				for(ji = 0; ji < kSpCL; ji++)
				{
					mSpeedCurve[ji].stchlen = ji;
					if(ji < 7)
					{
						mSpeedCurve[ji].x = 670;
						mSpeedCurve[ji].y = 680;
					}
					else
					{
						mSpeedCurve[ji].x = 154;
						mSpeedCurve[ji].y = 128;
					}
				}

				// load the SpeedCurve
				XmlWrapper reader = new XmlWrapper(mSpeedCurveFileName);
				ji = 0;
				while(true)
				{
					string item = reader.ExtractItem("pt");
					if(item.Length == 0)
						break;
					// A stchlen outside 0..249 throws IndexOutOfRangeException, which fails the
					// load like a missing or malformed file; entries missing from the file keep
					// their defaults.
					ji = XmlConvert.ToInt32(reader.GetAttribute("stchlen"));
					mSpeedCurve[ji].x = XmlConvert.ToInt32(reader.GetAttribute("x"));
					mSpeedCurve[ji].y = XmlConvert.ToInt32(reader.GetAttribute("y"));
				}
				reader.Close();
			}
			catch(Exception)
			{
				mSpeedCurve = null;
				return false;
			}
			return true;
		}
		public byte GetSpeed(int x, int y, int code)
		{
			if(mSpeedCurve == null)
				return 25;
			if(code == 4)	// start of Jump
			{
				// The jump code itself and the next three calls all return the fixed slow speed of
				// 25.
				mJumpCounter = 3;
				return 25;
			}

			if(mJumpCounter > 0)	// after Jump
			{
				mJumpCounter--;
				return 25;
			}
			// Casting to sbyte reinterprets the low byte as signed, so 0xF0 becomes -16 and yields
			// 16; 0x80 becomes -128, whose absolute value is 128.
			x = Math.Abs((int)(sbyte)x);	// ec5 'x' might be negative 0x80
			y = Math.Abs((int)(sbyte)y);	// for 'left' and 'down'
			if(x >= kSpCL) x = kSpCL -1;
			if(y >= kSpCL) y = kSpCL -1;

			// The larger table entry wins the comparison, so the smaller of the two axis values is
			// used and the slower axis sets the speed.
			if(mSpeedCurve[x].x > mSpeedCurve[y].y)
				return (byte)((mSpeedCurve[y].y + (kResolution/2)) / kResolution);
			return (byte)((mSpeedCurve[x].x + (kResolution/2)) / kResolution);
		}
		public int GetIntervall(int x, int y)
		{
			if(mSpeedCurve == null)
				return 50;	// no move
			// Unlike GetSpeed, this takes the plain absolute value with no sbyte reinterpretation.
			x = Math.Abs(x);
			y = Math.Abs(y);
			if(x >= kSpCL) x = kSpCL -1;
			if(y >= kSpCL) y = kSpCL -1;

			// A table value of 0 would throw DivideByZeroException; for example 60000 / 154 gives
			// 389.
			if(mSpeedCurve[x].x > mSpeedCurve[y].y)
				return (60000 / mSpeedCurve[y].y);
			return (60000 / mSpeedCurve[x].x);
		}
	}
}
