using System;
using System.Collections;
using System.Drawing;
using System.IO;

namespace EcOnPc
{
	/// <summary>
	/// A design: its properties file (read by DesignPropertiesXmlWrapper) and the .exp stitch file
	/// that it names, in the same folder. The .exp file is a row of signed byte pairs dx, dy in
	/// 1/10 mm; 0x80 starts a record whose next byte is a code, followed by its dx, dy. A colour
	/// change ends a colour layer.
	/// </summary>
	public class ExpDesign
	{
		const uint kStitchesPerMinute = 500;
		const byte kEscape = 0x80;

		DesignInformation mDesignInfo;
		ExpColorCollection mExpColorList = new ExpColorCollection();
		ExpColorLayerCollection mExpColorLayerList = new ExpColorLayerCollection();
		DesignOutline mDesignOutline = new DesignOutline();
		// centre of the design, seen from its first stitch
		Coordinate mCenter;
		uint mNbOfStitches;

		// progress: stitches done since the design's first, and where that is
		uint mDoneStitches;
		int mProgressColorIdx;
		int mProgressStitchIdx;

		// walker of GetNextStitchOffset
		int mWalkColorIdx;
		int mWalkStitchIdx;

		#region properties

		public DesignInformation DesignInfo
		{
			get { return mDesignInfo; }
		}

		public ExpColorCollection ExpColorList
		{
			get { return mExpColorList; }
		}

		public ExpColorLayerCollection ExpColorLayerList
		{
			get { return mExpColorLayerList; }
		}

		public DesignOutline DesignOutline
		{
			get { return mDesignOutline; }
		}

		public uint NbOfStitches
		{
			get { return mNbOfStitches; }
		}

		public uint RemainingNbOfStitches
		{
			get { return mNbOfStitches - mDoneStitches; }
		}

		public uint ProgressColorIdx
		{
			get { return (uint)mProgressColorIdx; }
		}

		public uint NbOfStitchesOfCurrentColor
		{
			get { return mExpColorLayerList[mProgressColorIdx].NbOfStitches; }
		}

		public uint RemainingNbOfStitchesOfCurrentColor
		{
			get { return NbOfStitchesOfCurrentColor - (uint)mProgressStitchIdx; }
		}

		/// <summary>
		/// remaining time of the design in seconds
		/// </summary>
		public uint RemainingEmbroideryTime
		{
			get { return (GetRemainingEmbroideryTime() + 5) / 10; }
		}

		/// <summary>
		/// remaining time of the current colour in seconds
		/// </summary>
		public uint RemainingEmbroideryTimeOfCurrentColor
		{
			get { return (mExpColorLayerList[mProgressColorIdx].GetRemainingEmbroideryTime((uint)mProgressStitchIdx) + 5) / 10; }
		}

		public uint RemainingPercent
		{
			get { return Percent(RemainingNbOfStitches, mNbOfStitches); }
		}

		public uint RemainingPercentOfCurrentColor
		{
			get { return Percent(RemainingNbOfStitchesOfCurrentColor, NbOfStitchesOfCurrentColor); }
		}

		#endregion

		/// <summary>
		/// Reads the design file and the .exp file it names; a missing or unreadable file throws.
		/// </summary>
		public ExpDesign(string fileName)
		{
			DesignPropertiesXmlWrapper wrapper = new DesignPropertiesXmlWrapper(fileName);
			wrapper.Close();
			mDesignInfo = wrapper.GetDesignInformation;
			mExpColorList.Clone(wrapper.GetExpColorList);
			string expFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(fileName)), mDesignInfo.FileName);
			LoadExp(File.ReadAllBytes(expFile));
		}

		/// <summary>
		/// embroidery time in minutes of a number of stitches
		/// </summary>
		public static uint CalcEmbroideryTime(uint stitches)
		{
			return (stitches + kStitchesPerMinute / 2) / kStitchesPerMinute;
		}

		public uint GetRemainingEmbroideryTimeMin()
		{
			return (GetRemainingEmbroideryTime() + 300) / 600;
		}

		public uint GetEmbroideryTimeOfColorMin(uint colorIndex)
		{
			return (mExpColorLayerList[(int)colorIndex].GetRemainingEmbroideryTime(0) + 300) / 600;
		}

		/// <summary>
		/// Sets the progress from the machine's stitch counter: stitches done since the design's
		/// first stitch.
		/// </summary>
		public void SetProgress(int doneStitches)
		{
			mDoneStitches = (uint)Math.Max(0, Math.Min(doneStitches, (int)mNbOfStitches));
			int rest = (int)mDoneStitches;
			int colorIdx = 0;
			while (colorIdx < mExpColorLayerList.Count - 1 && rest >= mExpColorLayerList[colorIdx].NbOfStitches)
			{
				rest -= (int)mExpColorLayerList[colorIdx].NbOfStitches;
				colorIdx++;
			}
			mProgressColorIdx = colorIdx;
			mProgressStitchIdx = rest;
		}

		public int GetPcStitchIndexOfCurrentColor()
		{
			return GetPcStitchIndex(mProgressStitchIdx, mProgressColorIdx);
		}

		/// <summary>
		/// PC stitch that the machine stitch of a layer was merged into; past the layer's end, one
		/// more than its last.
		/// </summary>
		public int GetPcStitchIndex(int stitchIndex, int colorIndex)
		{
			ExpColorLayer layer = mExpColorLayerList[colorIndex];
			if (stitchIndex >= layer.PcColorLayer.Length)
			{
				return layer.PcColorLayer[layer.PcColorLayer.Length - 1].index + 1;
			}
			return layer.PcColorLayer[stitchIndex].index;
		}

		/// <summary>
		/// A position at the end of a colour layer moves to the start of the next one.
		/// </summary>
		public void AdjustToNextColorLayer(ref uint stitchIndex, ref uint colorIndex)
		{
			if (colorIndex + 1 < mExpColorLayerList.Count && stitchIndex >= mExpColorLayerList[(int)colorIndex].NbOfStitches)
			{
				colorIndex++;
				stitchIndex = 0;
			}
		}

		/// <summary>
		/// Adds the position of the needle at the current stitch, seen from the design's centre, to
		/// position, and starts GetNextStitchOffset there; with currentStitchDone the current stitch
		/// counts as done.
		/// </summary>
		public void CalculatePositionOfCurrentStitch(Coordinate position, bool currentStitchDone)
		{
			position.Subtract(mCenter);
			mWalkColorIdx = 0;
			mWalkStitchIdx = 0;
			int stop = (int)mDoneStitches + (currentStitchDone ? 1 : 0);
			int layerIndex = 0;
			int stitchIndex = 0;
			Coordinate offset = new Coordinate();
			for (int i = 0; i < stop && GetNextStitchOffset(ref layerIndex, ref stitchIndex, offset); i++)
			{
				position.Add(offset);
			}
		}

		/// <summary>
		/// Gives the move of the next stitch from the current one onward, with its layer and its
		/// index in that layer; false at the design's end.
		/// </summary>
		public bool GetNextStitchOffset(ref int layerIndex, ref int stitchIndex, Coordinate offset)
		{
			while (mWalkColorIdx < mExpColorLayerList.Count && mWalkStitchIdx >= mExpColorLayerList[mWalkColorIdx].NbOfStitches)
			{
				mWalkColorIdx++;
				mWalkStitchIdx = 0;
			}
			if (mWalkColorIdx >= mExpColorLayerList.Count)
			{
				return false;
			}
			OptimaCommands.ExpFragment fragment = mExpColorLayerList[mWalkColorIdx].ColorLayer[mWalkStitchIdx];
			offset.SetCoordinate((sbyte)fragment.deltaX, (sbyte)fragment.deltaY);
			layerIndex = mWalkColorIdx;
			stitchIndex = mWalkStitchIdx;
			mWalkStitchIdx++;
			return true;
		}

		#region private methods

		private void LoadExp(byte[] data)
		{
			ArrayList layers = new ArrayList();
			ArrayList layer = new ArrayList();
			int i = 0;
			while (i + 1 < data.Length)
			{
				byte code = (byte)OptimaCommands.EExpCodes.stitch;
				if (data[i] == kEscape)
				{
					code = data[i + 1];
					i += 2;
					if (i + 1 >= data.Length)
					{
						break;
					}
				}
				OptimaCommands.ExpFragment fragment = new OptimaCommands.ExpFragment();
				fragment.deltaX = data[i];
				fragment.deltaY = data[i + 1];
				i += 2;
				if (code == (byte)OptimaCommands.EExpCodes.colorChange)
				{
					layers.Add(layer);
					layer = new ArrayList();
					if (fragment.deltaX == 0 && fragment.deltaY == 0)
					{
						continue;
					}
					code = (byte)OptimaCommands.EExpCodes.moveTo;
				}
				fragment.code = code;
				layer.Add(fragment);
			}
			if (layer.Count > 0)
			{
				layers.Add(layer);
			}

			Coordinate pos = new Coordinate(0, 0);
			Coordinate min = new Coordinate(0, 0);
			Coordinate max = new Coordinate(0, 0);
			Coordinate[] layerStart = new Coordinate[layers.Count];
			for (int c = 0; c < layers.Count; c++)
			{
				ArrayList fragments = (ArrayList)layers[c];
				ExpColorLayer colorLayer = new ExpColorLayer(fragments.Count);
				fragments.CopyTo(colorLayer.ColorLayer);
				colorLayer.RealLayerStartIndex = (int)mNbOfStitches;
				colorLayer.CalcLayerData();
				colorLayer.CreateOptimizedPcLayer(true);
				mExpColorLayerList.Add(colorLayer);
				mNbOfStitches += colorLayer.NbOfStitches;
				if (c < mExpColorList.Count)
				{
					ExpColor color = mExpColorList[c];
					color.NbOfStitches = colorLayer.NbOfStitches;
					mExpColorList[c] = color;
				}
				layerStart[c] = new Coordinate(pos);
				foreach (OptimaCommands.ExpFragment fragment in fragments)
				{
					pos.Add((sbyte)fragment.deltaX, (sbyte)fragment.deltaY);
					min.SetCoordinate(Math.Min(min.X, pos.X), Math.Min(min.Y, pos.Y));
					max.SetCoordinate(Math.Max(max.X, pos.X), Math.Max(max.Y, pos.Y));
				}
			}
			mCenter = new Coordinate((min.X + max.X) / 2, (min.Y + max.Y) / 2);
			mDesignInfo.Width = (max.X - min.X) / 10f;
			mDesignInfo.Height = (max.Y - min.Y) / 10f;
			mDesignInfo.StartLeft = -min.X / 10f;
			mDesignInfo.StartRight = max.X / 10f;
			mDesignInfo.StartTop = max.Y / 10f;
			mDesignInfo.StartBottom = -min.Y / 10f;

			// the layers' rectangles and the outline are seen from the design's centre
			pos = new Coordinate(0, 0) - mCenter;
			mDesignOutline.EvaluateOutline(new PointF(pos.X, pos.Y));
			for (int c = 0; c < mExpColorLayerList.Count; c++)
			{
				ExpColorLayer colorLayer = mExpColorLayerList[c];
				colorLayer.Startpoint = colorLayer.Startpoint + layerStart[c] - mCenter;
				colorLayer.Endpoint = colorLayer.Endpoint + layerStart[c] - mCenter;
				foreach (OptimaCommands.ExpFragment fragment in colorLayer.ColorLayer)
				{
					pos.Add((sbyte)fragment.deltaX, (sbyte)fragment.deltaY);
					mDesignOutline.EvaluateOutline(new PointF(pos.X, pos.Y));
				}
			}
		}

		/// <summary>
		/// remaining time of the design in 1/10 s
		/// </summary>
		private uint GetRemainingEmbroideryTime()
		{
			uint time = mExpColorLayerList[mProgressColorIdx].GetRemainingEmbroideryTime((uint)mProgressStitchIdx);
			for (int c = mProgressColorIdx + 1; c < mExpColorLayerList.Count; c++)
			{
				time += mExpColorLayerList[c].GetRemainingEmbroideryTime(0);
			}
			return time;
		}

		private static uint Percent(uint part, uint whole)
		{
			if (whole == 0)
			{
				return 0;
			}
			return part * 100 / whole;
		}

		#endregion
	}
}
