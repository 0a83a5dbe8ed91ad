/*
 * Lays out and draws one chart axis (its line, ticks, grid lines, title and labels) as WinUI
 * shapes placed on the owning chart's canvas. The chart calls Initialize first, then Arrange to
 * fix the axis's pixel span and pick the value-to-pixel mapping, then a Measure method to find how
 * much room the axis needs across itself, and finally a Create method to add its elements.
 * MeasureValueLegend and MeasureLabelsLegend handle numeric value axes and category axes. Both can
 * widen the step, wrap, rotate or shorten labels, or hide them for the current pass. The Step
 * getter caches its automatic value in _CalculatedStep, which the measure methods reset so each
 * layout pass recomputes it.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using static Renvaren.UI.WindowsRT.Platform;
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Microsoft.UI.Xaml.Media.Animation;

namespace Renvaren.Controls.Charts
{

    /// <summary>
    /// This class represents an axis of chart. Values can be displayed as text labels or as lines. Does not have width or height properties.
    /// Every axis can display its title that can be formatted only text size and brush. Update of this property does not flush chart, need
    /// to call the chart Invalidate method.
    /// </summary>
    /// <example>
    /// <code n="Axis">
    /// this.pieChart.CategoryAxis.LineStroke = new SolidColorBrush(Colors.Black);
    /// this.pieChart.CategoryAxis.Title = "Categories";
    /// </code>
    /// </example>
    public class Axis
    {
        /// <summary>
        /// The axis line. It is created once, and each Create method sets its end points and adds
        /// it back to the chart's children.
        /// </summary>
        internal Line _Line;
        internal BaseChart _Chart;
        private AxisLabels _DataLabels;
        private bool _Horizontal;
        /// <summary>
        /// NaN means the step is automatic. Any other value is returned by Step as is.
        /// </summary>
        private double _Step = double.NaN;
        /// <summary>
        /// Cache for the automatic step. The measure methods set it back to NaN at the start of
        /// each pass, and it may be doubled there when labels need more room.
        /// </summary>
        private double _CalculatedStep = double.NaN;
        /// <summary>
        /// Pixel positions of the two ends of the axis along its direction. Arrange always stores
        /// them so that _Min &lt;= _Max, whichever way the values run.
        /// </summary>
        private double _Min, _Max;
        /// <summary>
        /// Used to get the extent of a label rotated by 45 degrees: a box w wide and h high takes
        /// (w + h) / √2 of vertical space.
        /// </summary>
        private const float _Sqrt2 = 1.41421354f; // Math.Sqrt(2);
        private string _Title;
        private Brush _TitleForeground;
        private double _TitleTextSize = 16;
        private double _TickSize = 4.0;
        /// <summary>
        /// Maps a chart value to a pixel coordinate along the axis. It is null until Arrange
        /// assigns it, so the value legend and grid lines must not be created before Arrange.
        /// </summary>
        internal Func<double, double> ValueToPos;

        #region public methods

        /// <summary>
        /// Constructor.
        /// </summary>
        public Axis()
        {
            _Line = new Line();
            _Line.Stroke = AppStyle.BlackColor;
            _Line.StrokeThickness = 1;
        }

        internal void Initialize(BaseChart chart, bool horizontal)
        {
            _Chart = chart;
            _Horizontal = horizontal;
            // Z-index 100 keeps the axis line above lower chart content. Grid lines use 1000.
            Canvas.SetZIndex(_Line, 100);
            // Labels may already exist if DataLabels was read before the axis was attached, when
            // they were built with a null chart. They are re-initialized with the real chart here.
            if (_DataLabels != null)
            {
                _DataLabels.Initialize(chart);
            }
        }

        /// <summary>
        /// Data labels display formatting of the axis labels. Returns an AxisLabels class.
        /// </summary>
        public AxisLabels DataLabels
        {
            get
            {
                // Created on first use with whatever chart is attached at that moment, which may
                // be null before Initialize.
                if (_DataLabels == null)
                {
                    _DataLabels = new AxisLabels(_Chart);
                }
                return _DataLabels;
            }
        }

        /// <summary>
        /// Axis title. Default is null.
        /// </summary>
        public string Title
        {
            get
            {
                return _Title;
            }
            set
            {
                _Title = value;
                // Only marks the chart dirty when the axis is attached. Before Initialize the
                // value is just stored.
                if (_Chart != null)
                {
                    _Chart.SetDirty();
                }
            }
        }

        /// <summary>
        /// Text color of axis title. Default is black.
        /// </summary>
        public Brush TitleForeground
        {
            get
            {
                // Falls back to the style's black brush and stores it, so later reads return the
                // same brush.
                if (_TitleForeground == null)
                {
                    return _TitleForeground = AppStyle.BlackColor;
                }
                return _TitleForeground;
            }
            set
            {
                _TitleForeground = value;
                if (_Chart != null)
                {
                    _Chart.SetDirty();
                }
            }
        }

        /// <summary>
        /// Text size of axis title. Default is 16.
        /// </summary>
        public double TitleTextSize
        {
            get { return _TitleTextSize; }
            set
            {
                _TitleTextSize = value;
                if (_Chart != null)
                {
                    _Chart.SetDirty();
                }
            }
        }

        /// <summary>
        /// Stroke of axis line. Default is black.
        /// </summary>
        /// <remarks>
        /// If this property is modified, it is necessary to call the Invalidate method of the chart.
        /// </remarks>
        public Brush LineStroke
        {
            // Writes straight to the line without calling SetDirty, unlike Title or TickSize.
            get { return _Line.Stroke; }
            set { _Line.Stroke = value; }
        }

        /// <summary>
        /// Thickness of axis line. Default is 1.
        /// </summary>
        /// <remarks>
        /// If this property is modified, it is necessary to call the Invalidate method of the chart.
        /// </remarks>
        public double LineStrokeThickness
        {
            get { return _Line.StrokeThickness; }
            set { _Line.StrokeThickness = value; }
        }

        /// <summary>
        /// Size of ticks locating the category centers. Default is 4.
        /// </summary>
        public double TickSize
        {
            get
            {
                return _TickSize;
            }
            set
            {
                _TickSize = value;
                if (_Chart != null)
                {
                    _Chart.SetDirty();
                }
            }
        }

        /// <summary>
        /// Visibility of line on an axis. The axis is considered as visible if it is less than Visibility.Hidden.
        /// To make the axis title or the axis labels visible, use the DataLabels.Visibility property.
        /// </summary>
        /// <remarks>
        /// If this property is modified, it is necessary to call the Invalidate method of the chart.
        /// </remarks>
        /// <example>
        /// <code n="AxisVisibility">
        /// this.pieChart.CategoryAxis.Visibility = Visibility.Collapsed;
        /// </code>
        /// </example>
        public Visibility Visibility
        {
            // Reads and writes the line's own Visibility. Every measure and create method draws
            // nothing unless it is Visible.
            get { return _Line.Visibility; }
            set
            {
                _Line.Visibility = value;
                if (_Chart != null)
                {
                    _Chart.SetDirty();
                }
            }
        }

        internal double Size
        {
            get
            {
                // Pixel length of the axis. Example: after Arrange(50, 350), or Arrange(350, 50),
                // it is 300.
                return _Max - _Min;
            }
        }

        /// <summary>
        /// Step of charts value axis. Default is auto (NaN).
        /// If non-NaN value is used the CalculateValueStep method is used for its calculation.
        /// </summary>
        /// <example>
        /// <code n="AxisStep">
        /// this.barChart.ValueAxis.Step = 20;
        /// </code>
        /// </example>
        public double Step
        {
            get
            {
                // The automatic step comes from CalculateValueStep, which caches it, so repeated
                // reads in one pass return the same value.
                if (double.IsNaN(_Step))
                {
                    return CalculateValueStep();
                }
                else
                {
                    return _Step;
                }
            }
            set
            {
                _Step = value;
                if (_Chart != null)
                {
                    _Chart.SetDirty();
                }
            }
        }

        #endregion

        #region internal methods

        internal void Arrange(double minValuePos, double maxValuePos)
        {
            double difference;

            // Sorts the two pixel ends. If the value minimum sits at the smaller coordinate the
            // mapping runs forward; otherwise backward, as on a vertical axis whose values grow
            // upward.
            if (minValuePos < maxValuePos)
            {
                _Min = minValuePos;
                _Max = maxValuePos;
                ValueToPos = ValueToPosForward;
            }
            else
            {
                _Min = maxValuePos;
                _Max = minValuePos;
                ValueToPos = ValueToPosBackward;
            }

            difference = _Chart.ValuesDifference;

            // With no value range, every value maps to the middle of the axis. This avoids
            // dividing by zero in the forward and backward mappings.
            if (difference == 0)
            {
                ValueToPos = (v) => (_Min + _Max) / 2;
            }
        }

        private void Reset()
        {
            this.DataLabels.Reset();
            // Clears the label state, then removes every Line in the chart's children. That
            // includes lines from other axes and grid lines, not just this axis's own. The loop
            // walks backwards so RemoveAt does not shift the indices still to be visited.
            var children = _Chart.Children;
            for (int i = children.Count - 1; i >= 0; --i)
            {
                if (children[i] as Line != null)
                {
                    children.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Returns the thickness a value axis needs across its direction: line thickness, plus
        /// title height, plus room for labels. As side effects it may set the label line count and
        /// rotation, hide the labels for this pass, or double the automatic step.
        /// </summary>
        internal double MeasureValueLegend(Rect chartArea)
        {
            double maxPos = 0.0, labelsPos = 0.0;

            double labelWidth, labelMargin = 0.0;

            Reset();

            if (Visibility == Visibility.Visible)
            {
                labelMargin = DataLabels.Padding;
                _CalculatedStep = double.NaN;
                double min = _Chart.MinValue;
                double max = _Chart.MaxValue;

                // C# % keeps the dividend's sign, so both ends are truncated toward zero to a
                // multiple of Step. With step 5, 7 becomes 5 and -7 becomes -5. Labels for these
                // two values are measured to estimate the widest label.
                min -= min % Step;
                max -= max % Step;

                Size size = DataLabels.CalculateMaxSize(new string[] { _Chart.GetValueText(null, min), _Chart.GetValueText(null, max) });

                double axisLength = _Horizontal ? chartArea.Width : chartArea.Height;
                double pos = 0;
                if (_Chart.ValuesDifference > 0)
                {
                    // Pixel distance between two labelled values. Example: Step 10, axis length
                    // 300, value range 100 gives 30 px. When the range is not positive, pos stays
                    // 0.
                    double step = (double)(Step * axisLength / _Chart.ValuesDifference);
                    pos = step;

                    // Space for data labels is not enough
                    if (pos < 1.5 * size.Height && DataLabels.Visibility == Visibility.Visible)
                    {
                        // Increase the step of values until there is enough space for labels
                        _CalculatedStep = Step;
                        // Each round doubles both the value step and its pixel spacing until
                        // spacing reaches 1.5 label heights. Example: 30 px against 24 px labels
                        // (36 needed) ends after one round at step 20 and 60 px. Because
                        // _CalculatedStep is no longer NaN, later reads of an automatic Step
                        // return the doubled value.
                        do
                        {
                            // If fewer than three steps would fit in the value range, the labels
                            // are hidden for this pass instead of being widened further.
                            if (_Chart.ValuesDifference / _CalculatedStep < 3)
                            {
                                DataLabels._MayBeVisible = false;
                                break;
                            }
                            _CalculatedStep *= 2;
                            pos *= 2;
                        } while (pos < 1.5 * size.Height);
                    }
                }

                // Height of lines
                maxPos = this.LineStrokeThickness + MeasureTitle();

                if (DataLabels.Visibility == Visibility.Visible)
                {
                    DataLabels.LabelLines = 1;
                    if (_Horizontal)
                    {
                        // Height of label text
                        labelWidth = size.Width;
                        // Labels that fit in one step take one text row. Labels up to two steps
                        // wide take two rows. Wider ones are rotated.
                        if (labelWidth <= pos)
                        {
                            labelsPos += size.Height + labelMargin;
                        }
                        else if (labelWidth <= 2.0 * pos)
                        {
                            DataLabels.LabelLines += 1;
                            labelsPos += 2 * (size.Height + labelMargin);
                        }
                        else
                        {
                            // Example: 60×20 labels rotated take (60 + 20) / 1.414 ≈ 56.6 px. Here
                            // the limit is a third of the chart height, not the step.
                            var rotatedHeight = (labelWidth / _Sqrt2) + (size.Height / _Sqrt2);
                            pos = chartArea.Height / 3;
                            if (rotatedHeight > pos)
                            {
                                DataLabels._MayBeVisible = false;
                            }
                            else
                            {
                                DataLabels.RotateLabels = true;
                                labelsPos += rotatedHeight + labelMargin;
                            }
                        }
                    }
                    else
                    {
                        labelsPos += size.Width + labelMargin;
                    }
                    // If line, title and labels together exceed the axis length, the labels are
                    // dropped and only line and title space is returned.
                    if (maxPos + labelsPos > axisLength)
                    {
                        DataLabels._MayBeVisible = false;
                        labelsPos = 0;
                    }
                }
            }
            return maxPos + labelsPos;
        }

        // the axis is aligned with the labels, that cannot be null
        internal double MeasureLabelsLegend(string[] labels, double chartWidth, double chartHeight)
        {
            double rotatedHeight, pos;
            int len, padding;
            Size size;

            // Category counterpart of MeasureValueLegend. It measures the given labels and returns
            // the thickness needed across the axis, possibly wrapping, rotating or shortening them
            // through RestrictedLabelLen.
            double labelMargin = 0.0, maxPos = 0.0, labelsPos = 0.0;

            Reset();

            if (Visibility == Visibility.Visible)
            {
                labelMargin = DataLabels.Padding;

                // Height of lines
                maxPos = this.LineStrokeThickness + MeasureTitle();
                _CalculatedStep = double.NaN;

                if (labels != null && labels.Length != 0)
                {
                    // Height of label text
                    size = DataLabels.CalculateMaxSize(labels);
                    double axisLen = _Horizontal ? chartWidth : chartHeight;
                    // Labels are hidden when their count times one text height reaches the axis
                    // length, that is, when there is less than one line of height per label.
                    if (labels.Length * size.Height >= axisLen)
                    {
                        DataLabels._MayBeVisible = false;
                    }

                    if (DataLabels.Visibility == Visibility.Visible)
                    {
                        if (_Horizontal)
                        {
                            // Each category gets an equal share of the chart width. Example: 400
                            // px and 8 labels give 50 px per label.
                            pos = chartWidth / labels.Length;
                            DataLabels.LabelLines = 1;

                            if (size.Width <= pos)
                            {
                                labelsPos += size.Height + labelMargin;
                            }
                            else if (size.Width <= 2.0 * pos)
                            {
                                DataLabels.LabelLines += 1;
                                labelsPos += 2 * (size.Height + labelMargin);
                            }
                            else
                            {
                                rotatedHeight = (size.Width / _Sqrt2) + (size.Height / _Sqrt2);
                                // A rotated label may take neither more than one category's width
                                // nor more than a third of the chart height.
                                pos = Math.Min(pos, chartHeight / 3);
                                if (rotatedHeight > pos)
                                {
                                    // diff is the text width whose rotated extent equals pos,
                                    // since (w + h) / √2 = pos gives w = pos·√2 − h. The character
                                    // count is scaled in proportion. Example: pos 50 and h 20 give
                                    // diff ≈ 50.7. With a 20-character label 120 px wide, that
                                    // gives 8 characters, then 5 after removing three more.
                                    double diff = pos * _Sqrt2 - size.Height;
                                    len = (int)(DataLabels.GetMaxLength(labels) * diff / size.Width);
                                    len -= 3;

                                    // Fewer than three remaining characters hide the labels for
                                    // this pass through _MayBeVisible, not the public Visibility.
                                    if (len < 3)
                                    {
                                        DataLabels._MayBeVisible = false;
                                    }
                                    else
                                    {
                                        // Labels are re-measured at the shortened length, and the
                                        // rotated height is recomputed from the new size.
                                        DataLabels.RestrictedLabelLen = len;
                                        size = DataLabels.CalculateMaxSize(labels);
                                        rotatedHeight = (size.Width / _Sqrt2) + (size.Height / _Sqrt2);
                                        DataLabels.RotateLabels = true;
                                        labelsPos += rotatedHeight + labelMargin;
                                    }
                                }
                                else
                                {
                                    DataLabels.RotateLabels = true;
                                    labelsPos += rotatedHeight + labelMargin;
                                }
                            }
                        }
                        else // vertical labels
                        {
                            // Vertical category labels may take at most a quarter of the chart
                            // width. Example: 200 px labels of 30 characters in a 400 px chart are
                            // cut to 30 × 100 / 200 = 15 characters.
                            pos = chartWidth / 4; // foresee maximal label width
                            if (size.Width > pos)
                            {
                                padding = DataLabels.GetMaxLength(labels);
                                DataLabels.RestrictedLabelLen = (int)(padding * pos / size.Width);
                                size = DataLabels.CalculateMaxSize(labels);
                            }
                            labelsPos += size.Width + labelMargin;
                        }

                        // Same final check as the value axis: labels that do not fit with the line
                        // and title are dropped for this pass.
                        if (maxPos + labelsPos > axisLen)
                        {
                            DataLabels._MayBeVisible = false;
                            labelsPos = 0;
                        }
                    }
                }
            }
            return maxPos + labelsPos;
        }

        // surely there are 'length' of non-null labels
        internal void CreateHorizontalLabels(string[] labels, double xStart, double xStep, double y0, double bottom, double labelShift)
        {
            // Stacks the labels and then the title into the label canvas, anchors that canvas to
            // the bottom edge, and draws the line at y0 only if y0 is not below the top of that
            // stack.
            if (Visibility == Visibility.Visible)
            {
                double labelsHeight = 0;
                // labels
                if (DataLabels.Visibility == Visibility.Visible)
                {
                    if (labels != null && labels.Length != 0)
                    {
                        // The returned label height becomes the vertical offset at which the title
                        // is placed.
                        labelsHeight += DataLabels.CreateHorizontalLabels(labels, xStart + labelShift, xStep);
                    }
                }

                // to decrease the dimension if the problem occurs
                labelsHeight += CreateTitle(new Rect(_Min, labelsHeight, _Max - _Min, labelsHeight));

                // The label canvas is pinned so that its content ends exactly at bottom.
                Canvas.SetTop(DataLabels.LabelCanvas, bottom - labelsHeight);

                // When y0 falls inside the label block, neither the line nor its ticks are drawn.
                // The labels and title still are.
                if (y0 <= bottom - labelsHeight)
                {
                    _Line.X1 = _Min;
                    _Line.X2 = _Max;
                    _Line.Y1 = _Line.Y2 = y0;
                    _Chart.Children.Add(_Line);

                    if (_TickSize > 0)
                    {
                        // Ticks start from xStart, the first category position, and are spaced by
                        // one category width.
                        CreateTicks(y0, xStep, xStart);
                    }
                }
            }
        }

        // surely there are 'length' of non-null labels
        internal void CreateVerticalLabels(string[] labels, double yStart, double yStep, double x0, double left, double labelShift)
        {
            // Draws the line at x0 over the whole axis span, plus its ticks. It then places a
            // rotated title in the strip between left and x0, and puts the labels to the right of
            // that title.
            if (Visibility == Visibility.Visible)
            {
                _Line.X1 = _Line.X2 = x0;
                _Line.Y1 = _Min;
                _Line.Y2 = _Max;
                _Chart.Children.Add(_Line);

                if (_TickSize > 0)
                {
                    CreateTicks(x0, yStep, yStart);
                }

                // The title's returned height is passed on as the x offset of the labels inside
                // the label canvas, so labels sit beside the rotated title.
                double titleHeight = CreateTitle(new Rect(0.0, _Min, x0 - left, _Max - _Min));

                if (DataLabels.Visibility == Visibility.Visible)
                {
                    if (labels != null && labels.Length != 0)
                    {
                        Canvas.SetLeft(DataLabels.LabelCanvas, left);
                        DataLabels.CreateVerticalLabels(labels, titleHeight, yStart + labelShift, yStep, false);
                    }
                }
            }
        }

        // value labels
        internal void CreateValueLegend(Rect r)
        {
            if (Visibility == Visibility.Visible)
            {
                // Draws the numeric axis inside r. A horizontal axis runs along r.Top with labels
                // below; a vertical axis runs along r.Right with labels to its left. The line is
                // added to the chart last.
                double minValue = _Chart.MinValue, maxValue = _Chart.MaxValue;

                var step = Step;
                // First labelled value: truncated toward zero to a multiple of step, then moved
                // one step up when the minimum is positive. Example: min 7, step 5 gives 10. Min
                // -7 gives -5, with no extra step.
                var valuesStart = minValue - (minValue % step);
                if (minValue > 0)
                {
                    valuesStart += step; // first value on axis will be > 0 or at least >= 0
                }
                float stepPos; // position of a Step distance
                if (_Chart.ValuesDifference == 0)
                {
                    stepPos = 0;
                }
                else
                {
                    // Pixel length of one step, or 0 when the chart has no value range.
                    stepPos = (float)(step * Size / _Chart.ValuesDifference);
                }
                // Ticks are phased from the pixel of value 0 so that one lands on zero when zero
                // lies on the axis.
                float zeroPos = (float)ValueToPos.Invoke(0);

                if (_Horizontal)
                {
                    // line
                    _Line.X1 = _Min;
                    _Line.X2 = _Max;
                    _Line.Y1 = _Line.Y2 = r.Top;

                    if (_TickSize > 0)
                    {
                        CreateTicks(r.Top, stepPos, zeroPos);
                    }

                    double labelsHeight = 0;

                    // data labels
                    if (DataLabels.Visibility == Visibility.Visible)
                    {
                        List<string> strLabels = new List<string>();
                        // One label per step from valuesStart up to maxValue inclusive.
                        // CreateGridLines uses the same values, so grid lines line up with these
                        // labels.
                        for (double value = valuesStart; value <= maxValue; value += step)
                        {
                            var label = _Chart.GetValueText(null, value);
                            strLabels.Add(label);
                        }

                        // data labels hide if there is not enough space
                        labelsHeight += DataLabels.CreateHorizontalLabels(strLabels.ToArray(), ValueToPos.Invoke(valuesStart), stepPos);
                    }

                    // to decrease the dimension if the problem occurs
                    labelsHeight += CreateTitle(new Rect(_Min, labelsHeight, _Max - _Min, labelsHeight));

                    Canvas.SetTop(DataLabels.LabelCanvas, r.Bottom - labelsHeight);
                }
                else
                {
                    _Line.Y1 = _Min;
                    _Line.Y2 = _Max;
                    _Line.X1 = _Line.X2 = r.Right;

                    if (_TickSize > 0)
                    {
                        CreateTicks(r.Right, stepPos, zeroPos);
                    }

                    CreateTitle(new Rect(0.0, _Min, r.Width - DataLabels.Padding, _Max - _Min));

                    if (DataLabels.Visibility == Visibility.Visible)
                    {
                        List<string> strLabels = new List<string>();
                        for (double value = valuesStart; value <= maxValue; value += step)
                        {
                            var label = _Chart.GetValueText(null, value);
                            strLabels.Add(label);
                        }

                        // The vertical labels receive the pixel step negated, while the horizontal
                        // branch passes it unchanged.
                        DataLabels.CreateVerticalLabels(strLabels.ToArray(), r.Width, ValueToPos.Invoke(valuesStart), -stepPos, true);

                        Canvas.SetLeft(DataLabels.LabelCanvas, r.Left);
                    }
                }
                // Added only after both branches have set the line's end points.
                _Chart.Children.Add(_Line);
            }
        }

        internal void CreateGridLines(Rect r)
        {
            Line line;
            var brush = this._Chart.GridStroke;
            double thickness = this._Chart.GridStrokeThickness;

            // No grid lines without a positive thickness and a brush.
            if (thickness <= 0 || brush == null)
            {
                return;
            }

            double step = Step;
            double minValue = this._Chart.MinValue, maxValue = this._Chart.MaxValue;

            // Uses the same start rule as CreateValueLegend so each grid line matches a value
            // label.
            double valuesStart = minValue - (minValue % step);

            if (minValue > 0)
            {
                valuesStart += step; // first value on axis will be > 0 or at least >= 0
            }

            double position, pos;

            if (_Horizontal)
            {
                position = valuesStart;
                while (position <= maxValue)
                {
                    pos = ValueToPos.Invoke(position);
                    line = new Line() { X1 = pos, Y1 = r.Top, X2 = pos, Y2 = r.Bottom };
                    line.Stroke = brush;
                    line.StrokeThickness = thickness;
                    // Z-index 1000 puts grid lines above the axis line, which uses 100.
                    line.SetValue(Canvas.ZIndexProperty, 1000);
                    _Chart.Children.Add(line);
                    position += step;
                }
            }
            else
            {
                position = valuesStart;
                while (position <= maxValue)
                {
                    pos = ValueToPos.Invoke(position);
                    line = new Line() { X1 = r.Left, Y1 = pos, X2 = r.Right, Y2 = pos };
                    line.Stroke = brush;
                    line.StrokeThickness = thickness;
                    line.SetValue(Canvas.ZIndexProperty, 1000);
                    _Chart.Children.Add(line);
                    position += step;
                }
            }
        }

        #endregion

        // ASSUME: _Min le _Max, i.e. forward axis
        private double ValueToPosForward(double value)
        {
            // Linear mapping. Example: _Min 50, _Max 350, MinValue 0, range 100; value 25 gives 50
            // + 25 × 3 = 125.
            return _Min + (value - _Chart.MinValue) * Size / _Chart.ValuesDifference;
        }

        // ASSUME: _Min le _Max, i.e. backward axis
        private double ValueToPosBackward(double value)
        {
            // Mirror of the forward mapping: with the same numbers, value 25 gives 350 − 75 = 275.
            return _Max - (value - _Chart.MinValue) * Size / _Chart.ValuesDifference;
        }

        /// <summary>
        /// Adds one tick every step pixels from near _Min up to _Max. Each tick spans TickSize on
        /// both sides of axisPos and uses the axis line's stroke and thickness.
        /// </summary>
        private void CreateTicks(double axisPos, double step, double zeroPos)
        {
            Line tick;
            // The first tick is the position at or after _Min that lies a whole number of steps
            // from zeroPos. Example: _Min 50, zeroPos 125, step 30 gives 50 + (75 % 30) = 65, so
            // ticks fall at 65, 95, 125 and onward.
            Brush stroke = this.LineStroke;
            //Create tick
            double startingPos = _Min + ((zeroPos - _Min) % step);

            if (_Horizontal)
            {
                for (double pos = startingPos; pos <= _Max; pos += step)
                {
                    tick = new Line() { X1 = pos, X2 = pos, Y1 = axisPos - _TickSize, Y2 = axisPos + _TickSize };
                    tick.Stroke = stroke;
                    tick.StrokeThickness = LineStrokeThickness;
                    _Chart.Children.Add(tick);
                }
            }
            else
            {
                for (double pos = startingPos; pos <= _Max; pos += step)
                {
                    tick = new Line() { Y1 = pos, Y2 = pos, X1 = axisPos - _TickSize, X2 = axisPos + _TickSize };
                    tick.Stroke = stroke;
                    tick.StrokeThickness = LineStrokeThickness;
                    _Chart.Children.Add(tick);
                }
            }
        }

        private double MeasureTitle()
        {
            // No title means no space is reserved for it.
            if (string.IsNullOrEmpty(_Title))
            {
                return 0.0;
            }

            double labelMargin = DataLabels.Padding;
            var tb = new TextBlock() { Text = _Title, FontSize = _TitleTextSize };
            tb.Measure(new Size(float.PositiveInfinity, float.PositiveInfinity));
            // The title is measured unconstrained, and the label padding is added as its margin.
            return tb.ActualHeight + labelMargin;
        }

        // r - rectangle for axis on which title is displayed
        private double CreateTitle(Rect r)
        {
            var canvas = this.DataLabels.LabelCanvas;
            // Titles are added to the label canvas, not to the chart, so they move with the labels
            // when the canvas is positioned. The return value is the space consumed: height plus
            // padding, or 0 with no title.
            if (!string.IsNullOrEmpty(_Title))
            {
                // create title
                var title = new TextBlock() { Text = _Title, FontSize = _TitleTextSize, Foreground = TitleForeground };
                title.Measure(new Size(float.PositiveInfinity, float.PositiveInfinity));
                double width = title.ActualWidth;
                double height;
                height = title.ActualHeight;
                double labelMargin = DataLabels.Padding;

                if (_Horizontal)
                {
                    canvas.Children.Add(title);
                    // A title wider than the axis is left-aligned and given MaxWidth so it cannot
                    // run past the axis. Otherwise it is centred within r.
                    if (width > r.Width)
                    {
                        Canvas.SetLeft(title, r.Left);
                        title.MaxWidth = r.Width;
                    }
                    else
                    {
                        Canvas.SetLeft(title, r.Left + (r.Width - width) / 2);
                    }
                    Canvas.SetTop(title, r.Top + labelMargin);
                }
                else
                {
                    if (width > r.Height)
                    {
                        title.MaxWidth = width = r.Height;
                    }

                    // For a vertical axis the width is capped to the axis height, and the text is
                    // turned −90° about its top centre. The left offset of −width/2 puts that
                    // centre on the canvas edge, and the top is set to centre the title on r.
                    title.RenderTransform = new RotateTransform { Angle = -90, CenterX = width / 2, CenterY = 0 };
                    canvas.Children.Add(title);
                    Canvas.SetLeft(title, -width / 2);
                    Canvas.SetTop(title, r.Top + (r.Height - height) / 2);
                }
                return height + labelMargin;
            }
            return 0.0;
        }

        private double CalculateValueStep()
        {
            // Computed only when nothing is cached and a chart is attached. Otherwise the cached
            // value is returned, NaN if none.
            if (double.IsNaN(_CalculatedStep) && _Chart != null)
            {
                double diff = _Chart.MaxValue - _Chart.MinValue;

                // Largest power of ten not above the range, so val falls in [1, 10).
                _CalculatedStep = Math.Pow(10, Math.Floor(Math.Log10(diff)));
                double val = diff / _CalculatedStep;

                // Small ratios get a finer step. Range 100 gives step 10, range 180 gives 20,
                // range 250 gives 50, and range 700 stays at 100.
                if (val <= 3)
                {
                    if (val <= 1)
                    {
                        _CalculatedStep /= 10;
                    }
                    else if (val <= 2)
                    {
                        _CalculatedStep /= 5;
                    }
                    else
                    {
                        _CalculatedStep /= 2;
                    }
                }
                else if (val > 20)
                {
                    _CalculatedStep *= 2;
                }
            }
            return _CalculatedStep;
        }
    }
}
