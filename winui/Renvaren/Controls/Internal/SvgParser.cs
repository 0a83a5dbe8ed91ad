/*
 * Converts between SVG text and lists of SVGPathInfo polylines, each holding a point list, a
 * stroke width and an RGB color. Load walks the XML elements. It takes the drawing size from the
 * svg element's viewBox and hands each path element to a state machine that turns M, L, H, V and Z
 * commands into points; curve and arc commands become straight segments through their coordinate
 * pairs. Save does the reverse: a header with the size, one unfilled path per non-empty point
 * list, then the footer, written as UTF-8 bytes. SafeRaise invokes an event delegate only when it
 * is non-null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.UI;
using System.Xml;
using System.Text;

namespace Renvaren.Controls.Internal {
	/// <summary>
	/// One polyline: Color is packed as 0xRRGGBB (bits above 24 are dropped on save), Width is the
	/// stroke width (1 by default), and PathData lists the vertices in drawing order.
	/// </summary>
	public class SVGPathInfo {
		public int Color { get; set; }
		public float Width { get; set; }
		public IList<PointF> PathData { get; set; }

		public SVGPathInfo() {
			PathData = new List<PointF>();
			Width = 1f;
		}

		/// <summary>
		/// Drops interior points that lie on a straight run, keeping only the run's endpoints. For
		/// example, (0,0),(1,1),(2,2) has equal slopes 1 and 1, so (1,1) is overwritten by (2,2),
		/// giving (0,0),(2,2).
		/// </summary>
		public static SVGPathInfo Smooth(SVGPathInfo oldPath) {
			// With two points or fewer there is nothing between endpoints to remove, so the same
			// instance is returned.
			if(oldPath.PathData.Count <= 2) {
				return oldPath;
			}
			SVGPathInfo newPath = new SVGPathInfo {
				Color = oldPath.Color,
				Width = oldPath.Width
			};
			IList<PointF> newData = newPath.PathData;
			IList<PointF> oldData = oldPath.PathData;
			newData.Add(oldData[0]);
			newData.Add(oldData[1]);
			// Each step compares the new point with the last two points already kept, so a chain
			// of collinear points collapses one by one into a single segment.
			for(int i = 2; i < oldData.Count; i++) {
				int Ncount = newData.Count;
				PointF pt_2 = newData[Ncount - 2];
				PointF pt_1 = newData[Ncount - 1];
				PointF pt_0 = oldData[i];
				bool ignoreCurrentPoint = false;
				// Vertical segments are tested by equal X because a slope would divide by zero. A
				// vertical point that doubles back between the two kept points stays, so the
				// reversal is not lost.
				if(pt_2.X == pt_1.X) {
					// the old line is vertical
					if(pt_0.X == pt_1.X && (pt_0.Y <= System.Math.Min(pt_2.Y, pt_1.Y) || pt_0.Y >= System.Math.Max(pt_2.Y, pt_1.Y))) {
						//the new point lies outside the other points
						ignoreCurrentPoint = true;
					}
				} else if(pt_0.X != pt_1.X) {
					float coefNew = (pt_1.Y - pt_2.Y) / (pt_1.X - pt_2.X);
					float coefCurrent = (pt_0.Y - pt_1.Y) / (pt_0.X - pt_1.X);
					// Exact float equality: slopes that differ only by rounding count as
					// different, and the point is kept.
					if(coefNew == coefCurrent) {
						ignoreCurrentPoint = true;
					}
				}
				if(ignoreCurrentPoint) {
					// Extending the run: the last kept point is replaced rather than a new one
					// appended.
					newData[Ncount - 1] = pt_0;
					continue;
				}
				newData.Add(pt_0);
			}
			// should not add points, but try to remove some redundant ones
			if(newData.Count >= oldPath.PathData.Count) {
				return oldPath;
			}
			return newPath;
		}
	}

	/// <summary>
	/// Reads and writes vector graphics in SVG xml format.
	/// </summary>
	internal class Parser {
		private static string cPathElementName = "path";
		private static string cSvgElementName = "svg";
		private static string cStrokeWidthAttribute = "stroke-width";
		private static string cViewBoxAttribute = "viewBox";
		private static string cPathDataAttribute = "d";
		private static string cStrokeColorAttribute = "stroke";
		private static string cPathDataBegin = "M";

		/// <summary>
		/// Lookup for named stroke colors; the comparer makes "Red" and "RED" match "red".
		/// </summary>
		private static Dictionary<string, int> sColorNameValues = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) {
			{"aqua" , 0x00ffff },
			{"black" , 0x000000 },
			{"blue" , 0x0000ff },
			{"fuchsia" , 0xff00ff },
			{"gray" , 0x808080 },
			{"green" , 0x008000 },
			{"lime" , 0x00ff00 },
			{"maroon" , 0x800000 },
			{"navy" , 0x000080 },
			{"olive" , 0x6b8e23 },
			{"purple" , 0x800080 },
			{"red" , 0xff0000 },
			{"silver" , 0xc0c0c0 },
			{"teal" , 0x008080 },
			{"white" , 0xffffff },
			{"yellow" , 0xffff00 }
		};

		/// <summary>
		/// Placeholders {0} and {1} take the width and height; the viewBox origin is always written
		/// as 0, 0.
		/// </summary>
		private static string cSVGHeaderFmt =
			"<?xml version=\"1.0\" standalone=\"no\"?>\r\n" +
			"<svg xmlns=\"http://www.w3.org/2000/svg\" baseProfile=\"tiny\" viewBox=\"0, 0, {0}, {1}\">\r\n";
		private static string cSVGPathFmt =
			"\t\t<path d=\"{0}\" fill=\"none\" stroke-width=\"{1}\" stroke=\"{2}\" />\r\n";
		private static string cSVGFooter =
			"</svg>";

		/// <summary>
		/// States of ParsePathData. ExecuteCommand is entered after every coordinate read, so each
		/// pair or single value appends exactly one point.
		/// </summary>
		private enum PathDataParserStates { Init, ReadCoordinatePair, ReadSingleCoordinate, ReadWhiteSpace, ReadNextCommandOrCoordinates, ExecuteCommand };

		/// <summary>
		/// Loads SVG format from input stream.
		/// </summary>
		/// <returns>Returns total size of the vectors, or null if nothing was read.</returns>
		public static PointF? Load(Stream input, IList<SVGPathInfo> paths) {
			// Reads the whole stream. Each path element appends one or more entries to paths; if
			// several svg elements carry a viewBox, the last one read decides the returned size.
			using(XmlReader reader = XmlReader.Create(input)) {
				PointF? pointF = null;
				while(reader.Read()) {
					if(reader.NodeType == XmlNodeType.Element) {
						if(reader.LocalName == cPathElementName) {
							LoadPathElement(reader, paths);
						} else if(reader.LocalName == cSvgElementName) {
							pointF = ReadViewPort(reader);
						}
					}
				}
				return pointF;
			}
		}

		public static void Save(Stream output, IList<SVGPathInfo> paths, PointF viewport) {
			if(paths == null)
				return;

			// Invariant culture keeps the decimal separator a dot whatever the current culture is.
			StringBuilder buffer = new StringBuilder(string.Format(CultureInfo.InvariantCulture, cSVGHeaderFmt, viewport.X, viewport.Y));
			foreach(SVGPathInfo pathInfo in paths) {
				// An empty point list gives null and the path is left out of the output.
				var pathData = ConstructPathData(pathInfo.PathData);
				if(pathData != null) {
					string strColor = GetColorStringValue(pathInfo.Color);
					buffer.AppendFormat(CultureInfo.InvariantCulture, cSVGPathFmt, pathData, pathInfo.Width, strColor);
				}
			}

			buffer.Append(cSVGFooter);

			// The whole document is built in memory first. When output is null the text is built
			// but nothing is written.
			byte[] byteData = new UTF8Encoding().GetBytes(buffer.ToString());
			if(output != null)
				output.Write(byteData, 0, byteData.Length);
		}

		private static PointF? ReadViewPort(XmlReader reader) {
			PointF? pointFNullable = null;
			string attribute = reader.GetAttribute(cViewBoxAttribute);
			if(attribute != null) {
				// Splitting on both space and comma leaves empty items for separators such as ",
				// ". These are skipped, so "0, 0, 100, 50" yields 0, 0, 100, 50 and a size of
				// (100, 50); the first two values are ignored.
				string[] items = attribute.Split(new[] { ' ', ',' });
				float[] values = new float[4];
				int cnt = 0;
				for(int i = 0; i < items.Length; i++) {
					if(!string.IsNullOrEmpty(items[i])) {
						if(!TryParseFloat(items[i], out values[cnt])) {
							break;
						}
						cnt++;
						if(cnt == 4) {
							// Size is taken from the width and height values; a non-positive width or height,
							// or a value that fails to parse, leaves the result null.
							PointF newViewPort = new PointF(values[2], values[3]);
							if(!(newViewPort.X > 0f) || !(newViewPort.Y > 0f)) {
								break;
							}
							pointFNullable = newViewPort;
							break;
						}
					}
				}
			}
			return pointFNullable;
		}


		/// <summary>
		/// Parses a path element from reader
		/// </summary>
		private static void LoadPathElement(XmlReader reader, IList<SVGPathInfo> paths) {
			int color = 0;
			float width = 1f;
			// Without a d attribute the element adds nothing.
			string data = reader.GetAttribute(cPathDataAttribute);
			if(data == null)
				return;

			string valWidth = reader.GetAttribute(cStrokeWidthAttribute);
			// A stroke-width that is present but unparsable falls back to 1.
			if((valWidth != null && !TryParseFloat(valWidth, out width))) {
				width = 1f;
			}

			string strColor = reader.GetAttribute(cStrokeColorAttribute);
			if(strColor != null) {
				// A missing or unrecognized stroke color leaves 0, which is black.
				color = TryParseColor(strColor);
			}
			ParsePathData(paths, data, width, color);
		}

		/// <summary>
		/// Parses path data from input string.
		/// </summary>
		/// Supported commands:
		///		 M x y			Moves current position to the absolute point (like Pen.Lift()); mandatory first command, after this at least one line segment is required
		///		 m dx dy		Moves current position to the relative point (like Pen.Lift())
		///		 L x y			Adds line segment to the absolute point
		///		 l dx dy		Adds line segment to the relative point
		///		 V y			Adds vertical line segment to the absolute point
		///		 v dy			Adds vertical line segment to the relative point
		///		 H x			Adds horizontal line segment to the absolute point
		///		 h dx			Adds horizontal line segment to the relative point
		private static void ParsePathData(IList<SVGPathInfo> paths, string data, float width, int color) {
			// points stays null until an M or m starts a subpath. Data that starts with any other
			// character returns in the Init state before a point is added.
			List<PointF> points = null;
			PointF newPoint = new PointF { X = 0, Y = 0 };
			PointF currentPoint = new PointF { X = 0, Y = 0 };
			char command = '-';
			int pos = 0;
			int len = data.Length;
			int errorPos = -1;
			float singleCoord = 0.0f;

			PathDataParserStates state = PathDataParserStates.Init;

			pos = SkipWhitespace(data, pos);

			while(pos < len) {
				char ch = data[pos];
				switch(state) {
					case PathDataParserStates.Init:
						// Read command, start building the path
						switch(ch) {
							case 'M':
							case 'm':
								// Each M or m adds a new SVGPathInfo to paths at once. The list it
								// holds is the same object that later commands fill, so points
								// reach the stored path without further copying.
								points = new List<PointF>();
								SVGPathInfo newPath = new SVGPathInfo {
									Width = width,
									Color = color,
									PathData = points,
								};
								paths.Add(newPath);
								pos = SkipWhitespace(data, pos + 1);
								state = PathDataParserStates.ReadCoordinatePair;
								newPoint.X =
								newPoint.Y = 0;
								singleCoord = 0;
								// Recorded as 'M', so bare coordinate pairs that follow are read
								// as line segments (see the default branch below).
								command = 'M';
								break;
							default:
								// Unknown command
								return;
						}
						break;

					case PathDataParserStates.ReadCoordinatePair:
						// Read x/y coordinates
						pos = ReadNumber(data, pos, out newPoint.X);
						// A comma between x and y is optional; "10,20", "10 20" and "10 , 20" all
						// read as the pair (10, 20).
						if(pos < len) {
							pos = SkipWhitespace(data, pos);
						}
						if(pos < len) {
							if(data[pos] == ',') {
								pos = SkipWhitespace(data, pos + 1);
							}
							if(pos < len) {
								pos = ReadNumber(data, pos, out newPoint.Y);
							}
						}
						state = PathDataParserStates.ExecuteCommand;
						break;

					case PathDataParserStates.ReadSingleCoordinate:
						pos = ReadNumber(data, pos, out singleCoord);
						state = PathDataParserStates.ExecuteCommand;
						break;

					case PathDataParserStates.ExecuteCommand:
						// The returned point becomes the base for the next relative command.
						currentPoint = ExecuteCommand(command, newPoint, currentPoint, singleCoord, points);
						state = PathDataParserStates.ReadNextCommandOrCoordinates;
						newPoint.X = newPoint.Y = 0;
						singleCoord = 0;
						break;

					case PathDataParserStates.ReadNextCommandOrCoordinates:
						pos = SkipWhitespace(data, pos);
						if(pos < len) {
							ch = data[pos];
							switch(ch) {
								// Read next command
								case 'L':
								case 'l':
									command = ch;
									state = PathDataParserStates.ReadCoordinatePair;
									pos++;
									break;

								case 'V':
								case 'v':
								case 'H':
								case 'h':
									command = ch;
									state = PathDataParserStates.ReadSingleCoordinate;
									pos++;
									break;

								case 'z':
								case 'Z':
									// Close the path
									pos = len;
									break;

								case 'M':
								case 'm':
									// A new path info is to be started
									state = PathDataParserStates.Init;
									break;


								default:
									// Input is either another coordinate pair or a command
									switch(ch) {
										case 'Q':
										case 'q':
										case 'T':
										case 't':
										case 'C':
										case 'c':
										case 'S':
										case 's':
										case 'A':
										case 'a':
											// Curves and arcs become line commands of the same
											// case. Each of their coordinate pairs then adds a
											// vertex, so "C 1 2 3 4 5 6" gives line points (1,2),
											// (3,4) and (5,6).
											command = ch >= 'a' ? 'l' : 'L';
											state = PathDataParserStates.ReadCoordinatePair;
											pos++;
											break;

										default:
											// A character that cannot start a number is first
											// recorded in errorPos and a read is tried; if parsing
											// comes back to that same position, the rest of the
											// data is abandoned.
											if(errorPos == pos) {
												// Error
												return;
											} else {
												if(ch == ',') {
													pos++; // Skip optional comma
												} else {
													errorPos = pos;
												}
												switch(command) {
													case 'M':
													case 'm':
														command = 'L';
														state = PathDataParserStates.ReadCoordinatePair;
														break;

													case 'L':
													case 'l':
														state = PathDataParserStates.ReadCoordinatePair;
														break;

													default:
														state = PathDataParserStates.ReadSingleCoordinate;
														break;
												}
											}
											break;
									}
									break;
							}
							pos = SkipWhitespace(data, pos);
						}
						break;
				}
			}

			// No command at the end - execute it now
			if(state == PathDataParserStates.ExecuteCommand) {
				ExecuteCommand(command, newPoint, currentPoint, singleCoord, points);
			}
		}

		/// <summary>
		/// Uppercase commands are absolute and lowercase ones are offsets from currentPoint. For
		/// example, with current (10,5), "h 3" gives (13,5) and "V 7" gives (10,7). 'M' counts as
		/// absolute.
		/// </summary>
		private static PointF ExecuteCommand(char command, PointF newPoint, PointF currentPoint, float singleCoord, IList<PointF> points) {
			switch(command) {
				case 'V':
				case 'v':
					// Adds vertical line
					newPoint.X = currentPoint.X;
					newPoint.Y = command == 'V' ? singleCoord : currentPoint.Y + singleCoord;
					break;

				case 'H':
				case 'h':
					// Adds horizontal line
					newPoint.X = command == 'H' ? singleCoord : currentPoint.X + singleCoord;
					newPoint.Y = currentPoint.Y;
					break;

				default:
					if(command >= 'a') {
						newPoint.X = newPoint.X + currentPoint.X;
						newPoint.Y = newPoint.Y + currentPoint.Y;
					}
					break;
			}
			points.Add(newPoint);
			return newPoint;
		}

		/// <summary>
		/// Skips whitespace in string (according to DReadUtil.cIsWhitespaceDelim).
		/// </summary>
		/// <returns>New position in the string.</returns>
		private static int SkipWhitespace(string data, int pos) {
			int len = data.Length;
			for(; pos < len; pos++) {
				char ch = data[pos];
				if(ch != ' ' && ch != '\t' && ch != '\r' && ch != '\n') {
					break;
				}
			}
			return pos;
		}

		/// <summary>
		/// Reads a number from string according to the current position.
		/// </summary>
		/// <returns>Returns new position.</returns>
		private static int ReadNumber(string data, int pos, out float number) {
			// number stays 0 if the scanned text does not parse, and pos still moves past whatever
			// was scanned.
			number = 0;
			try {
				int numberIndex = pos;
				int len = data.Length;
				int expIndex = pos;
				byte state = 0;
				int expCount = 0;

				for(; pos < len; pos++) {
					char ch = data[pos];

					// A sign is allowed only as the first character or right after the exponent
					// letter, because expIndex moves there when an exponent starts.
					if(pos == expIndex && (ch == '-' || ch == '+')) {
						continue;
					}

					// Digits are counted so that an exponent letter is accepted only after at
					// least one digit; "e5" alone therefore stops the scan at once.
					if((ch >= '0' && ch <= '9')) {
						expCount++;
					} else if(ch == '.' && state == 0) {
						state = 1;
					} else if((ch == 'e' || ch == 'E') && state != 2 && expCount > 0) {
						state = 2;
						expIndex = pos + 1;
					} else {
						break;
					}
				}

				// For example, "-1.5e+3,2" takes "-1.5e+3" (1500) and returns the position of the
				// comma.
				string str = data.Substring(numberIndex, pos - numberIndex);
				number = float.Parse(str, CultureInfo.InvariantCulture);
			} catch {
				return pos;
			}
			return pos;
		}

		/// <summary>
		/// Writes "M x,y x,y ..." with no L. On loading, the pairs after the M become line segments
		/// again, so the points round-trip.
		/// </summary>
		private static string ConstructPathData(IList<PointF> points) {
			if(points.Count > 0) {
				StringBuilder buffer = new StringBuilder(cPathDataBegin);
				foreach(PointF pt in points) {
					PointF point2 = (PointF)pt;
					buffer.Append(' ');
					buffer.Append(point2.X.ToString(CultureInfo.InvariantCulture));
					buffer.Append(',');
					buffer.Append(point2.Y.ToString(CultureInfo.InvariantCulture));
				}
				return buffer.ToString();
			}
			return null;
		}

		private static int TryParseColor(string strColor) {
			int color = 0;
			// Three-digit hex is doubled per digit, so "#f80" becomes "#ff8800" = 0xff8800. Other
			// lengths and non-hex digits leave 0.
			if((strColor.Length > 0) && (strColor[0] == '#')) {
				if(strColor.Length == 4) {
					strColor = "#" + strColor[1] + strColor[1] + strColor[2] + strColor[2] + strColor[3] + strColor[3];
				}
				if(strColor.Length == 7) {
					try {
						color = Convert.ToInt32(strColor.Substring(1), 16);
					} catch {
						color = 0;
					}
				}
			} else if(!strColor.StartsWith("rgb(", StringComparison.OrdinalIgnoreCase) && !sColorNameValues.TryGetValue(strColor, out color)) {
				color = 0;
			}
			return color;
		}

		private static string GetColorStringValue(int color) {
			// Masking keeps only the low 24 bits and prints six lowercase hex digits, so
			// 0x12ff8800 becomes "#ff8800".
			return string.Format(CultureInfo.InvariantCulture, "#{0:x6}", color & 0xffffff);
		}

		private static bool TryParseFloat(string strFloat, out float value) {
			bool ret = true;
			value = 0;
			try {
				value = float.Parse(strFloat, CultureInfo.InvariantCulture);
			} catch {
				ret = false;
			}
			return ret;
		}
	}
}

namespace Renvaren.Controls.Toolkit {
	/// <summary>
	/// Invokes event delegates after a null check, so raising an event with no handlers does
	/// nothing.
	/// </summary>
	internal static class SafeRaise {
		public static void Raise(EventHandler<EventArgs> eventToRaise, object sender) {
			Raise(eventToRaise, sender, EventArgs.Empty);
		}

		public static void Raise<T>(EventHandler<T> eventToRaise, object sender, T args) where T : EventArgs {
			if(eventToRaise != null)
				eventToRaise(sender, args);
		}

		public delegate T GetEventArgs<T>() where T : EventArgs;

		/// <summary>
		/// The factory runs only when a handler is attached, so no argument object is built for an
		/// event nobody listens to.
		/// </summary>
		public static void Raise<T>(EventHandler<T> eventToRaise, object sender, GetEventArgs<T> getEventArgs) where T : EventArgs {
			if(eventToRaise != null)
				eventToRaise(sender, getEventArgs());
		}
	}
}
