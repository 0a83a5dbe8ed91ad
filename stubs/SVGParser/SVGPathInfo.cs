// Stands in for SVGParser.SVGPathInfo of the SVGParser library: one stroked polyline of an SVG image.
using System.Collections.Generic;

namespace SVGParser
{
	public class SVGPathInfo
	{
		/// <summary>
		/// Stroke width in SVG units.
		/// </summary>
		public float Width = 1;

		/// <summary>
		/// Stroke color as ARGB.
		/// </summary>
		public int Color = unchecked((int)0xFF000000);

		public List<PointF> PathData = new List<PointF>();
	}
}
