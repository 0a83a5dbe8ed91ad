/*
 * Draws one polyline per data series on the base chart's content canvas, with a round, tappable
 * marker at each value and, optionally, a value label above each marker. BaseChart calls
 * ArrangeChart once the chart is dirty, loaded and sized. ArrangeChart trims the rectangle so the
 * markers fit, handles the legend, and asks MeasureChartArea for the plot area. It then lays out
 * the axis labels, grid lines and series. Property setters call SetDirty, so each change triggers
 * a redraw. Marker taps go through OnItemClick to BaseChart's SelectElement, which raises Clicked.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using Microsoft.UI.Xaml.Input;

namespace Renvaren.Controls.Charts
{
    /// <summary>Line Chart</summary>
    /// <remarks>This class provides line chart functionality.</remarks>
    public class LineChart : BaseChart
    {
        Brush _LinePointFill;
        /// <summary>
        /// Used both as the marker diameter and as the margin that ArrangeChart trims from the
        /// chart rectangle.
        /// </summary>
        double _LinePointSize = 20;
        double _StrokeThickness = 3;
        bool _ShowValues;
        // Set while the legend is collapsed by a single-series pass, so only that collapse is undone.
        bool _LegendHidden;

        /// <summary>
        /// The axes and legend are created up front because the BaseChart setters call Initialize
        /// on the assigned value.
        /// </summary>
        public LineChart() 
        {
            AxisX = new Axis();
            AxisY = new Axis();
            Legend = new Legend();
        }
        public Brush LinePointFill
        {
            // The default brush is created on the first read and kept, so every marker drawn
            // afterwards shares it until a new brush is set.
            get { if (_LinePointFill == null) _LinePointFill = new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0xF4, 0x06));return _LinePointFill; }
            // SetDirty redraws at once when the control is loaded and has a size; otherwise the
            // redraw waits for the next Loaded or layout pass.
            set { _LinePointFill = value; SetDirty(); }
        }
        public double LinePointSize
        {
            get { return _LinePointSize; }
            set { _LinePointSize = value; SetDirty(); }
        }
        public double StrokeThickness
        {
            get { return _StrokeThickness; }
            set { _StrokeThickness = value; SetDirty(); }
        }
        /// <summary>Gets or sets the flag for displaying the values near the points directly.</summary>
        /// <value>Determines if the values will be displayed near the points.</value>
        public bool ShowValues
        {
            get { return _ShowValues; }
            set { _ShowValues = value; SetDirty(); }
        }
        /// <summary>
        /// Takes the value-label width off the left and the category-label height off the bottom,
        /// dropping a dimension to zero when the labels are larger than the space. Only the left
        /// and bottom are cut, so area.Top equals chartRect.Top and area.Right equals
        /// chartRect.Right when the axes are arranged.
        /// </summary>
        private Rect MeasureChartArea(Rect chartRect)
        {
            Rect area = chartRect;
            Axis categoryAxis = AxisX;
            Axis valueAxis = AxisY;

            if (valueAxis != null)
            {
                // The cast truncates, so a measured width of 37.8 removes 37 pixels.
                int legWidth = (int)valueAxis.MeasureValueLegend(area);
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
            if (categoryAxis != null)
            {
                // Measured against the width already narrowed by the value labels.
                int legHeight = (int)categoryAxis.MeasureLabelsLegend(ChartLabels, area.Width, area.Height);
                if (legHeight > area.Height)
                {
                    area.Height = 0;
                }
                else
                {
                    area.Height -= legHeight;
                }
            }
            if (valueAxis != null)
                valueAxis.Arrange(area.Bottom, chartRect.Top);
            if (categoryAxis != null)
                categoryAxis.Arrange(area.Left, chartRect.Right);
            return area;
        }
        protected override void ArrangeChart(Rect chartRect)
        {
            base.ArrangeChart(chartRect);
            // fix clipping LineChart's dots to chartRect
            if (chartRect.Width < _LinePointSize || chartRect.Height < _LinePointSize)
                return;
            // With the default size 20, a 300 by 200 rectangle at Y 0 becomes 290 wide, starting
            // at Y 10 and 190 high. Its right edge moves in by 10 and its bottom edge stays put.
            chartRect.Width -= _LinePointSize / 2;
            chartRect.Y += _LinePointSize / 2;
            chartRect.Height -= _LinePointSize / 2;

            int nSeries = this.DataSeriesCollection.Count;
            int nCategories = this.SeriesLength;
            // InitializeData has already cleared the content canvas, so returning here leaves the
            // chart empty.
            if (nCategories == 0 || nSeries == 0) return;

            Axis axisX = AxisX;
            Axis axisY = AxisY;

            // A single visible series collapses the legend and, when the Y axis has no title,
            // lends it the series title. _LegendHidden lets a later pass with several series
            // restore the legend.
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
			// The legend is drawn only for several series, and its height comes off the top of the
			// plot.
			if (this.DataSeriesCollection.Count > 1)
			{
				var legendHeight = CreateLegend(chartRect);
				chartRect.Y += legendHeight;
				chartRect.Height -= legendHeight;
			}

            // Drawing stops when the plot area is less than one pixel in either direction.
            Rect areaRect = MeasureChartArea(chartRect);
            if (areaRect.Width < 1 || areaRect.Height < 1)
                return;
            // Points span the full width from the first category to the last. With one category
            // this divides by zero, giving an infinite step, but only x = 0 is used.
            double barsW = areaRect.Width / (nCategories - 1);
            // Pixel position of the value zero, which the horizontal labels use as their baseline.
            double valueLeg = axisY.ValueToPos(0);
            if (axisX != null)
                axisX.CreateHorizontalLabels(ChartLabels, areaRect.Left, barsW, (float)valueLeg, chartRect.Bottom, 0);
            if (axisY != null)
            {
                axisY.CreateValueLegend(new Rect(chartRect.Left, chartRect.Top, areaRect.Left - chartRect.Left, areaRect.Bottom - chartRect.Top));
                axisY.CreateGridLines(new Rect(areaRect.Left, chartRect.Top, chartRect.Right - areaRect.Left, areaRect.Bottom - chartRect.Top));
            }

            // The content canvas starts at the area's top-left, so every point below is relative
            // to that corner.
            Canvas.SetLeft(ChartContentCanvas, areaRect.Left);
            Canvas.SetTop(ChartContentCanvas, areaRect.Top);

            // The font size and brush are read once and shared by every value label.
            double dfs = axisY.DataLabels.FontSize;
            var tbcolor = axisY.DataLabels.Foreground;
            int iSer = 0;
            foreach (DataSeries dataSeries in DataSeriesCollection)
            {
                if (dataSeries.Values != null)
                {
                    // The line is added to the canvas before its points exist; the collection is
                    // attached once the loop finishes.
                    Polyline line = new Polyline();
                    line.Stroke = new SolidColorBrush(dataSeries.Color);
                    line.StrokeThickness = _StrokeThickness;
                    ChartContentCanvas.Children.Add(line);
                    // The line sits at Z index 1, under the markers at Z index 2.
                    Canvas.SetZIndex(line, 1);

                    PointCollection points = new PointCollection();
                    // x starts at the area's left edge and moves by barsW per value. With an area
                    // 400 wide and 5 categories, barsW is 100 and the points fall at 0, 100, 200,
                    // 300 and 400.
                    double x = 0;
                    int iValueIndex = 0;
                    foreach (double val in dataSeries.Values)
                    {
                        // ValueToPos returns chart coordinates, and the content canvas is offset
                        // by the area top, so that offset is removed here.
                        var areaHeight = axisY.ValueToPos(val) - areaRect.Top;
                        points.Add(new Point(x, areaHeight));
                        // Each point is a hit target carrying its series and category index.
                        // Points sit above the line through their Z index.
                        var dataPointEllipse = CreateChartDataPoint(x, areaHeight, new ChartItemEventArgs(iSer, dataSeries, iValueIndex++));
                        ChartContentCanvas.Children.Add(dataPointEllipse);
                        if (_ShowValues)
                        {
                            string sText = GetValueText(dataSeries, val);
                            var tbx = new TextBlock {Text = sText, FontSize = dfs, Foreground = tbcolor};
                            // Measured with unbounded size so the text's full size is used when
                            // centring it.
                            tbx.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                            // The value label is centred above the point, leaving
                            // DataLabels.Padding between them.
                            Canvas.SetLeft(tbx, x - tbx.ActualWidth / 2);
                            Canvas.SetTop(tbx, areaHeight - tbx.ActualHeight - axisY.DataLabels.Padding);
                            ChartContentCanvas.Children.Add(tbx);
                        }
                        x += barsW;
                    }
                    line.Points = points;
                }
                // The series index advances even when Values is null, so indexes still match
                // DataSeriesCollection.
                ++iSer;
            }
        }

        /// <summary>
        /// Skips taps that are already handled. Marking the tap handled keeps BaseChart's
        /// chart-level tap handler from clearing the selection afterwards.
        /// </summary>
        private void OnItemClick(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs args)
        {
            if (!args.Handled)
            {
                if (sender is FrameworkElement reference)
                {
                    if (reference.Tag is ChartItemEventArgs ea)
                    {
                        // The position is reported relative to the whole chart, not the content
                        // canvas.
                        ea.MousePosition = args.GetPosition(this);
                        SelectElement(reference, ea);
                        args.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// The tag is stored as given; OnItemClick acts only when it is a ChartItemEventArgs.
        /// </summary>
        private Ellipse CreateChartDataPoint(double x, double y, object tag)
        {
            Ellipse dataPointEllipse = new Ellipse();
            dataPointEllipse.Fill = LinePointFill;
            dataPointEllipse.Width = _LinePointSize;
            dataPointEllipse.Height = _LinePointSize;
            dataPointEllipse.Tag = tag;
            // The ellipse is offset by half its size so that its centre sits on the data point.
            Canvas.SetLeft(dataPointEllipse, x - _LinePointSize / 2);
            Canvas.SetTop(dataPointEllipse, y - _LinePointSize / 2);
            Canvas.SetZIndex(dataPointEllipse, 2);
            dataPointEllipse.Tapped += OnItemClick;
            return dataPointEllipse;
        }
    }
}
