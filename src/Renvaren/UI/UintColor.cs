/*
 * Color helpers for packed ARGB integers, with red in bits 16–23, green in 8–15 and blue in 0–7.
 * The alpha byte is ignored by every calculation here. ContrastRatio builds on the private
 * Luminance and sRGBtoLin helpers.
 */
using System;

namespace Renvaren.UI
{
	public static class UintColor
	{
		public static bool IsColorDark(this int argb)
		{
			return IsColorDark((uint)argb);
		}

		public static bool IsColorDark(this uint argb)
		{
			// Weights the raw 0–255 channels without linearizing them. The weights sum to 1, so a
			// gray with every channel at 127 is dark and one at 128 is not.
			return 0.2126 * ((argb >> 16) & 0xFF) + 0.7152 * ((argb >> 8) & 0xFF) + 0.0722 * ((argb >> 0) & 0xFF) < 128;
		}

		public static float GetBrightness(this uint argb)
		{
			byte r = (byte)(argb >> 16);
			byte g = (byte)(argb >> 8);
			byte b = (byte)argb;
			byte min = Math.Min(r, Math.Min(g, b));
			byte max = Math.Max(r, Math.Max(g, b));
			// Gives HSL lightness from 0 to 1; for pure red, max 255 and min 0 give 255 / 510 =
			// 0.5.
			return (max + min) / 510.0f;
		}

		/// <summary>https://www.w3.org/TR/2008/REC-WCAG20-20081211/#contrast-ratiodef</summary>
		public static double ContrastRatio(this uint argb, uint color)
		{
			var l1 = argb.Luminance();
			var l2 = color.Luminance();
			// The brighter color always goes on top, so the result is at least 1 and does not
			// depend on argument order; black against white gives 1.05 / 0.05 = 21.
			return (l1 > l2) ? (l1 + 0.05) / (l2 + 0.05) : (l2 + 0.05) / (l1 + 0.05);
		}

		/// <summary>https://www.w3.org/TR/2008/REC-WCAG20-20081211/#relativeluminancedef</summary>
		private static double Luminance(this uint argb)
		{
			return 0.2126 * sRGBtoLin((byte)(argb >> 16)) + 0.7152 * sRGBtoLin((byte)(argb >> 8)) + 0.0722 * sRGBtoLin((byte)(argb >> 0));
		}

		/// <summary>https://www.w3.org/TR/2008/REC-WCAG20-20081211/#relativeluminancedef</summary>
		private static double sRGBtoLin(byte colorValue)
		{
			var cs = colorValue / 255.0;
			return cs <= 0.04045 ? cs / 12.92 : Math.Pow((cs + 0.055) / 1.055, 2.4);
		}
	}
}
