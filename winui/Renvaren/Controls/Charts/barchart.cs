/*
 * Draws a horizontal bar chart: each category is a row of equal height, and each series gets one
 * bar in that row whose length follows its value along the X axis. ArrangeChart receives the area
 * left after padding and title, then hides or shows the legend and reserves axis space through
 * MeasureChartArea. It sizes rows and gaps with CalcPadding and adds bars from CreateChartBar,
 * plus optional value labels, to the content canvas. A bar and its inside label share one
 * ChartItemEventArgs tag, so a tap on either goes through OnItemClick to SelectElement and
 * highlights both.
 */
using System;
using System.Linq;
using Windows.Foundation;
using Colors = Microsoft.UI.Colors;
using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Input;
namespace Renvaren.Controls.Charts
{   
	public class BarChart : BaseChart
	{
		/// <summary>
		/// Each chart gets its own axes and legend, and the base setters bind them to this chart.
		/// </summary>
		public BarChart()
		{
			this.AxisX = new Axis();
			this.AxisY = new Axis();
			this.Legend = new Legend();
		}

		/// <summary>
		/// Opacity that CreateChartBar gives to every new bar.
		/// </summary>
		double barOpacity = 1;
		/// <summary>
		/// Gap inside each category row, split between the top of the first bar and the bottom of
		/// the last; _SeriesPadding is the gap between neighbouring bars in a row.
		/// </summary>
		int _BarPadding = 2;
		int _SeriesPadding = 4;
		// Set while the legend is collapsed by a single-series pass, so only that collapse is undone.
		bool _LegendHidden;

		public int BarPadding
		{
			get { return _BarPadding; }
			set
			{
				_BarPadding = value;
				SetDirty();
			}
		}

		public int SeriesPadding
		{
			get { return _SeriesPadding; }
			set
			{
				_SeriesPadding = value;
				SetDirty();
			}
		}

		bool _ShowValues = true;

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
		/// Shrinks the requested gaps until barPadding plus one series gap per series fits into
		/// maxPadding: the series gap drops to 1, then bar padding to 1, then the series gap to 0.
		/// With BarPadding 2, SeriesPadding 4, three series and maxPadding 10, 2 + 12 exceeds 10,
		/// so the series gap becomes 1 and 2 + 3 fits. After the last step the sum can still exceed
		/// maxPadding.
		/// </summary>
		void CalcPadding(double maxPadding, int nSeries, out double barPadding, out double seriesPadding)
		{
			barPadding = _BarPadding;
			seriesPadding = _SeriesPadding;

			if (barPadding + nSeries * seriesPadding > maxPadding)
			{
				seriesPadding = 1;
				if (barPadding + nSeries * seriesPadding > maxPadding)
				{
					barPadding = 1;
					if (barPadding + nSeries * seriesPadding > maxPadding)
					{
						seriesPadding = 0;
					}
				}
			}
		}

		/// <summary>
		/// Carves the plot area out of chartRect: the Y axis label width comes off the left and the
		/// X axis value legend height off the bottom. A measurement larger than the space left
		/// collapses that dimension to zero. Y is measured first, so the X legend is measured
		/// against the narrowed rectangle. Both axes are then arranged over the final edges, Y from
		/// bottom to top and X from left to right.
		/// </summary>
		Rect MeasureChartArea(Rect chartRect)
		{
			Rect res = chartRect;

			Axis axisX = AxisX;
			Axis axisY = AxisY;

			if (axisY != null)
			{
				int valuesWidth = (int)axisY.MeasureLabelsLegend(ChartLabels, res.Width, res.Height);
				if (valuesWidth > res.Width)
				{
					res.Width = 0;
				}
				else
				{
					res.X += valuesWidth;
					res.Width -= valuesWidth;
				}
			}
			if (axisX != null)
			{
				int categoriesHeight = (int)axisX.MeasureValueLegend(res);
				if (categoriesHeight > res.Height)
				{
					res.Height = 0;
				}
				else
				{
					res.Height -= categoriesHeight;
				}
			}

			if (axisY != null)
			{
				axisY.Arrange(res.Bottom, res.Top);
			}
			if (axisX != null)
			{
				axisX.Arrange(res.Left, res.Right);
			}

			return res;
		}

		protected override void ArrangeChart(Rect chartRect)
		{
			base.ArrangeChart(chartRect);

			int nSeries = this.DataSeriesCollection.Count;

			int categoryCount = SeriesLength;
			// The content canvas was cleared before this call, so the chart simply stays empty.
			if (categoryCount == 0 || nSeries == 0)
			{
				return;
			}

			Axis axisX = AxisX;
			Axis axisY = AxisY;

			// A single series needs no legend, so it is collapsed, and the series title moves into
			// an empty X axis title.
			if (nSeries == 1 && this.Legend != null && this.Legend.Visibility == Microsoft.UI.Xaml.Visibility.Visible)
			{
				// hide legend
				this.Legend.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
				_LegendHidden = true;
				if (string.IsNullOrEmpty(axisX.Title))
				{
					axisX.Title = this.DataSeriesCollection[0].Title;
				}
			}
			else if (nSeries > 1 && this.Legend != null && _LegendHidden)
			{
				_LegendHidden = false;
				this.Legend.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
			}

			// The legend is drawn only for two or more series, and its height comes off the top
			// before the axes measure.
			if (this.DataSeriesCollection.Count > 1)
			{
				double legendHeight = CreateLegend(chartRect);
				chartRect.Y += legendHeight;
				chartRect.Height -= legendHeight;
			}

			Rect chartArea = MeasureChartArea(chartRect);
			var centerValue = axisX.ValueToPos(0);
			// Rows share the height equally; changedTop is the top of the first row and equals the
			// area top unless rows are capped below.
			var categoryBarHeight = chartArea.Height / categoryCount;
			var changedTop = chartArea.Bottom - (categoryCount * categoryBarHeight);

			// Stops when there is no width or when a row cannot hold its padding plus one pixel;
			// this check uses the configured paddings, not the ones CalcPadding reduces.
			if (chartArea.Width < 1 || categoryBarHeight - (_BarPadding + nSeries * _SeriesPadding) < 1)
			{
				return;
			}

			// A two-digit sample at least 11 pixels high is measured to get the text line height
			// used for the row cap.
			var currentValueInPixels = axisX.DataLabels.FontSize;
			var dummyTextBlock = new TextBlock { Text = "88", FontSize = Math.Max(currentValueInPixels, 11) };
			dummyTextBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

			// bar + margin
			var nViews = nSeries * dummyTextBlock.ActualHeight * 3 + _SeriesPadding * (nSeries - 1) + _BarPadding;
			// Rows are capped at three text lines per series plus gaps and are then centred
			// vertically. With 16-pixel text, two series, SeriesPadding 4 and BarPadding 2, the
			// cap is 96 + 4 + 2 = 102; in a 600-pixel area with three categories, rows shrink from
			// 200 to 102 and start 147 pixels below the top.
			if (categoryBarHeight > nViews)
			{
				categoryBarHeight = nViews;
				changedTop = chartArea.Top + (chartArea.Height - (categoryCount * categoryBarHeight)) / 2;
			}

			double barPadding;
			double seriesPadding;
			// At most half a row goes to padding.
			CalcPadding(categoryBarHeight / 2, nSeries, out barPadding, out seriesPadding);

			if (axisY != null)
			{
				axisY.CreateVerticalLabels(ChartLabels, changedTop, categoryBarHeight, (float)centerValue, chartRect.Left, categoryBarHeight / 2);
			}
			if (axisX != null)
			{
				// The value legend fills the strip below the plot, and the grid lines run from the
				// chart top to the plot bottom; both reach the right edge of the whole rectangle.
				axisX.CreateValueLegend(RectEx.FromLTRB(chartArea.Left, chartArea.Bottom, chartRect.Right, chartRect.Bottom));
				axisX.CreateGridLines(RectEx.FromLTRB(chartArea.Left, chartRect.Top, chartRect.Right, chartArea.Bottom));
			}

			// Pixels per value unit, with 1 used for a zero range to avoid dividing by zero. With
			// MinValue -50, MaxValue 150 and 400 pixels of width, this is 2.
			var onpixelvalue = ValuesDifference == 0 ? 1 : chartArea.Width / ValuesDifference;

			// Bar coordinates below are relative to the content canvas, which is moved to the
			// plot's left edge and the first row's top.
			Microsoft.UI.Xaml.Controls.Canvas.SetLeft(ChartContentCanvas, chartArea.Left);
			Microsoft.UI.Xaml.Controls.Canvas.SetTop(ChartContentCanvas, changedTop);

			int row = 0;
			// Each series is read into an array once. A series shorter than categoryCount, which
			// is the length of the longest series, leaves gaps for its missing values.
			var itemValues = new double[nSeries][];
			var fills = new Brush[nSeries];
			var fillsShaded = new Brush[nSeries];
			foreach (var serie in this.DataSeriesCollection)
			{
				var vals = serie.Values.ToArray();
				itemValues[row] = vals;
				// Brushes are built once per series and shared by all of its bars.
				fills[row] = GetFill(serie.Color);
				fillsShaded[row] = GetShadedBrush(serie.Color);
				row++;
			}

			double rowBaseY = 0;
			// Each series gets a slot of barHeight, and its bar is spaceHeight tall. With a row of
			// 102, BarPadding 2, SeriesPadding 4 and two series, the slots are 50, the bars are 46
			// and start at 3 and 53, and the last bar ends at 99, leaving 3 at each end.
			var barHeight = (categoryBarHeight - barPadding) / nSeries;
			var axisTextBrush = axisX.DataLabels.Foreground;
			var padding = axisX.DataLabels.Padding;
			var spaceHeight = barHeight - seriesPadding;
			// Pixel X of value zero inside the plot, or the left edge when the range starts at
			// zero or above; with the numbers above it is 100.
			var zeroPos = this.MinValue < 0 ? -this.MinValue * onpixelvalue : 0;
			for (int rowIndex = 0; rowIndex < categoryCount; rowIndex++) // labels
			{
				var baseVal = rowBaseY + (barPadding + seriesPadding) / 2;
				for (int column = 0; column < nSeries; column++)
				{
					// bars
					var val = rowIndex < itemValues[column].Length ? itemValues[column][rowIndex] : double.NaN;
					if (!double.IsNaN(val))
					{
						// Distance from the plot's left edge. With the numbers above, value -20
						// gives 60 and value 100 gives 300, so the bars span 60 to 100 and 100 to
						// 300.
						double pos = (val - MinValue) * onpixelvalue;

						Rectangle view = CreateChartBar(baseVal, spaceHeight, pos, zeroPos);

						// The bar and its inside label get the same tag object, and SelectElement
						// compares tags by reference, so the two act as one item.
						view.Tag = new ChartItemEventArgs(column, this.DataSeriesCollection[column], rowIndex);
						view.Fill = fills[column];
						view.StrokeThickness = 1;
						view.Stroke = fillsShaded[column];

						ChartContentCanvas.Children.Add(view);

						// values
						if (_ShowValues)
						{
							var text = GetValueText(this.DataSeriesCollection[column], val);

							TextBlock textView = new TextBlock() { Text = text, FontSize = currentValueInPixels, Foreground = axisTextBrush };
							textView.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
							var totalTextWidth = textView.ActualWidth;
							var totalTextHeight = textView.ActualHeight;
							// A label is shown only if it fits within the bar's height and the
							// plot's width; otherwise it is left out.
							if (totalTextHeight <= spaceHeight && totalTextWidth <= chartArea.Width)
							{
								Microsoft.UI.Xaml.Controls.Canvas.SetTop(textView, Microsoft.UI.Xaml.Controls.Canvas.GetTop(view) + (spaceHeight - totalTextHeight) / 2);
								var barWidth = view.Width;
								var curBarX = Microsoft.UI.Xaml.Controls.Canvas.GetLeft(view);
								
								// Text goes inside the bar when it fits with padding on both
								// sides: at the right end of a positive bar and at the left end of
								// a negative one. Otherwise it sits just past the bar's outer end.
								// Only inside labels carry the tag and tap handler, so tapping one
								// selects its bar.
								bool isTextInside = totalTextWidth + 2 * padding <= barWidth;
								if (isTextInside)
								{
									curBarX += (val >= 0) ? barWidth - totalTextWidth - padding : padding;
									textView.Tag = view.Tag;
									textView.Tapped += OnItemClick;
								}
								else
								{
									curBarX += (val >= 0) ? barWidth + padding : (-totalTextWidth - padding);
								}

								Microsoft.UI.Xaml.Controls.Canvas.SetLeft(textView, (double)curBarX);
								// The label sits one level above its bar so the bar cannot cover
								// it.
								Microsoft.UI.Xaml.Controls.Canvas.SetZIndex(textView, (int)view.GetValue(Microsoft.UI.Xaml.Controls.Canvas.ZIndexProperty) + 1);
								ChartContentCanvas.Children.Add(textView);
							}
						}
					}

					// This runs even for NaN or missing values, so each series keeps the same slot
					// in every row.
					baseVal += barHeight;
				} // foreach column

				rowBaseY += categoryBarHeight;
			}
		}

		/// <summary>
		/// Gradient at 45 degrees from the darker shade at offset 0 to the full series color at
		/// offset 1.
		/// </summary>
		Brush GetFill(Color color)
		{
			var fillStopCol = new GradientStopCollection();
			fillStopCol.Add(new GradientStop() { Offset = 0, Color = color.Shade(DefaultShadeCoef) });
			fillStopCol.Add(new GradientStop() { Offset = 1, Color = color });

			return new LinearGradientBrush(fillStopCol, 45);
		}

		/// <summary>
		/// Records the tap position relative to the whole chart and marks the event handled, so the
		/// chart's own Tapped handler does not clear the selection. A tap that is already handled
		/// is ignored.
		/// </summary>
		private void OnItemClick(object sender, TappedRoutedEventArgs args)
		{
			if (args.Handled)
				return;

			if (sender is FrameworkElement view && view.Tag is ChartItemEventArgs itemArgs)
			{
				itemArgs.MousePosition = args.GetPosition(this);
				SelectElement(view, itemArgs);
				args.Handled = true;
			}
		}

		/// <summary>
		/// y and height fix the bar's vertical slot, while pos and zeroPos are X positions. The bar
		/// spans between them and starts at the smaller one, so its width is never negative.
		/// </summary>
		internal Microsoft.UI.Xaml.Shapes.Rectangle CreateChartBar(double y, double height, double pos, double zeroPos)
		{
			Microsoft.UI.Xaml.Shapes.Rectangle view = new Microsoft.UI.Xaml.Shapes.Rectangle { Height = height };
			view.Opacity = this.barOpacity;
			Microsoft.UI.Xaml.Controls.Canvas.SetTop(view, y);
			if (pos >= zeroPos)
			{
				view.Width = pos - zeroPos;
				Microsoft.UI.Xaml.Controls.Canvas.SetLeft(view, zeroPos);
			}
			else
			{
				Microsoft.UI.Xaml.Controls.Canvas.SetLeft(view, pos);
				view.Width = zeroPos - pos;
			}

			view.Tapped += OnItemClick;
			return view;
		}
	}
}
