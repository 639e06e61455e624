/*
 * Holds one hoop's geometry, read from an XML file in the working folder's hoop subfolder, and
 * tracks the hoop position relative to the hoop centre. The constructors choose the file by name
 * prefix. LoadHoopInformation must succeed before the outline, size, constraint or position
 * members are used; it builds one LinearisedConstraint per outline edge so
 * IsPointInsideEmbroideryArea can test points with integer arithmetic. Absolute positions are
 * converted through the pair mChangePosition and mChangePositionAbsolute. HoopFreeArm fixes the
 * free-arm code and name and maps codes to and from it.
 */
using System;
using System.IO;
using System.Xml;
using GotDotNet.XPath;

namespace EcOnPc
{
	/// <summary>
	/// Summary description for Hoop.
	/// </summary>
	public class Hoop
	{
		string mHoopFolder = @"\hoop";
		string mHoopFileName;
		string mHoopName;

		OptimaCommands.THoopCode mHoopCode;

		Coordinate mSize;
		Coordinate mVerticalOffset;
		Coordinate lowerRightCorner;
		Coordinate mCenter;
		Coordinate mChangePosition;

		/// <summary>
		/// Fixed-point scale for constraint coefficients, so unit normals become integers of
		/// magnitude up to 1000.
		/// </summary>
		const int Multiplier = 1000;
		Coordinate mChangePositionAbsolute = new Coordinate(500, 1065);

		Coordinate[] mOutline;

		Coordinate mCurrentPosition;
		Coordinate mBackupPosition = new Coordinate(0,0);

		LinearisedConstraint[] mOutlineConstraints;


		public string HoopFileName
		{
			get { return mHoopFileName; }
		}


		public string HoopName
		{
			get { return mHoopName; }
		}


		public OptimaCommands.THoopCode HoopCode
		{
			get { return mHoopCode; }
		}


		public Coordinate Size
		{
			get { return mSize; }
		}
		
		
		public Coordinate VerticalOffset
		{
			get { return mVerticalOffset; }
		}


		public Coordinate LowerRightCorner
		{
			get { return lowerRightCorner; }
		}


		public Coordinate Center
		{
			get { return mCenter; }
		}
		
		
		public Coordinate ChangePosition 
		{
			get { return mChangePosition; }
		}


		public Coordinate[] Outline
		{
			get { return mOutline; }
		}


		public Coordinate BackupPosition
		{
			get {return mBackupPosition;}
			set {mBackupPosition = value;}
		}
		
		
		public Coordinate CurrentPosition
		{
			get { return mCurrentPosition; }
			set { mCurrentPosition = value; }
		}
		

		/// <summary>
		/// The folder must be set before FindHoopFileName runs, since that method searches it.
		/// </summary>
		public Hoop(OptimaCommands.THoopCode code)
		{
			mHoopCode = code;
			mHoopFolder = MainScreen.WorkingFolder.FullName + mHoopFolder;
			mHoopFileName = FindHoopFileName();
		}


		public Hoop(OptimaCommands.THoopCode code, string hoopName)
		{
			mHoopCode = code;
			mHoopFolder = MainScreen.WorkingFolder.FullName + mHoopFolder;
			mHoopName = hoopName;;
			mHoopFileName = FindHoopFileName();
		}


		public void InitCurrentPosition()
		{
			mCurrentPosition = mChangePosition - mCenter;
		}


		/// <summary>
		/// Relative = changePosition - centre - (absolute - mChangePositionAbsolute), so the axes
		/// run opposite to the absolute ones. With change position (600, 100) and centre (500,
		/// 400), absolute (500, 1065) gives (100, -300) and (510, 1065) gives (90, -300). The
		/// position is always stored, but a move above 2 units on either axis, here (-10, 0),
		/// returns false.
		/// </summary>
		public bool SetCurrentPositionAbsolute(Coordinate coAbsolute, bool setBackupPosition)
		{
			bool val = true;
			Coordinate offset = new Coordinate (0, 0);

			Coordinate temp = mChangePosition - mCenter - (coAbsolute - mChangePositionAbsolute);
			if (!temp.Equals(mCurrentPosition))
			{
				offset = temp - mCurrentPosition;

				mCurrentPosition = temp;
			}

			if (setBackupPosition)
			{
				mBackupPosition = mCurrentPosition;
			}

			if (Math.Abs(offset.X) > 2 || Math.Abs(offset.Y) > 2)
			{
				val = false;
			}
			
			return val;
		}
		
		
		/// <summary>
		/// Uses the same conversion and 2-unit check as SetCurrentPositionAbsolute, but leaves the
		/// stored and backup positions unchanged.
		/// </summary>
		public bool VerifyCurrentPositionAbsolute(Coordinate absoluteCoordinate, Coordinate offset)
		{
			bool val = true;

			Coordinate temp = mChangePosition - mCenter - (absoluteCoordinate - mChangePositionAbsolute);
			// offset becomes the difference from the stored position, which is checked against the
			// 2-unit limit; matching positions leave the caller's value.
			if (!temp.Equals(mCurrentPosition))
			{
				offset.SetCoordinate(temp - mCurrentPosition);
			}

			if (Math.Abs(offset.X) > 2 || Math.Abs(offset.Y) > 2)
			{
				val = false;
			}

			return val;
		}


		public Coordinate TranslateAbsoluteToCenterHoopCoordinate(Coordinate coAbsolute)
		{
			Coordinate c = mChangePosition - mCenter - (coAbsolute - mChangePositionAbsolute);

			return c;
		}
		
		
		/// <summary>
		/// Loads once: a non-null outline means an earlier call succeeded, and a read failure
		/// leaves it null so a later call retries. Undefined or calibration codes, a missing file,
		/// or a HoopType not starting with the hoop name return false.
		/// </summary>
		public bool LoadHoopInformation()
		{
			if (mOutline != null)
			{
				return true;
			}
			else if (mHoopCode == OptimaCommands.THoopCode.hcUndef || mHoopCode == OptimaCommands.THoopCode.hcCalibrate)
			{
				return false;
			}
			else if (mHoopFileName.Length == 0)
			{
				return false;
			}

			XmlWrapper hoopReader = new XmlWrapper(mHoopFileName);

			string HoopType = hoopReader.ExtractItem("HoopType");
			if (HoopType.StartsWith(mHoopName))
			{
				mSize = new Coordinate(XmlConvert.ToInt32(hoopReader.ExtractItem("size")), XmlConvert.ToInt32(hoopReader.GetAttribute("h")));
				mCenter = new Coordinate(mSize / 2);

				mVerticalOffset = new Coordinate(0, XmlConvert.ToInt32(hoopReader.ExtractItem("verticaloffset")));

				mChangePosition = new Coordinate(XmlConvert.ToInt32(hoopReader.ExtractItem("changeposition")), XmlConvert.ToInt32(hoopReader.GetAttribute("y")));
				hoopReader.Close();
				mCurrentPosition = new Coordinate(mChangePosition - mCenter);
				const int maxCoords = 256;
				// Points are buffered first because their count is known only after reading; the
				// buffer has room for 256.
				Coordinate[] tmpOutline = new Coordinate[maxCoords];
				int i = 0;
				try
				{
					XPathReader reader = new XPathReader(mHoopFileName, "/hoop/outline/point");
					while (reader.ReadUntilMatch())
					{
						string s = reader.GetAttribute(0);
						tmpOutline[i] = new Coordinate(XmlConvert.ToInt32(reader.GetAttribute("x")),
											   XmlConvert.ToInt32(reader.GetAttribute("y")));
						i++;
					}
				}
				catch (FormatException ex)
				{
					// A malformed number reports the file and returns false before mOutline is
					// set.
					string text = "failed to read XML file " + mHoopFileName + ex;
					System.Windows.Forms.MessageBox.Show(text);
					return false;
				}
				mOutline = new Coordinate[i];
				i = 0;
				while (i < mOutline.Length)
				{
					mOutline[i] = tmpOutline[i];
					i++;
				}
				GenerateOutlineConstraints();

				// Corner values are fixed per hoop code, not read from the file; any other code
				// gets (400, -2000).
				switch (HoopCode)
				{
					case OptimaCommands.THoopCode.hcSmallHoop:
						lowerRightCorner = new Coordinate(300, -200);
						break;
					case OptimaCommands.THoopCode.hcMiddleHoop:
						lowerRightCorner = new Coordinate(500, -650);
						break;
					case OptimaCommands.THoopCode.hcLargeHoop:
						lowerRightCorner = new Coordinate(300, -1200);
						break;

					default:
						lowerRightCorner = new Coordinate(400, -2000);
						break;
				}

				return true;

			}
			return false;
		}
		
		
		/// <summary>
		/// Loads the hoop first so the current position exists. Returns the move made: with
		/// relative set, the target is itself the offset and is added; otherwise the offset is the
		/// target minus the old position, so going from (100, -300) to (120, -300) gives (20, 0).
		/// </summary>
		public Coordinate SetHoopPos(int xPos, int yPos, bool relative)
		{
			LoadHoopInformation();

			Coordinate target = new Coordinate(xPos, yPos);
			Coordinate offset = new Coordinate(target - mCurrentPosition);

			if (relative)
			{
				offset = target;
				mCurrentPosition += target;
			}
			else
			{
				mCurrentPosition = target;
			}

			return offset;
		}


		/// <summary>
		/// Drops the enum name's first two characters, so hcSmallHoop becomes SmallHoop and then
		/// SmallHoopNoFreeArm. Returns the first *.xml file, in GetFiles order, whose name starts
		/// with that text, or an empty string when none does.
		/// </summary>
		public string FindHoopFileName()
		{
			if (mHoopName == null)	// clear not Enum Type !!!
			{
				mHoopName = mHoopCode.ToString();
				if (mHoopName.Length > 2)
					mHoopName = mHoopName.Substring(2);
				if (mHoopName == "SmallHoop")
					mHoopName += "NoFreeArm";
			}
			DirectoryInfo directoryInfo =
				new DirectoryInfo(mHoopFolder);

			FileInfo[] fileInfo = directoryInfo.GetFiles("*.xml");

			foreach (FileInfo tmpFileInfo in fileInfo)
			{
				if (tmpFileInfo.Name.StartsWith(mHoopName))
				{
					return (tmpFileInfo.FullName);
				}
			}
			return "";
		}


		private Coordinate RelCenterX(Coordinate k)
		{
			return k-mCenter;
		}


		/// <summary>
		/// The first &lt;p&gt; holds the first point relative to the centre and vertical offset.
		/// The second lists each point minus the next, wrapping at the end, so the steps close the
		/// loop. Points (0,0), (10,0), (10,5) give "-10,0,0,-5,10,5".
		/// </summary>
		public string CreateHoopOutlineInXml()
		{
			string hoopDesign = "";
			StringWriter xmlString = new StringWriter();
			XmlTextWriter writer = new XmlTextWriter(xmlString);

			writer.Formatting = Formatting.Indented;
			writer.WriteStartElement("HoopOutline");				// start of <HoopOutline> tag

			writer.WriteStartElement("hoopCode");					// start of <hoopCode> tag
			writer.WriteAttributeString("value", ((int)mHoopCode).ToString());
			writer.WriteEndElement();								// end of <hoopCode> tag

			writer.WriteStartElement("hoopName");					// start of <hoopName> tag
			writer.WriteAttributeString("value", mHoopName);
			writer.WriteEndElement();								// end of <hoopName> tag

			writer.WriteStartElement("coord");						// start of <coord> tag
			Coordinate c = mOutline[0] - mCenter - mVerticalOffset;
			string val = c.ToString();
			writer.WriteStartElement("p");									// start of <p> tag
			writer.WriteAttributeString("j", val);
			writer.WriteEndElement();										// end of <p> tag
			val = "";
			bool firstNotWritten = true;
			for (int i = 0; i<mOutline.Length; i++)
			{
				Coordinate d = mOutline[i] - mOutline[(i+1)%mOutline.Length];
				if (!firstNotWritten)
				{
					val +=",";
				}
				firstNotWritten = false;
				val += d.ToString();
			}
			writer.WriteStartElement("p");									// start of <p> tag
			writer.WriteAttributeString("t", val);
			writer.WriteEndElement();										// end of <p> tag
			writer.WriteEndElement();										// end of <coord> tag
			writer.WriteEndElement();										// end of <HoopOutline> tag
			hoopDesign = xmlString.ToString();
			writer.Close();
			return hoopDesign;	
		}

		public void GetOutlineRelativeToCenter(out Coordinate[] outlineCoordinates) 
		{
			outlineCoordinates = new Coordinate[mOutline.Length];
			for (int i = 0; i < mOutline.Length; i++) 
			{
				outlineCoordinates[i] = mOutline[i] - mCenter - mVerticalOffset;
			}
		}


		/// <summary>
		/// Returns the file's XML with its whitespace kept, or an empty string when there is no
		/// file or reading raises IOException. The null resolver stops external references from
		/// being fetched.
		/// </summary>
		public string CreateHoopInformationInXml()
		{
			string hoopDesign = "";
			if (mHoopFileName.Length>0)
			{
				XmlDocument document = new XmlDocument();
				document.XmlResolver = null;
				document.PreserveWhitespace = true;
				try 
				{
					document.Load(mHoopFileName);
					hoopDesign = document.InnerXml;
				}
				catch (IOException)
				{
					hoopDesign = "";
				}
			}
			return hoopDesign;
		}


		/// <summary>
		/// Checks the point, given in the centre-relative frame shifted by the vertical offset,
		/// against each edge constraint and stops at the first failure. Points on an edge pass
		/// because the comparison is inclusive.
		/// </summary>
		public bool IsPointInsideEmbroideryArea(Coordinate designPoint) 
		{
			bool embroideryIsPossible = true;
			long lx = designPoint.X;
			long ly = designPoint.Y;

			for (int i=0;i<mOutline.Length && embroideryIsPossible!=false; i++)
			{
				embroideryIsPossible = mOutlineConstraints[i].IsSatisfied(lx, ly);
			}

			if (embroideryIsPossible)
			{
				return true;
			}
			return false;

		}


		/// <summary>
		/// Builds one half-plane per edge from point i to point i+1, wrapping at the end, in the
		/// form xScale*x + yScale*y &lt;= dist.
		/// </summary>
		public void GenerateOutlineConstraints()
		{

			long xScale, yScale, dist;
			float xClear, yClear, len;
			mOutlineConstraints = new LinearisedConstraint[mOutline.Length];
			for (int i=0; i<mOutline.Length; i++) 
			{
				Coordinate p0 = mOutline[i];
				Coordinate p1 = mOutline[(i+1)%mOutline.Length];

				p0 = p0 - mCenter - mVerticalOffset;
				p1 = p1 - mCenter - mVerticalOffset;

				if (p0 == p1)
					System.Windows.Forms.MessageBox.Show("das ist verboten: 2 Punkte am gleichen ort!");

				// For a vertical edge the normal follows the sign of p0.X. An edge at x = 200
				// gives xScale 1000 and dist 200000, so x = 150 passes and x = 250 fails.
				if (p0.X == p1.X) 
				{
					if (p0.X < 0) 
						xScale = -1; 
					else
						xScale = 1; 

					xScale *= Multiplier;
					yScale = 0;
					dist = (long)Math.Abs(p0.X) * Multiplier;
				} 
					
				else if (p0.Y == p1.Y)
				{
					if (p0.Y < 0)
						yScale = -1;
					else
						yScale = 1;

					yScale *= Multiplier;
					xScale = 0;
					dist = (long)Math.Abs(p0.Y) * Multiplier;
				} 

				else
				{
					// (1/deltaX, -1/deltaY) is perpendicular to the edge and is normalised, so p0
					// (100, 0) to p1 (0, 100) gives xScale and yScale of -707. The sign flip below
					// depends on the edge direction, so the side that passes follows the order of
					// the outline points.
					float deltaX = p1.X - p0.X;
					float deltaY = p1.Y - p0.Y;

					xClear = 1/deltaX;
					yClear = -1/deltaY;
					
					len = (float)Math.Sqrt(xClear * xClear + yClear * yClear);
					xScale = (long)(xClear / len * Multiplier);
					yScale = (long)(yClear / len * Multiplier);

					if (xClear/len * deltaY - yClear/len * deltaX > 0)
					{
						xScale = -xScale;
						yScale = -yScale;
					}

					// The cast applies before the multiplication, so the distance is truncated to
					// whole units; 70.7 becomes 70000.
					dist = (long)Math.Abs(xClear/len * p0.X + yClear/len * p0.Y) * Multiplier;
				}

				InsertLinearisedConstraint(xScale, yScale, dist, i);
			}
		}

		
		public void InsertLinearisedConstraint(long xScale, long yScale, long lDistance, int constraintIndex)
		{
			if (constraintIndex < mOutlineConstraints.Length)
			{
				mOutlineConstraints[constraintIndex] = new LinearisedConstraint(xScale, yScale, lDistance);
			}
			else
			{
				System.Windows.Forms.MessageBox.Show("index zu gross für das constraint array");
			}

		}

	}


	/// <summary>
	/// One inclusive half-plane test. Products are formed in long, since coordinates are multiplied
	/// by coefficients scaled by 1000.
	/// </summary>
	public class LinearisedConstraint
	{

		private long mxScale;
		private long myScale;
		private long mdistance;
		

		public LinearisedConstraint () 
		{
		}
		
		
		public LinearisedConstraint(long xScale, long yScale, long lDistance)
		{
			mxScale = xScale;
			myScale = yScale;
			mdistance = lDistance;
		}
		

		public bool IsSatisfied(long lx, long ly)
		{
			return ((lx*mxScale + ly*myScale) <= mdistance);
		}



	}

	/// <summary>
	/// Passing the name to the base constructor skips the name derivation in FindHoopFileName.
	/// </summary>
	public class HoopFreeArm : Hoop
	{
		const OptimaCommands.THoopCode mFreeArmCode = OptimaCommands.THoopCode.hcSmallHoopFreeArm;

		public HoopFreeArm() : base(mFreeArmCode, "SmallHoopFreeArm")
		{
		}
		
		/// <summary>
		/// With freeArm set, hcSmallHoop and hcUndef become the free-arm code; all other codes, and
		/// every code when freeArm is false, are returned as given.
		/// </summary>
		public static OptimaCommands.THoopCode CheckForFreeArmCode(bool freeArm, OptimaCommands.THoopCode code)
		{
			if (freeArm == true)
			{	
				if (code == OptimaCommands.THoopCode.hcSmallHoop || code == OptimaCommands.THoopCode.hcUndef)
				{
					return mFreeArmCode;
				}
			}
			
			return code;			
		}

		/// <summary>
		/// An hcUndef turned into the free-arm code comes back as hcSmallHoop, not hcUndef.
		/// </summary>
		public static OptimaCommands.THoopCode ReduceFreeArmCode(OptimaCommands.THoopCode code)
		{
			if (code == mFreeArmCode)
			{
				return OptimaCommands.THoopCode.hcSmallHoop;
			}
			return code;
		}

	}

}
