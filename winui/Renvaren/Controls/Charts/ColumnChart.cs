/*
 * Draws a grouped column chart: each category gets a slot across the plot width, and inside it one
 * vertical bar per data series, optionally labelled with its value as rotated text. ArrangeChart
 * drives the whole layout. It toggles the legend for single-series data, reserves legend space,
 * and lets MeasureChartArea subtract the axis legends. It then caps the slot width, trims paddings
 * through CalcPadding, and builds axis labels, grid lines and bars. Bars and inner value labels
 * carry a ChartItemEventArgs tag so OnItemClick can pass taps to SelectElement. Changing a padding
 * or ShowValues marks the chart dirty for the next arrangement.
 */
using System;
using System.Linq;


using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;


using Windows.Foundation;
using Windows.UI;

namespace Renvaren.Controls.Charts
{
    /// <summary>Column Chart</summary>
    /// <remarks>This class provides column chart functionality.</remarks>
    public class ColumnChart : BaseChart
    {
        /// <summary>
        /// Applied as the opacity of every bar rectangle created by CreateChartBar.
        /// </summary>
        double barOpacity = 1;

        int _BarPadding = 2;
        int _SeriesPadding = 4;
        // Set while the legend is collapsed by a single-series pass, so only that collapse is undone.
        bool _LegendHidden;

        bool _ShowValues = true;

		/// <summary>
		/// Creates the axes and the legend up front, so they already exist when ArrangeChart first
		/// runs.
		/// </summary>
		public ColumnChart()
		{
			AxisX = new Axis();
			AxisY = new Axis();
            Legend = new Legend();
		}

        /// <summary>Gets or sets the padding between the bars within the group.</summary>
        /// <value>The size of padding between the bars in device independent pixels.</value>
        public int BarPadding
        {
            get { return _BarPadding; }
            set { _BarPadding = value; SetDirty(); }
        }
        /// <summary>Gets or sets the padding between the bars in multiple series.</summary>
        /// <value>The size of padding between the bars in device independent pixels.</value>
        public int SeriesPadding
        {
            get { return _SeriesPadding; }
            set { _SeriesPadding = value; SetDirty(); }
        }
        /// <summary>Gets or sets the flag for displaying the values near the bars directly.</summary>
        /// <value>Determines if the values will be displayed near the bars.</value>
        public bool ShowValues
        {
            get { return _ShowValues; }
            set { _ShowValues = value; SetDirty(); }
        }
        /// <summary>
        /// Shrinks the configured paddings until the bar padding plus one series padding per series
        /// fits within maxPadding. Series padding drops to 1 first, then bar padding to 1, then
        /// series padding to 0, and the last step is taken without re-checking. Example: bar 2,
        /// series 4, three series, max 10 gives 2 + 12 = 14, which is too wide, so series padding
        /// becomes 1 and 2 + 3 = 5 fits, leaving bar padding at 2.
        /// </summary>
        private void CalcPadding(double maxPadding, int nSeries, out double barPadding, out double seriesPadding)
        {
            barPadding = _BarPadding;
            seriesPadding = _SeriesPadding;

            if ((barPadding + nSeries * seriesPadding) > maxPadding)
            {
                seriesPadding = 1;
                if ((barPadding + nSeries * seriesPadding) > maxPadding)
                {
                    barPadding = 1;
                    if ((barPadding + nSeries * seriesPadding) > maxPadding)
                        seriesPadding = 0;
                }
            }
        }

        /// <summary>
        /// Removes the Y value legend width from the left and the X label height from the bottom of
        /// chartRect, setting a dimension to zero when its legend would not fit. maxAreaW is the
        /// widest the bars may span; with more than one category it caps the width offered for
        /// laying out X labels.
        /// </summary>
        private Rect MeasureChartArea(Rect chartRect, double maxAreaW)
		{
			Rect area = chartRect;
			Axis axisX = AxisX;
			Axis axisY = AxisY;

			if (axisY != null)
			{
				int legWidth = (int)axisY.MeasureValueLegend(area);
				if (legWidth > area.Width)
				{
					area.Width = 0;
				}
				else
				{
					area.X += legWidth;
					area.Width -= legWidth;
				}
			}
			if (axisX != null)
			{
                double w = area.Width;
                if (maxAreaW < w && SeriesLength > 1)
                    w = maxAreaW;
				int legHeight = (int)axisX.MeasureLabelsLegend(ChartLabels, w, area.Height);
				if (legHeight > area.Height)
				{
					area.Height = 0;
				}
				else
				{
					area.Height -= legHeight;
				}
			}
			// Arranging runs only after both legends are subtracted, so the Y axis spans from the
			// final area bottom up to the chart top and the X axis from the final area left to the
			// chart right.
			if (axisY != null)
				axisY.Arrange(area.Bottom, chartRect.Top);
			if (axisX != null)
				axisX.Arrange(area.Left, chartRect.Right);

			return area;
		}

        /// <summary>Creates and arranges the plot area in chart.</summary>
        /// <param name="chartRect">The plot area rect.</param>
        protected override void ArrangeChart(Rect chartRect)
		{
			base.ArrangeChart(chartRect);

            int nSeries = this.DataSeriesCollection.Count;
            int nCategories = this.SeriesLength;
			// Without at least one series and one category nothing is drawn, and the legend state
			// below is left unchanged.
			if (nCategories == 0 || nSeries == 0) return;

			Axis axisX = AxisX;
			Axis axisY = AxisY;

			// A single series needs no legend, so it is collapsed and _LegendHidden records that
			// this code did it. A later multi-series pass re-shows the legend only in that case
			// and never overrides a legend collapsed elsewhere. The series title becomes the Y
			// axis title when none is set.
			if (nSeries == 1 && this.Legend != null && this.Legend.Visibility == Microsoft.UI.Xaml.Visibility.Visible)
			{
				this.Legend.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
				_LegendHidden = true;
                if (string.IsNullOrEmpty(axisY.Title))
					axisY.Title = DataSeriesCollection[0].Title;
			}
			else if (nSeries > 1 && this.Legend != null && _LegendHidden)
			{
				_LegendHidden = false;
				this.Legend.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
			}
			// Legend height is taken off the top of chartRect before the plot area is measured.
			if (this.DataSeriesCollection.Count > 1)
			{
				var legendHeight = CreateLegend(chartRect);
				chartRect.Y += legendHeight;
				chartRect.Height -= legendHeight;
			}

            var dfs = axisY.DataLabels.FontSize;
            TextBlock maxText = new TextBlock() { Text = "88", FontSize = Math.Max(dfs, 11) };
            maxText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Caps the width of one category slot. For each series it allows three times the
            // measured height of a two-digit sample at font size 11 or more, then adds padding
            // between series and one bar padding.
            double maxAreaW = maxText.ActualHeight * 3 * nSeries + _SeriesPadding * (nSeries - 1) + _BarPadding;  // 3 = '-', '9', '9'

			// Passing the cap times the category count lets MeasureChartArea size the X labels for
			// the capped total width.
			var areaRect = MeasureChartArea(chartRect, maxAreaW * nCategories);
            // Y pixel position of the zero value, handed to CreateHorizontalLabels.
            double valueLeg = axisY.ValueToPos(0);

			double barsW = areaRect.Width / nCategories;
			double barsX = areaRect.Left;
            // max width
            if (areaRect.Height < 1 || (barsW - _BarPadding - nSeries * _SeriesPadding) < 1)
                return;

            // When slots would be wider than the cap, they are narrowed and the groups centred.
            // Example: area width 600, three categories, cap 120: barsW drops from 200 to 120 and
            // barsX = Left + (600 - 360) / 2 = Left + 120.
            if (barsW > maxAreaW)
            {
                barsW = maxAreaW;
                barsX = areaRect.Left + (areaRect.Width - nCategories * barsW) / 2;
            }
            double barPadding, seriesPadding;
            // Paddings are fitted against half of one slot width.
            CalcPadding(barsW / 2, nSeries, out barPadding, out seriesPadding);

            if (axisX != null)
                axisX.CreateHorizontalLabels(ChartLabels, barsX, barsW, (float)valueLeg, chartRect.Bottom, (barsW - barPadding) / 2);
            if (axisY != null)
            {
                axisY.CreateValueLegend(new Rect(chartRect.Left, chartRect.Top, areaRect.Left - chartRect.Left, areaRect.Bottom - chartRect.Top));
                axisY.CreateGridLines(new Rect(areaRect.Left, chartRect.Top, chartRect.Right - areaRect.Left, areaRect.Bottom - chartRect.Top));
            }

			// Pixels per value unit; an empty value range falls back to 1 instead of dividing by
			// zero.
			double ratio = ValuesDifference == 0 ? 1 : (areaRect.Height / ValuesDifference);

			// Bar and label coordinates below are relative to ChartContentCanvas, which is moved
			// to the first slot's left edge and the plot area's top.
			Canvas.SetLeft(ChartContentCanvas, barsX);
			Canvas.SetTop(ChartContentCanvas, areaRect.Top);

			int iSer = 0;
            double[][]   dataSeries = new double[nSeries][];
            Brush[] fillSeries = new Brush[nSeries];
            Brush[] fillShadedSeries = new Brush[nSeries];

            // Values and brushes are copied into arrays indexed like DataSeriesCollection, so the
            // inner loop reads them by series index.
            foreach (var ds in DataSeriesCollection)
            {
                double[] values = ds.Values.ToArray();
                dataSeries[iSer] = values;
                fillSeries[iSer] = GetFill(ds.Color);
                fillShadedSeries[iSer] = GetShadedBrush(ds.Color);
                ++iSer;
            }

            double barX = 0;
            // Each series gets an equal share of the slot after bar padding, and each bar is drawn
            // seriesPadding narrower than its share.
            double barW = (barsW - barPadding) / nSeries;
            Brush tbcolor = axisY.DataLabels.Foreground;
            double labelMaxW2 = axisY.DataLabels.Padding;
            double barMaxW = barW - seriesPadding;
            // zeroPos is the y of value zero, or the area bottom when MinValue is not negative, so
            // bars grow from zero or from the minimum. Example: height 200, ratio 1, MinValue -50
            // gives zeroPos 150; value 100 gives p = 200 - 150 = 50, a bar from 50 to 150.
            double zeroPos = areaRect.Height - (MinValue < 0 ? (-MinValue * ratio) : 0);
			for (int iValue = 0; iValue < nCategories; ++iValue)
			{
                // Half of the two paddings offsets the first bar of each slot.
                double x = barX + (barPadding + seriesPadding) / 2;
                for (int iSeries = 0; iSeries < nSeries; ++iSeries)
				{
					// A series shorter than the category count, or a NaN value, leaves a gap; x
					// still advances so the other bars keep their places.
					double dv = iValue < dataSeries[iSeries].Length ? dataSeries[iSeries][iValue] : double.NaN;
                    if (!double.IsNaN(dv))
                    {
                        double p = areaRect.Height - (dv - MinValue) * ratio;
                        var item = CreateChartBar(x, barMaxW, p, zeroPos);
                        // The tag tells OnItemClick which series and category were tapped.
                        item.Tag = new ChartItemEventArgs(iSeries, this.DataSeriesCollection[iSeries], iValue);
                        item.Fill = fillSeries[iSeries];
                        item.StrokeThickness = 1;
                        item.Stroke = fillShadedSeries[iSeries];
                        ChartContentCanvas.Children.Add(item);

                        if (_ShowValues)
                        {
                            string sText = GetValueText(DataSeriesCollection[iSeries], dv);
                            var tbx = new TextBlock { Text = sText, FontSize = dfs, Foreground = tbcolor };
                            tbx.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

                            double actualWidth = tbx.ActualWidth, actualHeight = tbx.ActualHeight;
                            // Labels are rotated -90 degrees, so their height must fit the bar
                            // width and their width the area height; otherwise no label is drawn.
                            if (actualHeight <= barMaxW && actualWidth <= areaRect.Height)
                            {
                                Canvas.SetLeft(tbx, Canvas.GetLeft(item) + (barMaxW - actualHeight) / 2);
                                double h = item.Height;
                                double top = Canvas.GetTop(item);
                                // The rotation turns about the element's top-left corner, so the
                                // text runs upward from the point set as its top. If the label
                                // fits inside the bar with padding at both ends, it goes inside
                                // near the end away from zero and becomes tappable like the bar.
                                // Otherwise it sits just beyond that end: above positive bars,
                                // below negative ones.
                                if ((actualWidth + 2 * labelMaxW2) <= h)
                                {
                                    top += (dv >= 0) ? (actualWidth + labelMaxW2) : (h - labelMaxW2);
                                    tbx.Tag = item.Tag;
                                    tbx.Tapped += OnItemClick;
                                }
                                else       // label  onto bar border
                                    top += (dv >= 0) ? -labelMaxW2 : (h + actualWidth + labelMaxW2);
                                Canvas.SetTop(tbx, top);
                                // One step above the bar so the bar does not cover it.
                                Canvas.SetZIndex(tbx, Canvas.GetZIndex(item) + 1);
                                tbx.RenderTransform = new Microsoft.UI.Xaml.Media.RotateTransform() { Angle = -90 };
                                ChartContentCanvas.Children.Add(tbx);
                            }
                        }
                    }
					x += barW;
				}
                barX += barsW;
			}
		}

		/// <summary>
		/// Shared tap handler for bars and inner value labels. It ignores taps already handled,
		/// writes the tap position relative to the chart into the tagged ChartItemEventArgs, passes
		/// it to SelectElement and marks the tap handled.
		/// </summary>
		private void OnItemClick(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs args)
		{
			if (!args.Handled)
			{
				if (sender is FrameworkElement reference)
				{
                    if (reference.Tag is ChartItemEventArgs ea)
                    {
                        ea.MousePosition = args.GetPosition(this);
                        SelectElement(reference, ea);
                        args.Handled = true;
                    }
				}
			}
		}

		/// <summary>
		/// Diagonal gradient from the series color to color.Shade(178).
		/// </summary>
		private Brush GetFill(Color color)
		{
            var gsc = new GradientStopCollection();
            gsc.Add(new GradientStop() { Offset = 0x0, Color = color });
            gsc.Add(new GradientStop() { Offset = 0x1, Color = color.Shade(178)});
            return new LinearGradientBrush(gsc, 45);
		}

		/// <summary>
		/// Builds a tappable bar spanning pos and zeroPos in either order, so its height is never
		/// negative. Negative values hang down from zeroPos, and other values rise up to it.
		/// </summary>
		internal Rectangle CreateChartBar(double x, double width, double pos, double zeroPos)
		{
		   var rect = new Rectangle() {Width = width};
            rect.Opacity = barOpacity;
            Canvas.SetLeft(rect, x);
			if (pos >= zeroPos)
			{
				rect.Height = pos - zeroPos;
				Canvas.SetTop(rect, zeroPos);
			}
			else
			{
                Canvas.SetTop(rect, pos);
				rect.Height = zeroPos - pos;
			}
			rect.Tapped += OnItemClick;
			return rect;
		}

    }
}
