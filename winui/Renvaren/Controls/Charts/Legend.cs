/*
 * Lays out a chart legend as a canvas of colored boxes with text labels, filled column by column.
 * The owning chart attaches it through Initialize, calls Measure to choose column and row counts
 * and build the label TextBlocks, then calls Create to place them. Create reuses the labels
 * Measure cached, so both calls must see the same items. Measurement shortens names when space is
 * short and sets a computed collapse when nothing readable fits, which combines with the caller's
 * visibility. Style setters mark the chart dirty so it lays out again.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

using static Renvaren.UI.WindowsRT.Platform;
using Windows.Foundation;

namespace Renvaren.Controls.Charts
{
	public class Legend
	{
		/// <summary>
		/// Pairs one series' display name, with null stored as empty, and its box brush.
		/// </summary>
		internal class LegendItem
		{
			public string Name
			{
				get;
				set;
			}

			public Brush Fill
			{
				get;
				set;
			}

            public LegendItem(string name, Brush fill)
			{
                Name = name == null ? string.Empty : name;
				Fill = fill;
			}
		}

		private BaseChart _Chart;
        private Canvas _Canvas;

        private int _nColumns = 1, _nRows = int.MaxValue;
		private double _ColumnWidth;
		private Size _MaxSize;

        private Visibility _Visibility;
        private Visibility _CalcVisibility;

		private double _Padding = 8;
		private double _BoxSize = 10;
        private double _FontSize = 16;
		private Brush _TextForeground;
		private TextBlock[] _Labels;
		private int _MaxNameLen = 40;

		public Legend()
		{
			_Canvas = new Canvas();
			// Keeps the legend canvas above chart children with a lower z-index.
			Canvas.SetZIndex(_Canvas, 102);
		}

		internal void Initialize(BaseChart chart)
		{
			_Chart = chart;
			chart.Children.Add(_Canvas);
		}
		/// <summary>
		/// Visible is 0 and Collapsed is 1 in the Visibility enum, so the OR collapses the legend
		/// when either the caller's setting or the computed one is collapsed. The setter changes
		/// only the caller's part and applies it to the canvas.
		/// </summary>
		public Visibility Visibility
		{
			get
			{
				return _Visibility | _CalcVisibility;
			}
			set
			{
                if (value != _Visibility)
                    _Canvas.Visibility = _Visibility = value;
			}
		}
		public double Padding
		{
			get
			{
				return _Padding;
			}
			set
			{
				_Padding = value;
				if (_Chart != null) _Chart.SetDirty();
			}
		}
		public double BoxSize
		{
			get
			{
				return _BoxSize;
			}
			set
			{
				_BoxSize = value;
				if (_Chart != null) _Chart.SetDirty();
			}
		}
		public Brush TextForeground
		{
			get
			{
                // Defaults to AppStyle.BlackColor on first read.
                if (_TextForeground == null) _TextForeground = (SolidColorBrush)AppStyle.BlackColor;
					return _TextForeground;
			}
			set
			{
                _TextForeground = value;
				if (_Chart != null) _Chart.SetDirty();
			}
		}
		public double FontSize
		{
			get
			{
				return _FontSize;
			}
			set
			{
				_FontSize = value;
				if (_Chart != null) _Chart.SetDirty();
			}
		}

		public Brush Background
		{
			get
			{
				return _Canvas.Background;
			}
			set
			{
				_Canvas.Background = value;
			}
		}
		public int MaxNameLen
		{
			get
			{
				return _MaxNameLen;
			}
			set
			{
				_MaxNameLen = value;
				if (_Chart != null) _Chart.SetDirty();
			}
		}

		/// <summary>
		/// Chooses columns and rows for the items within r and returns the legend size, reusing a
		/// cached measurement unless Reset cleared it. Items fill one row when all fit side by
		/// side. With no room for even one full column, one column of r's width is used with
		/// shortened names. While the legend is taller than half of r, a column is added and names
		/// are shortened again; below two characters the legend collapses to zero size.
		/// </summary>
		internal void Measure(IList<LegendItem> items, Rect r, out double width, out double height)
		{
			// calculate required size
			_MaxSize = CalcMaxSize(items, _MaxNameLen);
			// Width of the labels before any shortening, kept as the reference for scaling name
			// lengths.
			double maxPossW = _MaxSize.Width;

			// Zero width means there are no items or only empty names.
			if (_MaxSize.Width == 0)
			{
				width = height = 0;
				_CalcVisibility = Microsoft.UI.Xaml.Visibility.Collapsed;
				return;
			}

            if (_MaxSize.Height < _BoxSize)
                _MaxSize.Height = _BoxSize;
            _ColumnWidth = (int)(2 * Padding + _BoxSize + _MaxSize.Width);
            _nColumns = (int)((r.Width - Padding)/ _ColumnWidth);
            if (_nColumns > items.Count)
            {
                // one row
                _nColumns = items.Count;
                _nRows = 1;
            }
            else 
            { 
                // more rows
                if (_nColumns == 0)
                {
                    _nColumns = 1;
                    _ColumnWidth = (int)(r.Width - Padding);
                    var mxlen = CalcMaxNameLength(items, maxPossW);
                    if (mxlen < 2)
                    {
                        width = height = 0;
                        _CalcVisibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                        return;
                    }
                    Reset();
                    _MaxSize = CalcMaxSize(items, mxlen);
                }
                // Ceiling division: five items in two columns need three rows.
                _nRows = (items.Count + _nColumns - 1) / _nColumns;
            }
            width = _Padding + _nColumns * _ColumnWidth;
            height = _nRows * (_Padding + _MaxSize.Height);
            while (height > r.Height / 2)
            {
                ++_nColumns;
                _ColumnWidth = r.Width / (_nColumns) - _Padding;
                _nRows = (items.Count + _nColumns - 1) / _nColumns;

                var mxlen = CalcMaxNameLength(items, maxPossW);
                if (mxlen < 2)
                {
                    width = height = 0;
                    _CalcVisibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                    return;
                }
                Reset();
                _MaxSize = CalcMaxSize(items, mxlen);

                width = _Padding + _nColumns * _ColumnWidth;
                height = _nRows * (_Padding + _MaxSize.Height);
            }
			_Canvas.Width = width;
			_Canvas.Height = height;
		}

        /// <summary>
        /// Scales the longest name length, capped at MaxNameLen, by the text room a column leaves
        /// over the full label width. Example: longest name 30 characters, 100 px of room and a 300
        /// px full width give 10 characters.
        /// </summary>
        private int CalcMaxNameLength(IList<LegendItem> items, double maxWidth)
        {
            return (int)(Math.Min(_MaxNameLen, items.Max((LegendItem item) => { return item.Name == null ? 0 : item.Name.Length; })) * (_ColumnWidth - _BoxSize - 2 * _Padding) / maxWidth);
        }

		/// <summary>
		/// Labels come from _Labels in item order, so Measure must run first. Items run down a
		/// column for _nRows rows, then the next column starts at the top.
		/// </summary>
		internal void Create(IList<LegendItem> items, Rect rect)
		{
			var children = _Canvas.Children;
			children.Clear();
            var visible = Visibility;
			_Canvas.Visibility = visible;
			if (visible == Microsoft.UI.Xaml.Visibility.Collapsed) return;

			Canvas.SetLeft(_Canvas, rect.Left);
			Canvas.SetTop(_Canvas, rect.Top);

			int row = 0, iLabel = 0;
            double x = _Padding;
            double y = 0;
			foreach (var item in items)
			{
				var box = new Rectangle() {Width = _BoxSize, Height = _BoxSize};
				box.Fill = item.Fill;
				children.Add(box);
				Canvas.SetLeft(box, x);
				// Box and label are both centred vertically within the row height.
				Canvas.SetTop(box, y + (_MaxSize.Height - _BoxSize) / 2);
				var tb = _Labels[iLabel++];
				children.Add(tb);
				Canvas.SetLeft(tb, x + _BoxSize + _Padding);
				Canvas.SetTop(tb, y + (_MaxSize.Height - tb.ActualHeight) / 2);

				y += Padding + _MaxSize.Height;
				if (++row == _nRows)
				{
                    row = 0;
                    x += _ColumnWidth;
					y = 0;
				}
			}
		}
         
        /// <summary>
        /// Drops the cached labels and the computed collapse, so the next CalcMaxSize builds labels
        /// anew.
        /// </summary>
        internal void Reset()
        {
            _Labels = null;
            _CalcVisibility = Microsoft.UI.Xaml.Visibility.Visible;
        }

		/// <summary>
		/// Builds one half-transparent TextBlock per item, cutting names longer than maxLen to
		/// maxLen - 1 characters plus two dots, and returns the largest measured width and height.
		/// While labels are cached it returns the previous _MaxSize and ignores maxLen.
		/// </summary>
		private Size CalcMaxSize(IList<LegendItem> items, int maxLen)
		{
            if (_Labels != null)
                return _MaxSize;

			Size maxSize = new Size(0.0f, 0.0f);
			List<TextBlock> textlabels = new List<TextBlock>();
			Brush fg = TextForeground;
			foreach (var item in items)
			{
				string sName = item.Name;
                var textInfo = sName.Length > maxLen ? (sName.Substring(0, maxLen - 1) + "..") : sName;
				var tb = new TextBlock { Text = textInfo, Opacity = 0.5, FontSize = _FontSize, Foreground = fg };
				textlabels.Add(tb);

                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Size size = new Size(tb.ActualWidth, tb.ActualHeight);
				if (size.Width > maxSize.Width)
					maxSize.Width = size.Width;
				if (size.Height > maxSize.Height)
					maxSize.Height = size.Height;
			}
			_Labels = textlabels.ToArray();

            return maxSize;
		}
	}
}
