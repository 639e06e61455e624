using System;
using OptimaCommands;

namespace EcOnPc
{
	/// <summary>
	/// A section of the mega hoop; the sections lie PositionManager.GetHoopSectionOffset apart in y.
	/// </summary>
	public class MegaHoop : Hoop
	{
		public enum Section : int
		{
			sNoSection = 0,
			sUpper = 1,
			sMiddle = 2,
			sLower = 3
		}

		public MegaHoop(THoopCode code) : base(code)
		{
		}

		public static Section GetMegaHoopSection(THoopCode code)
		{
			switch (code)
			{
				case THoopCode.hcMegaHoopUpper:
					return Section.sUpper;
				case THoopCode.hcMegaHoopMiddle:
					return Section.sMiddle;
				case THoopCode.hcMegaHoopLower:
					return Section.sLower;
				default:
					return Section.sNoSection;
			}
		}

		public static THoopCode GetMegaHoopCode(Section section)
		{
			switch (section)
			{
				case Section.sUpper:
					return THoopCode.hcMegaHoopUpper;
				case Section.sMiddle:
					return THoopCode.hcMegaHoopMiddle;
				case Section.sLower:
					return THoopCode.hcMegaHoopLower;
				default:
					return THoopCode.hcUndef;
			}
		}

		/// <summary>
		/// The point is a position seen from this (the attached) section; it is moved by the
		/// section offset and checked against the embroidery area of the given section.
		/// </summary>
		public bool IsPointInsideSection(Section section, Coordinate point)
		{
			Coordinate offset = new Coordinate(0, PositionManager.GetHoopSectionOffset(HoopCode, GetMegaHoopCode(section)));
			return IsPointInsideEmbroideryArea(point + offset);
		}

		/// <summary>
		/// The section whose area holds the point, the attached one first; the attached section
		/// when none does.
		/// </summary>
		public THoopCode EvaluateMegaHoopCode(Coordinate point)
		{
			if (IsPointInsideSection(GetMegaHoopSection(HoopCode), point))
			{
				return HoopCode;
			}
			for (Section section = Section.sUpper; section <= Section.sLower; section++)
			{
				if (IsPointInsideSection(section, point))
				{
					return GetMegaHoopCode(section);
				}
			}
			return HoopCode;
		}
	}
}
