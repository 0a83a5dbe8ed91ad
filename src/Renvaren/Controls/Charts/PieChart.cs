/*
 * PieChart draws the positive values of its single series as sectors running clockwise from 0°. An
 * optional legend sits above the pie, and optional value labels run along each sector's bisector.
 * DrawChart records cumulative sector end angles and, when AllowSelection is set, passes them to a
 * PieOverlay child covering the pie. The overlay maps a click back to a sector and its series
 * index, then calls the chart's OnItemClick.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Renvaren.Controls.Charts
{
	public class PieChart : BaseChart
	{
		private PieOverlay _PieOverlay;
		private PointF _PieCenter;
		private float _PieRadius;
		private bool _ShowValues = true;
		/// <summary>
		/// ARGB value passed to Color.FromArgb for the value labels.
		/// </summary>
		private int _TextColor = unchecked((int)0xff000000);

		public PieChart()
		{
			this.Legend = new Legend();
		}

		public bool ShowValues
		{
			get { return _ShowValues; }
			set 
			{
				_ShowValues = value; 
				SetDirty();
			}
		}

		public int TextColor
		{
			get { return _TextColor; }
			set 
			{
				_TextColor = value; 
				SetDirty();
			}
		}

		/// <summary>
		/// Keeps only values above zero, each with the label at its original index, and returns
		/// their sum. For example, [5, 0, -2, 3] gives values [5, 3], labels from indexes 0 and 3,
		/// and a sum of 8.
		/// </summary>
		private double CountPositiveValues(out IList<double> values, out IList<string> labels)
		{
			double valueSum = 0;
			values = new List<double>();
			labels = new List<string>();
			string[] ll = this.ChartLabels;
			var ds = this.DataSeriesCollection[0];
			int i = 0;
			foreach (double value in ds.Values)
			{
				if (value > 0)
				{
					valueSum += value;
					values.Add(value);
					if (ll != null)
						labels.Add(ll[i]);
				}
				i++;
			}
			return valueSum;
		}

		protected override void DrawChart(Graphics gr, Rectangle chartRect)
		{
			if (this._PieOverlay != null)
			{ 
				this.Controls.Remove(_PieOverlay);
				this._PieOverlay.Dispose();
				this._PieOverlay = null;
			}

			if (this.DataSeriesCollection.Count > 1)
				throw new NotSupportedException("PieChart does not support multiple series.");
			else if (this.DataSeriesCollection.Count != 1)
				return;

			base.DrawChart(gr, chartRect);

			IList<double> values;
			IList<string> labels;
			double sum = CountPositiveValues(out values, out labels);
			// The legend pushes the pie down unless that leaves less than minHeight, which is 60
			// px or the whole height if smaller; otherwise the pie keeps only the bottom
			// minHeight. With height 200, a 50 px legend leaves 150 px, while a 180 px legend
			// leaves the bottom 60 px.
			if (labels.Count > 0 && this.Legend != null)
			{
				int legendHeight = (int)this.DrawLegend(gr, chartRect, labels);
				int minHeight = (int)Math.Min(chartRect.Height, 60);
				if (legendHeight + minHeight <= chartRect.Height)
				{
					chartRect.Y += legendHeight;
					chartRect.Height -= legendHeight;
				}
				else
				{
					chartRect.Y = chartRect.Bottom - minHeight;
					chartRect.Height = minHeight;
				}
			}

			_PieRadius = Math.Min(chartRect.Width, chartRect.Height) / 2.0f;
			_PieCenter = new PointF((chartRect.Left + chartRect.Right) / 2.0f, chartRect.Bottom - _PieRadius);

			double[] angles = new double[values.Count];
			var series = this.DataSeriesCollection[0];

			// Values [5, 3] with sum 8 give 45° per unit, sectors of 225° and 135°, and angles
			// [225, 360]. When no value is positive, the loops do not run.
			double angleRatio = 360 / sum;
			double angle = 0;
			int ivalue = 0;
			foreach (double value in values)
			{
				double sectorAngle = value * angleRatio;
				Color color = BaseChart.GetDefaultColor(ivalue);
				// Halving each channel makes the radial gradient run from the full colour at the
				// centre to a darker rim.
				Color color2 = Color.FromArgb(0xff, color.R >> 1, color.G >> 1, color.B >> 1);

				using (GraphicsPath gp = new GraphicsPath())
				{
					gp.AddEllipse(_PieCenter.X - _PieRadius, _PieCenter.Y - _PieRadius, 2 * _PieRadius, 2 * _PieRadius);

					using (var trBrush = new PathGradientBrush(gp))
					{
						trBrush.CenterColor = color;
						trBrush.SurroundColors = new Color[] { color2 };

						gr.FillPie(trBrush, _PieCenter.X - _PieRadius, _PieCenter.Y - _PieRadius, 2 * _PieRadius, 2 * _PieRadius,
							(float)angle, (float)sectorAngle);
					}
				}

				angles[ivalue++] = angle += sectorAngle;
			}

			if (this._ShowValues)
			{
				using (Font penFont = new Font("Tahoma", 11, FontStyle.Regular))
				{
					using (SolidBrush valueBrush = new SolidBrush(Color.FromArgb(this._TextColor)))
					{
						// This is the smallest sector that gets a label. When the font is taller
						// than the radius, Asin yields NaN and no sector qualifies.
						double minAngle = Math.Asin(penFont.Height / _PieRadius) * 180 / Math.PI;

						// The transform is rotated sector by sector around the centre, so each
						// label is drawn along the x axis of its own frame and the accumulated
						// rotation equals angle at the start of each sector.
						gr.TranslateTransform(_PieCenter.X, _PieCenter.Y);
						int margin = penFont.Height / 2;
						angle = 0;
						foreach (double value in values)
						{
							string valueText = GetValueText(series, value);
							float width = gr.MeasureString(valueText, penFont).Width;
							double sectorAngle = value * angleRatio;
							if (sectorAngle >= minAngle && (width + margin < _PieRadius))
							{
								angle += sectorAngle / 2;
								// Bisectors in the left half are turned a further 180° so the text
								// stays upright and reads from the rim inwards. The two rotations
								// still add up to sectorAngle.
								if (angle >= 90 && angle < 270)
								{
									gr.RotateTransform((float)(sectorAngle / 2 - 180));
									gr.DrawString(valueText, penFont, valueBrush, margin - _PieRadius, -penFont.Height / 2);
									gr.RotateTransform((float)(sectorAngle / 2 + 180));
								}
								else
								{
									gr.RotateTransform((float)(sectorAngle / 2));
									gr.DrawString(valueText, penFont, valueBrush, _PieRadius - width - margin, -penFont.Height / 2);
									gr.RotateTransform((float)(sectorAngle / 2));
								}
								angle += sectorAngle / 2;
							}
							else
							{
								gr.RotateTransform((float)sectorAngle);
								angle += sectorAngle;
							}
						}
						gr.ResetTransform();
					}
				}
			}

			if (this.AllowSelection)
			{
				var area = new PieOverlay(angles);
				this._PieOverlay = area;
				area.Bounds = Rectangle.FromLTRB((int)(_PieCenter.X - _PieRadius), (int)(_PieCenter.Y - _PieRadius), (int)(_PieCenter.X + _PieRadius), (int)(_PieCenter.Y + _PieRadius));
				this.Controls.Add(area);
			}
		}

		protected override void OnLostFocus(EventArgs e)
		{
			base.OnLostFocus(e);
			Invalidate();
		}

		private class PieOverlay : Control
		{
			private double[] _Angles;
			private int _LastSelectedIndex = -1;

			public PieOverlay(double[] angles)
			{
				this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
				this.SetStyle(ControlStyles.Selectable, true);
				this.BackColor = Color.Transparent;
				_Angles = angles;
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				// Outlines the selected sector, from the previous cumulative angle (0 for the
				// first sector) to its own end angle.
				if (this.Focused && _LastSelectedIndex >= 0)
				{
					var r = ClientRectangle;
					var radius = r.Width / 2;
					var chart = this.Parent as BaseChart;
					Color color = chart != null ? chart.SelectionColor : Color.Blue;
					double angleSt = (_LastSelectedIndex == 0) ? 0 : _Angles[_LastSelectedIndex - 1];
					double angle = _Angles[_LastSelectedIndex];
					using (Pen pen = new Pen(color, 2.0f))
					{
						e.Graphics.DrawPie(pen, 0, 0, 2 * radius, 2 * radius, (float)angleSt, (float)(angle - angleSt));
					}
				}
			}

			protected override void OnMouseDown(MouseEventArgs e)
			{
				var chart = this.Parent as BaseChart;
				if (chart != null)
				{
					var point = new Point(e.X ,e.Y);
					var args = GetItemArgs(point, chart.DataSeriesCollection[0]);
					if (args != null)
					{
						args.MousePosition = chart.PointToClient(this.PointToScreen(point));
						chart.OnItemClick(this, args);
						Invalidate();
					}
				}
				base.OnMouseDown(e);
			}

			/// <summary>
			/// Tests whether the point lies inside the circle, relative to the centre. Atan plus a
			/// quadrant correction then gives 0–360° clockwise, because y grows downwards: (-10,
			/// 10) gives -45 + 180 = 135°, and (10, -10) gives -45 + 360 = 315°. The exact centre
			/// yields NaN and matches no sector.
			/// </summary>
			ChartItemEventArgs GetItemArgs(Point pos, DataSeries series)
			{
				int radius = this.Bounds.Width / 2;
				int x = pos.X - radius;
				int y = pos.Y - radius;
				if (x * x + y * y <= radius * radius)
				{
					double angle = Math.Atan((double)y / x) * 180 / Math.PI;
					if (x < 0 || y < 0)
						angle += x >= 0 ? 360 : 180;
					int ivalue = 0;
					int index = 0;
					// Applies the same positive-only filter as CountPositiveValues, so ivalue
					// indexes _Angles while index is the item's position in the series.
					foreach (double value in series.Values)
					{
						if (value > 0)
						{
							if (angle <= _Angles[ivalue])
							{
								this._LastSelectedIndex = ivalue;
								return new ChartItemEventArgs(0, series, index) { MousePosition = pos };
							}
							ivalue++;
						}
						index++;
					}
				}
				return null;
			}
		}
	}
}
