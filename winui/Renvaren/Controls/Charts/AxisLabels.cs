/*
 * Measures and positions a chart's axis label text blocks on their own canvas, which is added to
 * the chart's children. CreateHorizontalLabels and CreateVerticalLabels both start with
 * CalculateMaxSize. That method truncates each string to MaxLabelLen, builds and measures one
 * TextBlock per string, and caches the blocks along with the largest width and height. The cache
 * is reused whenever the new array has the same length, so Reset must run before different texts
 * or length limits can take effect.
 */
using static Renvaren.UI.WindowsRT.Platform;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace Renvaren.Controls.Charts
{
    public class AxisLabels
    {
        private Canvas _LabelCanvas;
        private BaseChart _Chart;
        private bool _RotateLabels;
        private Brush _Foreground;
        private double _Padding = 8.0;
        private TextBlock[] _Labels;
        private Size _MaxSize;
        /// <summary>
        /// Row count for staggered horizontal labels. It is used as a modulus in non-rotated
        /// layout, so a value of zero there throws DivideByZeroException.
        /// </summary>
        private int _labelLines = -1;
        private int _maxLabelLen = int.MaxValue;
        private int _RestrictedLabelLen = int.MaxValue;
        /// <summary>
        /// When false, the Visibility getter reports Collapsed no matter what the canvas itself
        /// shows.
        /// </summary>
        internal bool _MayBeVisible = true;
        private double _FontSize = 13.0;

        internal AxisLabels(BaseChart chart)
        {
            _LabelCanvas = new Canvas { };
            // A z-index of 101 draws the labels above chart children that have a lower z-index.
            Canvas.SetZIndex(_LabelCanvas, 101);
            if (chart != null)
            {
                Initialize(chart);
            }
        }

        internal void Initialize(BaseChart chart)
        {
            _Chart = chart;
            chart.Children.Add(_LabelCanvas);
        }

        public Visibility Visibility
        {
            get
            {
                if (_MayBeVisible)
                {
                    return _LabelCanvas == null ? Visibility.Collapsed : _LabelCanvas.Visibility;
                }
                return Visibility.Collapsed;
            }
            set { if (_LabelCanvas != null && value != _LabelCanvas.Visibility) _LabelCanvas.Visibility = value; }
        }
        public double Padding
        {
            get { return _Padding; }
            set { _Padding = value; if (_Chart != null) _Chart.SetDirty(); }
        }
        internal int LabelLines { get { return _labelLines; } set { _labelLines = value; } }
        /// <summary>
        /// The effective limit is the smaller of the two values; for example, a limit of 20 with a
        /// restriction of 10 gives 10.
        /// </summary>
        internal int MaxLabelLen { get { return Math.Min(_maxLabelLen, _RestrictedLabelLen); } set { _maxLabelLen = value; } }
        internal int RestrictedLabelLen
        {
            get { return _RestrictedLabelLen; }
            // Reset sets _RestrictedLabelLen back to int.MaxValue, so the new value must be
            // assigned after it, not before.
            set { if (_RestrictedLabelLen != value) { Reset(); _RestrictedLabelLen = value; } }
        }

        internal bool RotateLabels
        {
            get { return _RotateLabels; }
            set { _RotateLabels = value; }
        }
        public Brush Foreground
        {
            get { return _Foreground ??= (SolidColorBrush)AppStyle.BlackColor; }
            set { _Foreground = value; }
        }
        public double FontSize
        {
            get { return _FontSize; }
            set { _FontSize = value; if (_Chart != null) _Chart.SetDirty(); }
        }
        internal Canvas LabelCanvas { get { return _LabelCanvas; } }
        internal int GetMaxLength(string[] labels)
        {
            // Max throws on an empty array, and a null element throws when its Length is read.
            int maxLen = labels.Max(s => s.Length);
            return Math.Min(MaxLabelLen, maxLen);
        }
        internal void Reset()
        {
            if (_LabelCanvas != null)
                _LabelCanvas.Children.Clear();
            _Labels = null;
            _MaxSize = Size.Empty;
            _MayBeVisible = true;
            _RestrictedLabelLen = int.MaxValue;
            _RotateLabels = false;
        }
        internal Size CalculateMaxSize(string[] texts)
        {
            // The cache is keyed only on count, so same-length arrays with different texts return
            // the old size and the old blocks.
            if (_Labels != null && texts.Length == _Labels.Length)
                return _MaxSize;
            var foreground = Foreground;
            int lenght = MaxLabelLen;
            _MaxSize = new Size(0f, 0f);
            List<TextBlock> list = new List<TextBlock>();
            foreach (var text in texts)
            {
                // With a limit of 5, "September" becomes "Septe..."; null or empty strings become
                // empty blocks.
                var t = string.IsNullOrEmpty(text) ? string.Empty : text.Length > lenght ? text.Substring(0, lenght) + "..." : text;
                var textBlock = new TextBlock { Text = t, FontSize = _FontSize, Foreground = foreground };
                // Measuring against infinite space gives each block its natural size, which
                // ActualWidth and ActualHeight are then read from.
                textBlock.Measure(new Size(float.PositiveInfinity, float.PositiveInfinity));
                list.Add(textBlock);
                Size s = new Size(textBlock.ActualWidth, textBlock.ActualHeight);
                if (s.Width > _MaxSize.Width)
                    _MaxSize.Width = s.Width;
                if (s.Height > _MaxSize.Height)
                    _MaxSize.Height = s.Height;
            }
            _Labels = list.ToArray();
            return _MaxSize;
        }
        internal double CreateHorizontalLabels(string[] labels, double xStart, double xStep)
        {
            Size maxSize = CalculateMaxSize(labels);
            double labelHeight = maxSize.Height + _Padding;
            int len = MaxLabelLen;
            double x = xStart;
            int labelPos = 0;
            foreach (var textBlock in _Labels)
            {
                if (!_RotateLabels)
                {
                    // With two lines, the labels alternate between top 0 and top labelHeight,
                    // which keeps neighbours from overlapping.
                    Canvas.SetTop(textBlock, (labelPos++ % _labelLines) * labelHeight);
                    Canvas.SetLeft(textBlock, x - textBlock.ActualWidth / 2);
                }
                else
                {
                    Canvas.SetLeft(textBlock, x - textBlock.ActualWidth);
                    // The right edge sits at x, and the -45 degree rotation pivots about the
                    // right-middle point, so each label slants up to the left from its tick.
                    textBlock.RenderTransform = new RotateTransform { Angle = -45.0, CenterX = textBlock.ActualWidth, CenterY = textBlock.ActualHeight / 2 };
                }
                _LabelCanvas.Children.Add(textBlock);
                x += xStep;
            }
            // Returns the vertical space used. A rotated w×h box spans (w+h)/√2, so w=60 and h=16
            // gives about 53.7. Stacked rows give lines×(height+padding) with the trailing padding
            // removed.
            return _RotateLabels ? (maxSize.Width + maxSize.Height) / Math.Sqrt(2.0) : (_labelLines * labelHeight) - _Padding;
        }
        internal void CreateVerticalLabels(string[] labels, double x, double yStart, double yStep, bool rightAlign)
        {
            Size maxSize = CalculateMaxSize(labels);
            double labelHeight = maxSize.Height;
            int len = MaxLabelLen;
            var foreground = Foreground;
            double y = yStart;
            foreach (var textBlock in _Labels)
            {
                Canvas.SetTop(textBlock, y - labelHeight / 2);
                // Right-aligned labels end _Padding to the left of x, and left-aligned labels
                // start at x.
                Canvas.SetLeft(textBlock, rightAlign ? (x - _Padding - textBlock.ActualWidth) : x);
                _LabelCanvas.Children.Add(textBlock);
                y += yStep;
            }
        }
    }
}
