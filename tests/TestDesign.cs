using System.Collections.Generic;
using System.IO;

namespace EcOnPc.Tests
{
	/// <summary>
	/// Writes a design made by hand: the properties file and its .exp file in a folder of its own.
	/// </summary>
	public static class TestDesign
	{
		/// <summary>
		/// two colours: short stitches, long ones and a jump, then a column of long stitches; 84.5 mm
		/// tall and 10 mm wide
		/// </summary>
		public static readonly int[][] Small =
		{
			new int[] { 0, 10, 0, 3 }, new int[] { 0, 0, 50, 1 }, new int[] { 0, -100, 0, 1 }, new int[] { 4, 50, -50, 1 },
			new int[] { 0, 5, 5, 1 }, new int[] { 1, 0, 0, 1 },
			new int[] { 0, 0, -100, 8 }, new int[] { 0, 20, 0, 1 }, new int[] { 1, 0, 0, 1 }
		};

		/// <summary>
		/// Each record is code, dx, dy and how many times it repeats.
		/// </summary>
		public static string Write(string name, int[][] records)
		{
			string folder = Path.Combine(Path.GetTempPath(), "econpc-" + name);
			Directory.CreateDirectory(folder);
			List<byte> exp = new List<byte>();
			int stitches = 0, jumps = 0, colourChanges = 0;
			foreach (int[] record in records)
			{
				for (int i = 0; i < record[3]; i++)
				{
					if (record[0] != 0)
					{
						exp.Add(0x80);
						exp.Add((byte)record[0]);
					}
					exp.Add((byte)(sbyte)record[1]);
					exp.Add((byte)(sbyte)record[2]);
					stitches += record[0] == 0 ? 1 : 0;
					jumps += record[0] == 4 ? 1 : 0;
					colourChanges += record[0] == 1 ? 1 : 0;
				}
			}
			File.WriteAllBytes(Path.Combine(folder, name + ".exp"), exp.ToArray());
			string thread = "<thread><thrd_color value=\"{0}\"/><thrd_density value=\"40\"/><thrd_code value=\"{1}\"/>"
				+ "<thrd_brand value=\"B\"/><thrd_description value=\"d{1}\"/></thread>";
			string threads = "";
			for (int i = 0; i < colourChanges; i++)
				threads += string.Format(thread, 255 << (8 * (i % 3)), 100 + i);
			string file = Path.Combine(folder, name + ".xml");
			File.WriteAllText(file, "<design><adx_exp_name value=\"" + name + ".exp\"/><no_stitches value=\"" + stitches
				+ "\"/><no_jumps value=\"" + jumps + "\"/><no_colour_changes value=\"" + (colourChanges - 1)
				+ "\"/><title value=\"" + name + "\"/><thread_list>" + threads + "</thread_list></design>");
			MainScreen.SpeedCurve.LoadSpeedCurveInformation();
			return file;
		}
	}
}
