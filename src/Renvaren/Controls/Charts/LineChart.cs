/*
 * LineChart draws each series as a polyline over shared axes. It places a transparent, focusable
 * ChartDataPoint child over every plotted value, so clicks and focus work per point. Each
 * DrawChart discards the old markers, measures the plot area and arranges the axes, then draws
 * labels, grid, lines and markers in that order. A marker click is forwarded to the parent chart's
 * OnItemClick.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Renvaren.Controls.Charts
{
	public class LineChart : BaseChart
	{
		private bool _ShowValues;
		/// <summary>
		/// Alpha 0x60 makes the default marker partly transparent; Color.Empty turns markers off.
		/// </summary>
		private Color _LinePointColor = Color.FromArgb(0x60, 0xff, 0xf4, 0x06);
		private int _LinePointSize = 16;
		private float _StrokeWidth = 2.0f;

		public LineChart() : base()
		{
			this.AxisX = new Axis();
			this.AxisY = new Axis();
			this.Legend = new Legend();
		}

		public Color LinePointColor
		{
			get { return _LinePointColor; }
			set 
			{ 
				_LinePointColor = value; 
				SetDirty();
			}
		}

		public int LinePointSize
		{
			get { return _LinePointSize; }
			set 
			{ 
				_LinePointSize = value; 
				SetDirty();
			}
		}

		public float StrokeWidth
		{
			get { return _StrokeWidth; }
			set 
			{ 
				_StrokeWidth = value;
				SetDirty();
			}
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

		/// <summary>
		/// Shrinks chartRect by the Y value legend width on the left and the X label height at the
		/// bottom. It then arranges both axes over the remaining pixel span; DrawChart calls this
		/// before any ValueToPos.
		/// </summary>
		private Rectangle MeasureChartArea(Graphics gr, Rectangle chartRect)
		{
			// reduce chartRect to area used for displaying actual chart
			Rectangle rect = chartRect;
			var axisX = this.AxisX;
			var axisY = this.AxisY;

			if (axisY != null) 
			{
				int textLeft = (int)axisY.MeasureValueLegend(gr, rect);
				rect.X += textLeft;
				rect.Width -= textLeft;
			}

			if (axisX != null) 
			{
				rect.Height -= (int)axisX.MeasureLabelsLegend(gr, 
					this.ChartLabels, rect.Width, rect.Height);
			}

			if (axisY != null) 
				axisY.Arrange(rect.Bottom, chartRect.Top);
			if (axisX != null) 
				axisX.Arrange(rect.Left, chartRect.Right);

			return rect;
		}

		protected override void DrawChart(Graphics gr, Rectangle chartRect)
		{
			base.DrawChart(gr, chartRect);
			// Disposing a child removes it from Controls, so the loop runs backwards to keep
			// indexes valid. Clear then drops any remaining children without disposing them.
			for (int i = this.Controls.Count - 1; i >= 0; i--)
			{
				if (this.Controls[i] is ChartDataPoint)
					this.Controls[i].Dispose();
			}
			this.Controls.Clear();
			int nSeries = this.DataSeriesCollection.Count;
			int nPoints = this.SeriesLength;

			if (nPoints == 0 || nSeries == 0)
				return;

			var axisX = this.AxisX;
			var axisY = this.AxisY;

			// With a single series and a visible Legend, an empty Y axis title takes the series
			// title. The legend itself is drawn only for two or more series.
			if (nSeries == 1 && this.Legend != null && this.Legend.Visible)
			{
				if (string.IsNullOrEmpty(axisY.Title))
					axisY.Title = this.DataSeriesCollection[0].Title;
			}

			if (this.DataSeriesCollection.Count > 1)
			{
				int legendHeight = (int)this.DrawLegend(gr, chartRect);
				chartRect.Y += legendHeight;
				chartRect.Height -= legendHeight;
			}

			Rectangle rect = MeasureChartArea(gr, chartRect);

			double zeroPos = this.AxisY.ValueToPos(0);
			// Points span the plot edge to edge: 400 px wide with 5 points gives 100 px spacing,
			// with the first point at rect.Left and the last at rect.Right.
			float pointWidth = (float)rect.Width / (float)(nPoints - 1);
			if (pointWidth <= 0 || rect.Height <= 0)
				return;

			if (axisX != null) 
				axisX.DrawHorizontalLabels(gr, this.ChartLabels, 
					rect.Left, pointWidth, (float)zeroPos, chartRect.Bottom, 0);

			if (axisY != null) 
			{
				axisY.DrawValueLegend( gr, RectangleF.FromLTRB(
					chartRect.Left, chartRect.Top, rect.Left, rect.Bottom));
				axisY.DrawGridLines( gr, RectangleF.FromLTRB(
					rect.Left, chartRect.Top, chartRect.Right, rect.Bottom));
			}

			float pointRadius = _LinePointSize / 2.0f;
			using (SolidBrush valueBrush = new SolidBrush( axisY.DataLabels.TextColor ))
			{
				int iseries = 0;
				var fValues = axisY.DataLabels._Font;
				foreach (var series in this.DataSeriesCollection)
				{
					using (var pen = new Pen(series.Color, _StrokeWidth))
					{
						PointF? lastPoint = null;
						float curX = rect.Left;
						int headerIndex = 0;
						// curX advances even for NaN, so a gap breaks the line without shifting
						// later points. headerIndex likewise counts every position and identifies
						// the clicked item.
						foreach (double value in series.Values)
						{
							if (double.IsNaN(value))
							{
								lastPoint = null;
							}
							else
							{
								float curY = (float)axisY.ValueToPos(value);
								if (lastPoint != null)
									gr.DrawLine(pen, lastPoint.Value.X, lastPoint.Value.Y, curX, curY);
								lastPoint = new PointF(curX, curY);

								if (this._ShowValues)
								{
									string valueText = GetValueText(series, value);
									// Centres the text horizontally on the point and places it one
									// font height plus padding above it.
									gr.DrawString(valueText, fValues, valueBrush, curX - gr.MeasureString(valueText, fValues).Width / 2 , curY - fValues.Height - axisY.DataLabels.Padding);
								}

								// Each marker is a LinePointSize square centred on the point. A
								// size below 2 gives a radius under 1, so no markers are added.
								if (pointRadius >= 1 && !_LinePointColor.IsEmpty)
								{
									var point = new ChartDataPoint(new ChartItemEventArgs(iseries, series, headerIndex), _LinePointColor);
									point.Bounds = Rectangle.FromLTRB((int)(curX - pointRadius), (int)(curY - pointRadius), (int)(curX + pointRadius), (int)(curY + pointRadius));
									this.Controls.Add(point);
								}
							}

							curX += pointWidth;
							headerIndex++;
						}
					}
					iseries++;
				}
			}
		}

		private class ChartDataPoint : Control
		{
			private Color _Color;

			public ChartItemEventArgs ItemArgs { get; set; }

			public ChartDataPoint(ChartItemEventArgs args, Color color)
			{
				this.ItemArgs = args;

				this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
				this.SetStyle(ControlStyles.Selectable, true);
				this.BackColor = Color.Transparent;
				_Color = color;
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				base.OnPaint(e);
				Rectangle r = this.ClientRectangle;
				Graphics gr = e.Graphics;

				using (SolidBrush brush = new SolidBrush(_Color))
				{
					gr.FillEllipse(brush, r);
				}

				// Draws the ring in the parent's SelectionColor, inset by one pixel so the 2 px
				// pen stays inside the control.
				if (this.Focused)
				{
					var chart = this.Parent as BaseChart;
					Color color = chart != null ? chart.SelectionColor : Color.Blue;
					r.Inflate(-1, -1);
					using (Pen pen = new Pen(color, 2.0f))
					{
						gr.DrawEllipse(pen, r);
					}
				}
			}

			protected override void OnMouseDown(MouseEventArgs e)
			{
				var chart = this.Parent as BaseChart;
				if (chart != null)
				{
					var args = this.ItemArgs;
					// Converts the click from this control's coordinates to the chart's through
					// screen coordinates; the shared ItemArgs object is updated in place.
					args.MousePosition = chart.PointToClient(this.PointToScreen(new Point(e.X, e.Y)));
					chart.OnItemClick(this, args);
				}
				base.OnMouseDown(e);
			}

			protected override void OnLostFocus(EventArgs e)
			{
				base.OnLostFocus(e);
				Invalidate();
			}
		}
	}
}
