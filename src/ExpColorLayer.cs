using System;

namespace EcOnPc
{
	public partial class ExpColorLayer
	{
		/// <summary>
		/// Bounding rectangle of the layer's needle positions, seen from the layer's first
		/// position, and the time of each stitch in 1/10 s from the speed curve.
		/// </summary>
		public void CalcLayerData()
		{
			int x = 0;
			int y = 0;
			int left = 0, right = 0, bottom = 0, top = 0;
			for (int i = 0; i < mColorLayer.Length; i++)
			{
				int dx = (sbyte)mColorLayer[i].deltaX;
				int dy = (sbyte)mColorLayer[i].deltaY;
				x += dx;
				y += dy;
				left = Math.Min(left, x);
				right = Math.Max(right, x);
				bottom = Math.Min(bottom, y);
				top = Math.Max(top, y);
				// GetIntervall gives milliseconds per stitch
				mEmbroideryTimeArray[i] = MainScreen.SpeedCurve.GetIntervall(dx, dy) / 100f;
			}
			startpoint = new Coordinate(left, bottom);
			endpoint = new Coordinate(right, top);
			mEmbroideryTime = 0;
		}
	}
}
