/*
 * Plain data holders for text-recognition output. Each TextRect pairs a piece of recognized text
 * with its position and size, and OCRResult groups those rectangles with a data URL; the list and
 * the URL both start as null.
 */
using System.Collections.Generic;

namespace Renvaren.UI
{
	public class TextRect
	{
		/// <summary>
		/// Each TextRect property is marked with JsonProperty so it is included in JSON
		/// serialization.
		/// </summary>
		[JsonProperty]
		public double X { get; set; }
		[JsonProperty]
		public double Y { get; set; }
		[JsonProperty]
		public double Height { get; set; }
		[JsonProperty]
		public double Width { get; set; }
		[JsonProperty]
		public string Text { get; set; } = default(string);
	}

	public class OCRResult
	{
		public List<TextRect> Rects { get; set; } = default(List<TextRect>);
		public string DataUrl { get; set; } = default(string);
	}
}
