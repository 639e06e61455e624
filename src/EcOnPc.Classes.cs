/*
 * Provides typed lists over CollectionBase for colors, color layers, designs, hoops, command
 * headers and strings, together with three helpers. DesignOutline collects stitch points one at a
 * time through EvaluateOutline. It keeps the overall extremes and, for each 4-degree sector, the
 * point farthest from the origin, then scales them to screen coordinates. EmbroideryLocation
 * writes a design signature, hoop position and stitch progress under a per-user registry key, and
 * later reads them back to check that they still fit the design or to report them as XML.
 * ExpColorLayer holds the stitch fragments of one color, builds a merged layer for PC display,
 * sums embroidery time and temporarily marks a stitch for a hoop section change.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Xml;
using System.IO;

namespace EcOnPc
{
	//****************************************
	#region ExpColors

	#region class ExpColorCollection

	public class ExpColorCollection : System.Collections.CollectionBase
	{
		public ExpColorCollection()
		{
		}

		public ExpColor this[int index]
		{
			get { return (ExpColor)List[index]; }
			set { List[index] = value; }
		}

		public int Add(ExpColor expColor)
		{
			return List.Add(expColor);
		}

		public int IndexOf(ExpColor expColor)
		{
			return List.IndexOf(expColor);
		}

		public void Insert(int index, ExpColor expColor)
		{
			List.Insert(index, expColor);
		}

		public void Remove(ExpColor expColor)
		{
			List.Remove(expColor);
		}

		public bool Contains(ExpColor expColor)
		{
			return List.Contains(expColor);
		}

		/// <summary>
		/// Empties this list by removing element 0 until Count is zero, then appends every item of
		/// the argument in order. Passing this same collection leaves it empty, because it is
		/// cleared before the copy loop reads it.
		/// </summary>
		public void Clone(ExpColorCollection colorCollection)
		{
			while (Count > 0)
			{
				Remove(this[0]);
			}
			for (int i = 0; i < colorCollection.Count; i++)
			{
				Add(colorCollection[i]);
			}
		}
	}

	#endregion

	#region class ExpColorLayerCollection
	public class ExpColorLayerCollection : System.Collections.CollectionBase
	{
		public ExpColorLayerCollection()
		{
		}

		public ExpColorLayer this[int index]
		{
			get { return (ExpColorLayer)List[index]; }
			set { List[index] = value; }
		}

		public int Add(ExpColorLayer expColorLayer)
		{
			return List.Add(expColorLayer);
		}

		public int IndexOf(ExpColorLayer expColorLayer)
		{
			return List.IndexOf(expColorLayer);
		}

		public void Insert(int index, ExpColorLayer expColorLayer)
		{
			List.Insert(index, expColorLayer);
		}

		public void Remove(ExpColorLayer expColorLayer)
		{
			List.Remove(expColorLayer);
		}

		public bool Contains(ExpColorLayer expColorLayer)
		{
			return List.Contains(expColorLayer);
		}

		/// <summary>
		/// Works the same way as ExpColorCollection.Clone: the list is cleared first and then
		/// refilled in the source's order.
		/// </summary>
		public void Clone(ExpColorLayerCollection layerCollection)
		{
			while (Count > 0)
			{
				Remove(this[0]);
			}
			for (int i = 0; i < layerCollection.Count; i++)
			{
				Add(layerCollection[i]);
			}
		}
	}

	#endregion
	#endregion

	//****************************************
	#region ExpDesignClasses

	#region class ExpDesignCollection

	public class ExpDesignCollection : System.Collections.CollectionBase
	{
		public ExpDesignCollection()
		{
		}

		public ExpDesign this[int index]
		{
			get { return (ExpDesign)List[index]; }
			set { List[index] = value; }
		}

		public int Add(ExpDesign expDesign)
		{
			return List.Add(expDesign);
		}

		public int IndexOf(ExpDesign expDesign)
		{
			return List.IndexOf(expDesign);
		}

		public void Insert(int index, ExpDesign expDesign)
		{
			List.Insert(index, expDesign);
		}

		public void Remove(ExpDesign expDesign)
		{
			List.Remove(expDesign);
		}

		public bool Contains(ExpDesign expDesign)
		{
			return List.Contains(expDesign);
		}
		/// <summary>
		/// Determines whether name equals the expDesign.FileName (comparison is case insensitive)
		/// </summary>
		/// <param name="name">expDesign.FileName, case insensitive</param>
		/// <returns>-1 when no design has this name, else the List-index of ExpDesign</returns>
		public int Contains(string name)
		{
			// Returns the first matching index. Both sides are lowercased on every pass. A null
			// name throws as soon as the list holds at least one design.
			for (int i = 0; i < Count; i++)
			{
				string curName = this[i].DesignInfo.FileName.ToLower();
				if (curName == name.ToLower())
					return i;
			}
			return -1;
		}
	}

	#endregion
	#endregion

	//****************************************
	#region Hoops

	#region class HoopCollection

	public class HoopCollection : System.Collections.CollectionBase
	{
		public HoopCollection()
		{
		}

		public Hoop this[int index]
		{
			get { return (Hoop)List[index]; }
			set { List[index] = value; }
		}

		public int Add(Hoop hoop)
		{
			return List.Add(hoop);
		}

		public int IndexOf(Hoop hoop)
		{
			return List.IndexOf(hoop);
		}

		public void Insert(int index, Hoop hoop)
		{
			List.Insert(index, hoop);
		}

		public void Remove(Hoop hoop)
		{
			List.Remove(hoop);
		}

		public bool Contains(Hoop hoop)
		{
			return List.Contains(hoop);
		}
		/// <summary>
		/// Linear search that returns the first hoop whose HoopCode equals code, or null when none
		/// matches.
		/// </summary>
		public Hoop GetHoop(OptimaCommands.THoopCode code)
		{
			for (int i = 0; i < Count; i++)
			{
				if (this[i].HoopCode == code)
					return this[i];
			}
			return null;
		}
	}
	#endregion
	#endregion


	//****************************************
	#region Optima
	public class OptimaCmdCollection : System.Collections.CollectionBase
	{
		public OptimaCmdCollection()
		{
		}

		public OptimaCommands.OptimaCmdHeader this[int index]
		{
			get { return (OptimaCommands.OptimaCmdHeader)List[index]; }
			set { List[index] = value; }
		}

		public int Add(OptimaCommands.OptimaCmdHeader cmd)
		{
			return List.Add(cmd);
		}

		public int IndexOf(OptimaCommands.OptimaCmdHeader cmd)
		{
			return List.IndexOf(cmd);
		}

		public void Insert(int index, OptimaCommands.OptimaCmdHeader cmd)
		{
			List.Insert(index, cmd);
		}

		public void Remove(OptimaCommands.OptimaCmdHeader cmd)
		{
			List.Remove(cmd);
		}

		public bool Contains(OptimaCommands.OptimaCmdHeader cmd)
		{
			return List.Contains(cmd);
		}
	}

	#endregion


	//****************************************
	#region application Optima

	public class StringCollection : System.Collections.CollectionBase
	{
		public StringCollection()
		{
		}

		public string this[int index]
		{
			get { return (string)List[index]; }
			set { List[index] = value; }
		}

		public int Add(string str)
		{
			return List.Add(str);
		}

		public int IndexOf(string str)
		{
			return List.IndexOf(str);
		}

		public void Insert(int index, string str)
		{
			List.Insert(index, str);
		}

		public void Remove(string str)
		{
			List.Remove(str);
		}

		public bool Contains(string str)
		{
			return List.Contains(str);
		}
	}
	#endregion


	//****************************************
	#region DesignOutline

	public class DesignOutline
	{
		/// <summary>
		/// 90 sectors of 4 degrees each cover the full circle from -180 to +180 degrees.
		/// </summary>
		const int mNbOfPt = 90;
		/// <summary>
		/// One sector of the outline. zeiger holds the distance computed by KartToDeg, deg the
		/// exact angle in degrees, and pt the point that produced them.
		/// </summary>
		struct OutlinePoint
		{
			public float deg;
			public float zeiger;
			public PointF pt;
		}
		/// <summary>
		/// The extremes start at 0, so the bounds always include the origin: mYbottom and mXleft
		/// stay at 0 or below, mYtop and mXright at 0 or above.
		/// </summary>
		float mYbottom;
		float mYtop;
		float mXleft;
		float mXright;
		float mZoom;
		PointF mCenter;
		OutlinePoint[] mOutlineArray = new OutlinePoint[mNbOfPt];

		#region Properties
		/// <summary>
		/// buttom edge of the embroidery in mm
		/// </summary>
		public float Ybottom
		{
			// Converts the stored value from 1/10 mm to mm, for example mYbottom -253 gives 25.3.
			// The edge getters below work the same way.
			get { return (float)Math.Abs(mYbottom) / 10f; }
		}
		/// <summary>
		/// top edge of the embroidery in mm 
		/// </summary>
		public float Ytop
		{
			get { return (float)Math.Abs(mYtop) / 10f; }
		}
		/// <summary>
		/// left edge of the embroiery in mm
		/// </summary>
		public float Xleft
		{
			get { return (float)Math.Abs(mXleft) / 10f; }
		}
		/// <summary>
		/// right edge of the embroideery in mm 
		/// </summary>
		public float Xright
		{
			get { return (float)Math.Abs(mXright) / 10f; }
		}
		/// <summary>
		/// Zoom in pixel per mm
		/// </summary>
		public float Zoom
		{
			get { return mZoom; }
			set { mZoom = value; }
		}
		public RectangleF BoundRectangle
		{
			get
			{
				// Because mXleft is 0 or below, the width equals (right - left) * zoom. The height
				// is negative, so the rectangle extends upward from mYtop. Example: left -100,
				// right 200, top 150, bottom -50, zoom 0.1 gives width 30 and height -20.
				RectangleF rc = new RectangleF(
					mXleft * mZoom + mCenter.X,
					mYtop * mZoom + mCenter.Y,
					(Math.Abs(mXleft) + Math.Abs(mXright)) * mZoom,
					-(Math.Abs(mYbottom) + Math.Abs(mYtop)) * mZoom
				);
				return rc;
			}
		}
		/// <summary>
		/// center relative to the mouse position
		/// </summary>
		public PointF Center
		{
			get { return mCenter; }
			set { mCenter = value; }
		}

		#endregion
		#region public methods

		public void GetOutlineArray(out Coordinate[] arr)
		{
			arr = new Coordinate[mNbOfPt];
			float remember = 0;
			// Runs once, plus one more pass when slot 0 is empty and no distance has been seen
			// yet. These passes only give empty slots their sector's nominal angle, 4*i-180, and
			// they leave arr unchanged.
			for (int loop = 0; loop < 2; loop += 2)
			{
				for (int i = 0; i < mNbOfPt; i++)
				{
					if (mOutlineArray[i].pt.X == 0 && mOutlineArray[i].pt.Y == 0)
					{
						if (mOutlineArray[i].deg == 0)
						{
							mOutlineArray[i].deg = 4 * i - 180;
						}
						if (remember <= 0 && i == 0)
						{
							//-----------got nothing--search on----
							loop--;
						}
					}
					else
					{
						remember = mOutlineArray[i].zeiger;
					}
				}
			}
			// Scales each stored point by mZoom, adds mCenter and rounds by adding 0.5 before
			// truncation. Example: center (100,100), pt (-30,20), zoom 0.5 gives (85,110). Sectors
			// with no point map onto the center.
			for (int i = 0; i < mNbOfPt; i++)
			{
				arr[i] = new Coordinate
				(
					(int)(mCenter.X + mOutlineArray[i].pt.X * mZoom + 0.5),
					(int)(mCenter.Y + mOutlineArray[i].pt.Y * mZoom + 0.5)
				);
			}
		}
		public void EvaluateOutline(PointF pt)
		{
			// Widens the bounding extremes first, then replaces the point of its sector only when
			// the new point lies strictly farther out.
			if (pt.Y < mYbottom)
			{
				mYbottom = pt.Y;
			}
			if (pt.Y > mYtop)
			{
				mYtop = pt.Y;
			}
			if (pt.X < mXleft)
			{
				mXleft = pt.X;
			}
			if (pt.X > mXright)
			{
				mXright = pt.X;
			}
			float zeiger = 0;
			float dExact = 0;
			int d = 0;
			KartToDeg(pt, ref zeiger, ref dExact, ref d);
			// Angles of 178 degrees and above round to sector 90, which is past the array, so the
			// length check drops them.
			if (d < mOutlineArray.GetLength(0) && zeiger > mOutlineArray[d].zeiger)
			{
				mOutlineArray[d].zeiger = zeiger;
				mOutlineArray[d].deg = dExact;
				mOutlineArray[d].pt = pt;
			}
		}
		public static void KartToDeg(PointF pt, ref float p, ref float dExact, ref int d)
		{
			// Pushes the point 2 units away from each axis, so a point at the origin still gets a
			// nonzero distance and a defined angle. pt is a struct copy, so the caller's value is
			// unchanged.
			if (pt.X >= 0)
			{
				pt.X += 2;
			}
			else
			{
				pt.X -= 2;
			}
			if (pt.Y >= 0)
			{
				pt.Y += 2;
			}
			else
			{
				pt.Y -= 2;
			}
			double angle = Math.Atan2(pt.Y, pt.X);
			p = (float)Math.Sqrt(pt.X * pt.X + pt.Y * pt.Y);
			dExact = (float)(angle * 180 / Math.PI);
			// Maps the angle range (-180, 180] onto sectors 0 to 90. Math.Round rounds halves to
			// even. Example: pt (10,10) becomes (12,12), giving angle 45, p about 16.97 and d =
			// round(56.25) = 56.
			d = (int)Math.Round((dExact + 180) / 4);
		}
		#endregion
	}

	#endregion

	//*************************************
	#region class EmbroideryLocation
	public class EmbroideryLocation
	{
		const string kKeyExpSignature = "ExpSignature";
		const string kKeyExpStitchIndex = "ExpStitchIndex";
		const string kKeyExpColorIndex = "ExpColorIndex";
		const string kKeyExpXoffset = "ExpXoffset";
		const string kKeyExpYoffset = "ExpYoffset";
		const string kKeyExpHoopCode = "ExpHoopCode";
		const string kKeyExpWidth = "ExpWidth";
		const string kKeyExpHeight = "ExpHeight";
		string mSignature;
		Coordinate mPosition;
		uint mColorIndex;
		uint mStitchIndex;
		string mRegistryLocation;
		/// <summary>
		/// Holds the key opened by StoreSignatureAndPosition. It stays open until StoreProgress
		/// closes it and sets it back to null.
		/// </summary>
		Microsoft.Win32.RegistryKey mRegistryKey;
		public string Signature
		{
			get { return mSignature; }
		}
		public EmbroideryLocation(string registryLocation)
		{
			mRegistryLocation = registryLocation;
		}
		public void StoreSignatureAndPosition(ExpDesign expDesign, int x, int y, OptimaCommands.THoopCode hoopCode)
		{
			// The signature, position and hoop code are written at once to HKCU under
			// mRegistryLocation.
			mSignature = CreateSignature(expDesign);
			mPosition = new Coordinate(x, y);
			if (mRegistryKey == null)
			{
				// CreateSubKey also makes the key when it does not exist yet.
				mRegistryKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(mRegistryLocation);
			}
			mRegistryKey.SetValue(kKeyExpSignature, mSignature);
			mRegistryKey.SetValue(kKeyExpXoffset, x);
			mRegistryKey.SetValue(kKeyExpYoffset, y);
			mRegistryKey.SetValue(kKeyExpHoopCode, (int)hoopCode);
			// Width and height are stored as strings, formatted with the current culture, and
			// VerifyGeometricCharacteristic parses them back with that same culture.
			mRegistryKey.SetValue(kKeyExpWidth, expDesign.DesignInfo.Width.ToString());
			mRegistryKey.SetValue(kKeyExpHeight, expDesign.DesignInfo.Height.ToString());
		}
		public bool ValidEmbroideryLocation(ExpDesign expDesign)
		{
			string refSignature = CreateSignature(expDesign);
			Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(mRegistryLocation, false);
			// Without the key no location was ever stored.
			if (rk == null)
				return false;
			// A missing signature value reads as "init", which differs from any signature
			// CreateSignature produces because that always contains ';'. This line also replaces
			// the cached Signature with the stored value.
			mSignature = (string)rk.GetValue(kKeyExpSignature, "init");
			bool resultat = false;
			if (refSignature == mSignature)
			{
				resultat = true;
				//-- weitere Checks
				if (!VerifyGeometricCharacteristic(ref rk, kKeyExpHeight, expDesign.DesignInfo.Height))
				{
					resultat = false;
				}
				if (!VerifyGeometricCharacteristic(ref rk, kKeyExpWidth, expDesign.DesignInfo.Width))
				{
					resultat = false;
				}
			}
			rk.Close();
			return resultat;
		}
		public void StoreProgress(uint stitchIndex, uint colorIndex)
		{
			mColorIndex = colorIndex;
			mStitchIndex = stitchIndex;
			if (mRegistryKey == null)
			{
				mRegistryKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(mRegistryLocation);
			}
			// The uint values are stored as int DWORDs, and RestoreEmbroideryLocation casts them
			// back to uint, so large values round-trip.
			mRegistryKey.SetValue(kKeyExpStitchIndex, (int)stitchIndex);
			mRegistryKey.SetValue(kKeyExpColorIndex, (int)colorIndex);
			// Closing here means the next store call opens a fresh key.
			mRegistryKey.Close();
			mRegistryKey = null;
		}
		public void RestoreEmbroideryLocation(ref uint stitchIndex, ref uint colorIndex, ref int xOffset, ref int yOffset, ref OptimaCommands.THoopCode hoopCode)
		{
			Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(mRegistryLocation, false);
			// Without the key the values passed in stay as they are.
			if (rk == null)
				return;
			// Each value is unboxed directly as int. This matches the DWORDs written by the store
			// methods, and the defaults apply only when a value is absent.
			int x = (int)rk.GetValue(kKeyExpStitchIndex, 0);
			stitchIndex = (uint)x;
			x = (int)rk.GetValue(kKeyExpColorIndex, 0);
			colorIndex = (uint)x;
			xOffset = (int)rk.GetValue(kKeyExpXoffset, 0);
			yOffset = (int)rk.GetValue(kKeyExpYoffset, 0);
			x = (int)rk.GetValue(kKeyExpHoopCode, (int)OptimaCommands.THoopCode.hcNoHoop);
			hoopCode = (OptimaCommands.THoopCode)x;
			rk.Close();
		}
		public string CreateEmbroideryLocationInXml(ExpDesign expDesign)
		{
			uint stitchIndex = 0;
			uint colorIndex = 0;
			int xPos = 0;
			int yPos = 0;
			OptimaCommands.THoopCode hoopCode = OptimaCommands.THoopCode.hcNoHoop;
			RestoreEmbroideryLocation(ref stitchIndex, ref colorIndex, ref xPos, ref yPos, ref hoopCode);
			// The restored indices go through AdjustToNextColorLayer before GetPcStitchIndex turns
			// the machine stitch index into the one written to the XML.
			expDesign.AdjustToNextColorLayer(ref stitchIndex, ref colorIndex);
			int index = expDesign.GetPcStitchIndex((int)stitchIndex, (int)colorIndex);
			// Writes a single indented EmbroideryLocation element whose attributes are all
			// integers. WriteStartDocument is never called, so no XML declaration is emitted.
			StringWriter sw = new StringWriter();
			XmlTextWriter xw = new XmlTextWriter(sw);
			xw.Formatting = Formatting.Indented;
			xw.WriteStartElement("EmbroideryLocation");
			xw.WriteAttributeString("stitchIndex", index.ToString());
			xw.WriteAttributeString("colorIndex", colorIndex.ToString());
			xw.WriteAttributeString("xPos", xPos.ToString());
			xw.WriteAttributeString("yPos", yPos.ToString());
			xw.WriteAttributeString("hoopCode", ((int)hoopCode).ToString());
			xw.WriteEndElement();
			// StringWriter keeps no separate buffer, so the element is already complete here,
			// before the writer is closed.
			string result = sw.ToString();
			xw.Close();
			return result;
		}
		public static string CreateSignature(ExpDesign expDesign)
		{
			string name = expDesign.DesignInfo.FileName;
			int idx1 = name.IndexOf('[');
			int idx2 = name.IndexOf(']');
			// Removes the bracketed part together with the character just before '['. Example:
			// "rose [2].exp" has idx1 5 and idx2 7, giving "rose" + ".exp".
			if ((idx1 >= 0) && (idx2 > 0))
			{
				//remove edit marker from file name
				name = name.Substring(0, Math.Max(idx1 - 1, 0)) + name.Substring(idx2 + 1, name.Length - idx2 - 1);
			}
			name = name.ToLower();
			// Example result: "rose.exp;5", the lowercased name followed by the color count.
			return name + ";" + expDesign.DesignInfo.NbOfColors;
		}
		public static bool VerifyGeometricCharacteristic(ref Microsoft.Win32.RegistryKey registeryCU, string key, float current)
		{
			float diff = 0;
			try
			{
				// A missing value counts as a match, so designs stored without dimensions pass
				// this check.
				string str = (string)registeryCU.GetValue(key);
				if (str == null)
				{
					return true;
				}
				// A FormatException from this parse shows a message box and also counts as a
				// match.
				diff = (float)Convert.ToDouble(str);
			}
			catch (FormatException ex)
			{
				System.Windows.Forms.MessageBox.Show("VerifyGeometricCharacteristic: " + ex.Message);
				return true;
			}
			// The tolerance is below 0.2 in the design's units. Example: stored "100.1" against
			// current 100.25 differs by 0.15, which counts as a match.
			diff = Math.Abs(current - diff);
			if (diff < 0.2)
			{
				return true;
			}
			return false;
		}
	}
	#endregion

	//*************************************
	#region class ExpColorLayer
	public partial class ExpColorLayer
	{
		const double kGrad = 15 * Math.PI / 180; // 15 degree
		private OptimaCommands.ExpFragment[] mColorLayer;
		private OptimaCommands.ExpPcFragment[] mPcColorLayer;
		/// <summary>
		/// Set by SetCodeForHoopSectionChange and cleared by RemoveCodeForHoopSectionChange. While
		/// it is false, the remove call does nothing.
		/// </summary>
		private bool codeForHoopSectionChangeApplied;
		private Coordinate startpoint = new Coordinate(); //bounding rectanlge of the current color layer
		private Coordinate endpoint = new Coordinate();
		private int mRealLayerStartIndex;
		private int mNbOfPcStitches;
		private byte mCodeBeforeHoopSectionChange;
		/// <summary>
		/// Holds one time value for each PC stitch index. GetRemainingEmbroideryTime sums this
		/// array from a given index to its end.
		/// </summary>
		private float[] mEmbroideryTimeArray;
		private uint mEmbroideryTime;
		#region properties

		public OptimaCommands.ExpFragment[] ColorLayer
		{
			get { return mColorLayer; }
		}

		public OptimaCommands.ExpPcFragment[] PcColorLayer
		{
			get { return mPcColorLayer; }
		}

		public uint NbOfPcStitches
		{
			get { return (uint)mNbOfPcStitches; }
		}

		public uint NbOfStitches
		{
			get { return (uint)mColorLayer.Length;			}
		}
		/// <summary>
		/// x, y value of the lower left corner of the bounding rectangle of the color layer in 1/10 mm
		/// </summary>
		public Coordinate Startpoint
		{
			get { return startpoint; }
			set { startpoint = value; }
		}
		/// <summary>
		/// x, y value of the upper right corner of the bounding rectangle of the color layer in 1/10 mm
		/// </summary>
		public Coordinate Endpoint
		{
			get { return endpoint; }
			set { endpoint = value; }
		}
		public int RealLayerStartIndex
		{
			get { return mRealLayerStartIndex; }
			set { mRealLayerStartIndex = value; }
		}
		#endregion

		#region methods
		/// <summary>
		///  constructor
		/// </summary>
		public ExpColorLayer(int layerLength)
		{
			// A length of 0 or less leaves all three arrays null.
			if (layerLength > 0)
			{
				mColorLayer = new OptimaCommands.ExpFragment[layerLength];
				mPcColorLayer = new OptimaCommands.ExpPcFragment[layerLength];
				mEmbroideryTimeArray = new float[layerLength];
			}
		}
		public int SetExpColorLayer(ExpColorLayer colorLayer, int LEN)
		{
			// Copies only as many fragments as LEN and both arrays allow. Example: source 100,
			// this 80, LEN 120 copies 80 and returns 80. CalcLayerData runs even when nothing was
			// copied.
			if (colorLayer.mColorLayer.Length < LEN)
			{
				LEN = colorLayer.mColorLayer.Length;
			}
			if (this.mColorLayer.Length < LEN)
			{
				LEN = this.mColorLayer.Length;
			}
			if (LEN > 0)
			{
				for (int i = 0; i < LEN; i++)
				{
					this.mColorLayer[i] = colorLayer.mColorLayer[i];
				}
			}
			this.CalcLayerData();
			return LEN;
		}
		/// <summary>
		/// Return the remaining embroidery time in 10th of secounds starting from
		/// current PC Stitch Index
		/// </summary>
		public uint GetRemainingEmbroideryTime(uint currentIndex)
		{
			// A cached total is reused only when asked from index 0; any other index recalculates
			// and leaves the cache alone.
			if ((currentIndex == 0) && (mEmbroideryTime != 0))
			{
				return mEmbroideryTime;
			}
			float emtm = 0;
			// An index at or past the end sums nothing and returns 0. A total that rounds to 0 is
			// never cached, so it is summed again on each call from index 0.
			for (int i = (int)currentIndex; i < mEmbroideryTimeArray.Length; i++)
			{
				emtm += mEmbroideryTimeArray[i];
			}
			if (currentIndex != 0)
				return (uint)(emtm + 0.5f);
			mEmbroideryTime = (uint)(emtm + 0.5f);
			return mEmbroideryTime;
		}

		#region optimization for PC

		/// <summary>
		/// create a layer specially for displaying of Pc-Embroideries
		/// merging makes only sense when the deviation of the pathes is small
		/// </summary>
		public void CreateOptimizedPcLayer(bool enableMerging)
		{
			// mPcColorLayer serves two purposes. Its index field is addressed by the source
			// position i and tells which PC entry absorbed that stitch. Its delta, code and
			// idxToSource fields are addressed by c. Because c never exceeds i, the two uses
			// occupy different fields of the same array.
			int i = 0; //counts MC stitches
			int c = 0; //counts PC stitches
			while (i < this.ColorLayer.Length)
			{
				//--------Jump---------------------	
				if (this.ColorLayer[i].code == (int)OptimaCommands.EExpCodes.moveTo)
				{
					int x = 0;
					int y = 0;
					// With merging on, a jump keeps absorbing every following entry until the next
					// plain stitch, so a run of jumps and other non-stitch codes becomes one PC
					// move. With merging off, each jump becomes its own entry.
					do
					{
						x += (sbyte)this.ColorLayer[i].deltaX;
						y += (sbyte)this.ColorLayer[i].deltaY;
						mPcColorLayer[i].index = c;
						i++;
					} while ((i < this.ColorLayer.Length) && (this.ColorLayer[i].code != (int)OptimaCommands.EExpCodes.stitch) && (enableMerging != false));
					mPcColorLayer[c].deltaX = x;
					mPcColorLayer[c].deltaY = y;
					mPcColorLayer[c].code = 0;
					// idxToSource points to the last source entry folded into this PC entry.
					mPcColorLayer[c].idxToSource = i - 1;
					c++;
				}
				//--------Normal Stitch------------
				else
				{
					do
					{
						int x = 0;
						int y = 0;
						// Groups at most 16 stitches. The next stitch joins only when its
						// direction is within 15 degrees of the summed vector so far. Example:
						// (10,0) then (10,1) merge into (20,1), then (0,10) starts a new entry.
						for (int j = 0; j < 16; j++)
						{
							x += (sbyte)this.ColorLayer[i].deltaX;
							y += (sbyte)this.ColorLayer[i].deltaY;
							mPcColorLayer[i].index = c;
							i++;
							if (i >= this.ColorLayer.Length)
							{
								break;
							}
							bool match = false;
							if (enableMerging)
							{
								// Compares the angles returned by Atan2 directly, so the
								// difference is not wrapped across the ±180 degree boundary.
								match = MergingMakeSense(x, y, (sbyte)this.ColorLayer[i].deltaX, (sbyte)this.ColorLayer[i].deltaY);
							}
							if (!match)
							{
								break;
							}
						}
						mPcColorLayer[c].deltaX = x;
						mPcColorLayer[c].deltaY = y;
						mPcColorLayer[c].code = 0;
						mPcColorLayer[c].idxToSource = i - 1;
						c++;
					} while ((i < this.ColorLayer.Length) && (this.ColorLayer[i].code == (int)OptimaCommands.EExpCodes.stitch));
				}
				// Stops once every source stitch is consumed; entries of mPcColorLayer from c up
				// to the end keep their earlier values, so NbOfPcStitches counts only the c
				// entries written here.
				if (i >= this.ColorLayer.Length)
				{
					break;
				}
			}//end while(i < this.ColorLayer.Length)
			mNbOfPcStitches = c;
		}
		private static bool MergingMakeSense(int x1, int y1, int x2, int y2)
		{
			double sx1 = Math.Atan2(y1, x1);
			double sx2 = Math.Atan2(y2, x2);
			if (Math.Abs(sx1 - sx2) < kGrad)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		#endregion

		#region hoop switch avoid weird motif distorsion

		public void SetCodeForHoopSectionChange(int stitchIndex)
		{
			// stitchIndex must be between 1 and Length-1. The mark goes on the stitch before it,
			// and that stitch's earlier code is saved unless it is already marked.
			if ((this.mColorLayer.Length > stitchIndex) && (stitchIndex > 0))
			{
				stitchIndex--;// take oner stitch of until the hoop is changed
				this.codeForHoopSectionChangeApplied = true;
				// The code it replaces comes back when the mark is removed.
				if (mColorLayer[stitchIndex].code != (int)OptimaCommands.EExpCodes.hoopMoveM5)
					mCodeBeforeHoopSectionChange = mColorLayer[stitchIndex].code;
				mColorLayer[stitchIndex].code = (int)OptimaCommands.EExpCodes.hoopMoveM5;
			}
		}
		public void RemoveCodeForHoopSectionChange()
		{
			// Only clears codes after a mark was set; every hoopMoveM5 gets back the code the
			// mark replaced.
			if (!this.codeForHoopSectionChangeApplied)
			{
				return;
			}
			// Only one code is saved, so every marked stitch gets back the code saved by the most
			// recent mark.
			for (int i = 0; i < mColorLayer.Length; i++)
			{
				if (mColorLayer[i].code == (int)OptimaCommands.EExpCodes.hoopMoveM5)
				{
					mColorLayer[i].code = mCodeBeforeHoopSectionChange;
				}
			}
			this.codeForHoopSectionChangeApplied = false;
		}
		#endregion
		#endregion
	}
	#endregion
}
