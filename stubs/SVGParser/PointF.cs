// Stands in for SVGParser.PointF of the SVGParser library: a point of an SVG polyline.
namespace SVGParser
{
	public struct PointF
	{
		public float X;
		public float Y;

		public PointF(float x, float y)
		{
			X = x;
			Y = y;
		}
	}
}
