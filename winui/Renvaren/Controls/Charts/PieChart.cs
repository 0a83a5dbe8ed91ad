/*
 * Draws a chart's single series as a pie in which positive values become slices sized by their
 * share of the positive total. Slices are drawn clockwise from the 3 o'clock direction, with
 * optional rotated value text inside each. ArrangeChart calls the base arrangement, builds a
 * legend from the labels of positive values and takes its height off the area. It then sets the
 * pie centre and radius fields that CreatePiePiece and PointFromAngle read. A slice and its text
 * carry the same ChartItemEventArgs in Tag, so a tap on either reaches SelectElement with the
 * item's series and index.
 */
using System.Collections.Generic;
using Windows.Foundation;
using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;

namespace Renvaren.Controls.Charts
{
    public class PieChart: BaseChart
    {
        Brush _TextForeground = null;
        public PieChart()
        {
            this.Legend = new Legend();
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

        public Brush TextForeground
        {
            get
            {
                // Falls back to the application's black brush and keeps it, so later reads return
                // that same brush.
                if (_TextForeground == null)
                    return _TextForeground = Renvaren.UI.WindowsRT.Platform.AppStyle.BlackColor;
                return _TextForeground;
            }
            set
            {
                _TextForeground = value;
                SetDirty();
            }
        }

        Point _PieCenter;
        double _PieRadius;

        /// <summary>
        /// Sums only values above zero and collects each such value's label in order, matching the
        /// slices and colours drawn later. Labels are indexed by value position, so ChartLabels
        /// needs an entry for every value.
        /// </summary>
        double CountPositiveValues(out IList<string> labels)
        {
            double sum = 0;
            labels = new List<string>();
            string[] xLabels = ChartLabels;

            DataSeries series = DataSeriesCollection[0];
            int lIndex = 0;
            foreach (double value in series.Values)
            {
                if (value > 0)
                {
                    sum += value;
                    if (ChartLabels != null)
                        labels.Add(xLabels[lIndex]);
                }
                lIndex++;
            }
            return sum;
        }

        protected override void ArrangeChart(Rect chartRect)
        {
            // With no series nothing is drawn; more than one series is refused with an exception.
            if (DataSeriesCollection.Count != 1)
            {
                if (DataSeriesCollection.Count > 1)
                    throw new System.NotSupportedException("PieChart does not support multiple series.");
                return;
            }

            base.ArrangeChart(chartRect);

            IList<string> labels;
            double pSum = CountPositiveValues(out labels);

            if (labels.Count > 0 && this.Legend != null)
            {
                // With a 300-high area, an 80-high legend fits beside the 60 minimum, so the pie
                // area moves down 80 and becomes 220 high. A 270-high legend does not fit, so the
                // pie keeps only the bottom 60.
                double legendHeight = CreateLegend(chartRect, labels);
                double min = System.Math.Min(chartRect.Height, 60);
                if (legendHeight + min <= chartRect.Height)
                {
                    chartRect.Y += legendHeight;
                    chartRect.Height -= legendHeight;
                }
                else
                {
                    chartRect.Y = chartRect.Bottom - min;
                    chartRect.Height = min;
                }
            }

            //calculate pie circle
            DataSeries firstSeries = DataSeriesCollection[0];
            // The radius fits the smaller side; the pie is centred horizontally and sits on the
            // area's bottom edge.
            _PieRadius = System.Math.Min(chartRect.Width, chartRect.Height) / 2;
            _PieCenter = new Point((chartRect.Left + chartRect.Right) / 2, chartRect.Bottom - _PieRadius);

            double fontSize = 16;
            double extraSpace = fontSize / 2;
            // This is the smallest slice angle that gets value text. With radius 100 it is
            // asin(0.24), about 0.24 rad. Under radius 24 the argument exceeds 1, Asin yields NaN,
            // and no value text is shown.
            double minAngle = System.Math.Asin((1.5 * fontSize) / _PieRadius);

            Brush fontBrush = TextForeground;

            // Scaling the total keeps the sum of all sweeps just below a full turn, so a lone
            // slice's arc end point does not coincide with its start point.
            pSum *= 1.0001;//to prevent visual glitches

            // Radians per unit of value: values 1 and 3 give slices of about π/2 and 3π/2.
            double fullAngle = System.Math.PI * 2 / pSum;
            double startAngle = 0;
            // valIndex counts every value, including skipped ones, so event args point at the
            // value's position in the series. colorIndex counts drawn slices only, so colours stay
            // consecutive.
            int valIndex = 0;
            int colorIndex = 0;

            foreach (double value in firstSeries.Values)
            {
                if (value > 0)
                {
                    double angle = value * fullAngle;
                    double endAngle = startAngle + angle;

                    Path piePiece = CreatePiePiece(startAngle, endAngle);
                    piePiece.Tag = new ChartItemEventArgs(0, firstSeries, valIndex);

                    DataSeries series = this.DataSeriesCollection[0];
                    Color fillColor = GetDefaultColor(colorIndex++);
                    piePiece.Fill = new SolidColorBrush(fillColor);
                    piePiece.Stroke = GetShadedBrush(fillColor);
                    ChartContentCanvas.Children.Add(piePiece);

                    if (ShowValues)
                    {
                        string valueText = GetValueText(series, value);
                        TextBlock valueBlock = new TextBlock();
                        valueBlock.Text = valueText;
                        valueBlock.FontSize = fontSize;
                        valueBlock.Foreground = fontBrush;
                        valueBlock.Tag = piePiece.Tag;
                        valueBlock.Tapped += OnItemClick;


                        double middleAngle = startAngle + (angle / 2);

                        if (angle >= minAngle && valueBlock.ActualWidth + extraSpace < _PieRadius)
                        {
                            Size s = new Size(double.PositiveInfinity, double.PositiveInfinity);
                            valueBlock.Measure(s);

                            double textWidth = valueBlock.ActualWidth;
                            double textHeight = valueBlock.ActualHeight;

                            ChartContentCanvas.Children.Add(valueBlock);

                            // When a slice's middle lies in the left half, its text is turned an
                            // extra 180 degrees so it does not read upside down. It starts
                            // extraSpace inside the rim at 9 o'clock and is swung about the pie
                            // centre.
                            if (middleAngle >= System.Math.PI / 2 && middleAngle < System.Math.PI * 3 / 2)
                            {
                                double rotTranslation = extraSpace - _PieRadius;
                                double rotTooffset = textHeight / 2;
                                // CenterX is R minus extraSpace, which from the block's left edge
                                // lands exactly on the pie centre, so the rotation pivots there.
                                valueBlock.RenderTransform = new RotateTransform() { Angle = (180 + middleAngle * 180 / System.Math.PI), CenterX = -rotTranslation, CenterY = textHeight / 2 };
                                Canvas.SetLeft(valueBlock, _PieCenter.X + rotTranslation);
                                Canvas.SetTop(valueBlock, _PieCenter.Y - rotTooffset);
                            }
                            else
                            {
                                // In the right half, the text's right end sits extraSpace inside
                                // the rim at 3 o'clock. CenterX again maps the pivot onto the pie
                                // centre before rotating by the middle angle.
                                double rotTooffset = _PieRadius - textWidth - extraSpace;
                                double top = textHeight / 2;
                                valueBlock.RenderTransform = new RotateTransform() { Angle = (middleAngle * 180 / System.Math.PI), CenterX = -rotTooffset, CenterY = textHeight / 2 };
                                Canvas.SetLeft(valueBlock, _PieCenter.X + rotTooffset);
                                Canvas.SetTop(valueBlock, _PieCenter.Y - top);
                            }
                        }
                    }

                    startAngle = endAngle;
                }
                valIndex++;
            }

        }

        /// <summary>
        /// Builds a closed wedge: from the centre, a line to the start point, a clockwise arc of
        /// the pie radius to the end point, and a line back to the centre.
        /// </summary>
        Path CreatePiePiece(double startAngle, double endAngle)
        {
            Point startPt = PointFromAngle(startAngle);
            Point endPt = PointFromAngle(endAngle);

            double extendedAngle = endAngle - startAngle;

            PathSegmentCollection segments = new PathSegmentCollection();
            segments.Add(new LineSegment() { Point = startPt });
            // IsLargeArc picks the longer of the two possible arcs between the points, which a
            // slice needs once it sweeps more than π.
            segments.Add(new ArcSegment()
            {
                Point = endPt,
                IsLargeArc = extendedAngle > System.Math.PI,
                SweepDirection = SweepDirection.Clockwise,
                Size = new Size(_PieRadius, _PieRadius),
            });
            segments.Add(new LineSegment() { Point = _PieCenter });

            PathFigureCollection figures = new PathFigureCollection();
            figures.Add(new PathFigure()
            {
                IsClosed = true,
                IsFilled = true,
                StartPoint = _PieCenter,
                Segments = segments,
            });

            Path result = new Path();
            result.Data = new PathGeometry() { Figures = figures };
            result.Tapped += OnItemClick;
            return result;
        }

        void OnItemClick(object sender, TappedRoutedEventArgs args)
        {
            // Only unhandled taps on elements tagged by ArrangeChart are processed, and marking
            // them handled stops the same tap from being processed again further up.
            if (!args.Handled &&
                sender is FrameworkElement element &&
                element.Tag is ChartItemEventArgs evArgs)
            {
                evArgs.MousePosition = args.GetPosition(this);
                SelectElement(element, evArgs);
                args.Handled = true;
            }
        }

        /// <summary>
        /// Screen y grows downward, so angle 0 gives (cx + R, cy) and π/2 gives (cx, cy + R),
        /// straight below the centre. Increasing angles therefore run clockwise, matching the arc
        /// direction.
        /// </summary>
        Point PointFromAngle(double angle)
        {
            return new Point(
                _PieCenter.X + _PieRadius * System.Math.Cos(angle),
                _PieCenter.Y + _PieRadius * System.Math.Sin(angle));
        }
    }
}
