// Stands in for SVGParser.Parser of the SVGParser library: reads path, polyline, polygon and line
// elements of an SVG document as polylines (curves are flattened), with their stroke width and color.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SVGParser
{
	public static class Parser
	{
		static readonly Regex s_tokens = new Regex(@"[A-Za-z]|[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?");

		public static void Load(Stream stream, IList<SVGPathInfo> paths)
		{
			var doc = XDocument.Load(stream);
			foreach (var e in doc.Descendants())
			{
				switch (e.Name.LocalName)
				{
					case "path":
						AddPath(paths, e, (string)e.Attribute("d"));
						break;
					case "polyline":
					case "polygon":
						var p = Numbers((string)e.Attribute("points"));
						string d = "M" + string.Join(" ", p.Select(v => v.ToString(CultureInfo.InvariantCulture))) + (e.Name.LocalName == "polygon" ? "Z" : "");
						AddPath(paths, e, d);
						break;
					case "line":
						AddPath(paths, e, string.Format(CultureInfo.InvariantCulture, "M{0} {1} L{2} {3}",
							Attr(e, "x1"), Attr(e, "y1"), Attr(e, "x2"), Attr(e, "y2")));
						break;
				}
			}
		}

		static float Attr(XElement e, string name)
		{
			var a = (string)e.Attribute(name);
			return string.IsNullOrEmpty(a) ? 0 : float.Parse(a, CultureInfo.InvariantCulture);
		}

		static List<float> Numbers(string text)
		{
			return s_tokens.Matches(text ?? "").Cast<Match>().Where(m => !char.IsLetter(m.Value[0]))
				.Select(m => float.Parse(m.Value, CultureInfo.InvariantCulture)).ToList();
		}

		/// <summary>
		/// Stroke attribute or style entry, looked up on the element and then its ancestors.
		/// </summary>
		static string Style(XElement e, string name)
		{
			for (; e != null; e = e.Parent)
			{
				var a = (string)e.Attribute(name);
				if (a != null)
					return a;
				var style = (string)e.Attribute("style");
				if (style != null)
					foreach (var part in style.Split(';'))
					{
						var kv = part.Split(':');
						if (kv.Length == 2 && kv[0].Trim() == name)
							return kv[1].Trim();
					}
			}
			return null;
		}

		static void AddPath(IList<SVGPathInfo> paths, XElement e, string d)
		{
			float width = 1;
			var w = Style(e, "stroke-width");
			if (w != null)
				float.TryParse(w.Replace("px", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out width);
			int color = unchecked((int)0xFF000000);
			var c = Style(e, "stroke");
			if (c != null && c.StartsWith("#"))
			{
				string hex = c.Substring(1);
				if (hex.Length == 3)
					hex = string.Concat(hex.Select(ch => new string(ch, 2)));
				color = unchecked((int)(0xFF000000 | uint.Parse(hex, NumberStyles.HexNumber)));
			}

			var tokens = s_tokens.Matches(d ?? "").Cast<Match>().Select(m => m.Value).ToList();
			SVGPathInfo current = null;
			float x = 0, y = 0, startX = 0, startY = 0;
			char cmd = 'M';
			int i = 0;
			Func<float> next = () => float.Parse(tokens[i++], CultureInfo.InvariantCulture);
			Action<float, float> lineTo = (nx, ny) =>
			{
				if (current == null)
				{
					current = new SVGPathInfo { Width = width, Color = color };
					current.PathData.Add(new PointF(x, y));
					paths.Add(current);
				}
				x = nx; y = ny;
				current.PathData.Add(new PointF(x, y));
			};
			while (i < tokens.Count)
			{
				if (char.IsLetter(tokens[i][0]))
					cmd = tokens[i++][0];
				bool rel = char.IsLower(cmd);
				float ox = rel ? x : 0, oy = rel ? y : 0;
				switch (char.ToUpperInvariant(cmd))
				{
					case 'M':
						x = next() + ox; y = next() + oy;
						startX = x; startY = y;
						current = null;
						cmd = rel ? 'l' : 'L';
						break;
					case 'L': lineTo(next() + ox, next() + oy); break;
					case 'H': lineTo(next() + ox, y); break;
					case 'V': lineTo(x, next() + oy); break;
					case 'Z':
						lineTo(startX, startY);
						current = null;
						break;
					case 'C':
					case 'S':
					case 'Q':
					case 'T':
					{
						// control points are read and the curve is flattened into 8 segments
						int n = char.ToUpperInvariant(cmd) == 'C' ? 3 : char.ToUpperInvariant(cmd) == 'T' ? 1 : 2;
						var pts = new List<PointF> { new PointF(x, y) };
						for (int k = 0; k < n; k++)
							pts.Add(new PointF(next() + ox, next() + oy));
						for (int s = 1; s <= 8; s++)
						{
							var q = Bezier(pts, s / 8f);
							lineTo(q.X, q.Y);
						}
						break;
					}
					case 'A':
						next(); next(); next(); next(); next();
						lineTo(next() + ox, next() + oy);
						break;
					default:
						i++;
						break;
				}
			}
		}

		static PointF Bezier(List<PointF> p, float t)
		{
			var pts = p.ToArray();
			for (int n = pts.Length - 1; n > 0; n--)
				for (int k = 0; k < n; k++)
					pts[k] = new PointF(pts[k].X + (pts[k + 1].X - pts[k].X) * t, pts[k].Y + (pts[k + 1].Y - pts[k].Y) * t);
			return pts[0];
		}
	}
}
