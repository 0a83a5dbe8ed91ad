using System;
using System.Globalization;

namespace Renvaren.Report
{
	/// <summary>
	/// Widths of the four sides of a box. Parsed from "all", "horizontal,vertical" or
	/// "left,top,right,bottom" (comma or space separated, invariant numbers).
	/// </summary>
	public struct Thickness
	{
		public float Left;
		public float Top;
		public float Right;
		public float Bottom;

		public Thickness(string text)
		{
			Left = Top = Right = Bottom = 0;
			if (string.IsNullOrEmpty(text))
				return;
			var parts = text.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
			var v = Array.ConvertAll(parts, p => float.Parse(p, CultureInfo.InvariantCulture));
			if (v.Length == 1)
				Left = Top = Right = Bottom = v[0];
			else if (v.Length == 2)
			{
				Left = Right = v[0];
				Top = Bottom = v[1];
			}
			else if (v.Length >= 4)
			{
				Left = v[0]; Top = v[1]; Right = v[2]; Bottom = v[3];
			}
		}

		public void Scale(double factor)
		{
			Left = (float)(Left * factor);
			Top = (float)(Top * factor);
			Right = (float)(Right * factor);
			Bottom = (float)(Bottom * factor);
		}

		/// <summary>
		/// Copy that keeps only the sides whose flag is set; the others are 0.
		/// </summary>
		public Thickness Clone(bool left, bool top, bool right, bool bottom)
		{
			var t = new Thickness();
			t.Left = left ? Left : 0;
			t.Top = top ? Top : 0;
			t.Right = right ? Right : 0;
			t.Bottom = bottom ? Bottom : 0;
			return t;
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", Left, Top, Right, Bottom);
		}
	}
}
