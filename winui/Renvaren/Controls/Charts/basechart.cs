/*
 * Provides the shared base for the charts: a Canvas holding data series, label series, axes,
 * legend and title, which draws into a child content canvas. Property setters call SetDirty, which
 * flags the chart and calls InitializeData. Drawing happens only when the chart has loaded, is
 * dirty, has a series and has a nonzero size. Each redraw recomputes the series length and value
 * range, clears the content canvas, places the title and hands the remaining rectangle to the
 * virtual ArrangeChart. Taps go through SelectElement, which may dim unrelated items and then
 * raises Clicked.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Windows.UI;
using Windows.Foundation;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using static Renvaren.UI.WindowsRT.Platform;

namespace Renvaren.Controls.Charts
{
	public class BaseChart : Microsoft.UI.Xaml.Controls.Canvas
	{
		DataSeriesCollection _DataSeries;
		LabelSeries _LabelSeries;
		/// <summary>
		/// _Dirty requests a redraw; _Loaded becomes true on the first Loaded event and gates all
		/// drawing.
		/// </summary>
		bool _Dirty;
		bool _Loaded;
		Axis _AxisX;
		Axis _AxisY;
		Legend _Legend;
		Microsoft.UI.Xaml.Controls.Canvas _ChartContentCanvas;
		Microsoft.UI.Xaml.Controls.TextBlock _TitleBox;
		/// <summary>
		/// The chart values hold the range used for drawing, while _MinValue and _MaxValue hold
		/// explicit bounds, with NaN meaning the bound is computed from the data.
		/// </summary>
		double _MinChartValue = double.NaN;
		double _MaxChartValue = double.NaN;
		double _MinValue = double.NaN;
		double _MaxValue = double.NaN;
		double _ValuesDifference = 0;
		int _SeriesLength = 0;

		public BaseChart()
		{
			this.DataSeriesCollection = new DataSeriesCollection();
			this.CacheMode = new BitmapCache();

			// OnLoaded runs only on the first Loaded event, but data initialization is retried on
			// each one, so a chart marked dirty before loading draws once it has loaded.
			Loaded += (s, e) =>
			{
				if (!_Loaded)
				{
					_Loaded = true;
					OnLoaded();
				}
				InitializeData();
			};

			// Retrying after each layout pass lets a chart that was dirty while it had zero size
			// draw once it has been measured.
			LayoutUpdated += (s, e) =>
			{
				InitializeData();
			};

			// A new size invalidates every pixel position, so the chart redraws.
			SizeChanged += (s, e) =>
			{
				SetDirty();
			};

			this.Background = AppStyle.TransparentColor;
		}

		/// <summary>
		/// A null background becomes white. The content canvas created here receives every drawn
		/// element, and InitializeData clears it on each redraw.
		/// </summary>
		protected virtual void OnLoaded()
		{
			if (Background == null)
			{
				Background = AppStyle.WhiteColor;
			}
			_ChartContentCanvas = new Microsoft.UI.Xaml.Controls.Canvas();
			Children.Add(_ChartContentCanvas);
			Tapped += BaseChart_Tapped;
		}

		/// <summary>
		/// Only taps left unhandled by chart elements, such as taps on empty space, reach here;
		/// they clear the selection, with -1 indices and a null series.
		/// </summary>
		private void BaseChart_Tapped(object sender, TappedRoutedEventArgs e)
		{
			if (!e.Handled)
			{
				ChartItemEventArgs args = new ChartItemEventArgs(-1, null, -1)
				{
					MousePosition = e.GetPosition(this)
				};
				SelectElement(null, args);
			}
		}

		/// <summary>
		/// Each chart type overrides this to draw into chartRect, which already excludes padding
		/// and the title.
		/// </summary>
		protected virtual void ArrangeChart(Rect chartRect)
		{

		}

		/// <summary>
		/// Every setter routes through here, so the redraw happens at once when possible and
		/// otherwise on the next Loaded or layout pass.
		/// </summary>
		public void SetDirty()
		{
			_Dirty = true;
			InitializeData();
		}

		/// <summary>
		/// Changed events from a collection that is no longer attached are ignored.
		/// </summary>
		private void OnSeriesChanged(object sender, EventArgs e)
		{
			if (sender == _DataSeries)
			{
				ResetDataSource();
			}
		}

		private void ResetDataSource()
		{
			if (_DataSeries != null)
			{
				foreach (var ds in _DataSeries)
				{
					ds.SetImplicitDataSource(_DataSource);
				}
			}
			if (_LabelSeries != null)
			{
				_LabelSeries.SetImplicitDataSource(_DataSource);
			}
			SetDirty();
		}

		/// <summary>
		/// Both ends of the range start at 0, so the computed range always includes zero: series
		/// spanning 10 to 50 give 0 to 50, and -30 to -5 give -30 to 0. NaN extremes are skipped,
		/// default colors are assigned by position and the longest series sets SeriesLength.
		/// </summary>
		private void InitSeries()
		{
			_SeriesLength = 0;
			double minOverall = 0;
			double maxOverall = 0;

			if (_LabelSeries != null)
			{
				_LabelSeries.SetImplicitDataSource(_DataSource);
			}

			if (_DataSeries != null)
			{
				int i = 0;
				foreach (var ds in _DataSeries)
				{
					ds.SetImplicitDataSource(_DataSource);
					ds._DefaultColor = GetDefaultColor(i);

					if (ds.Count > _SeriesLength)
					{
						_SeriesLength = ds.Count;
					}
					var minVal = ds.Minimum;
					var maxVal = ds.Maximum;
					if (!double.IsNaN(minVal) && minVal < minOverall)
					{
						minOverall = minVal;
					}
					if (!double.IsNaN(maxVal) && maxVal > maxOverall)
					{
						maxOverall = maxVal;
					}

					i++;
				}
			}

			// Explicit bounds win over computed ones, and a minimum above the maximum gives a zero
			// difference, which BarChart treats as one pixel per unit.
			_MinChartValue = double.IsNaN(_MinValue) ? minOverall : _MinValue;
			_MaxChartValue = double.IsNaN(_MaxValue) ? maxOverall : _MaxValue;
			_ValuesDifference = _MinChartValue <= _MaxChartValue ? (_MaxChartValue - _MinChartValue) : 0;
		}

		private void InitializeData()
		{
			// Before loading, the content canvas does not exist yet, so nothing is drawn.
			if (_Loaded && _Dirty)
			{
				if (_DataSeries.Count > 0 && ActualWidth > 0 && ActualHeight > 0)
				{
					InitSeries();

					_ChartContentCanvas.Children.Clear();
					this.CacheMode = new BitmapCache();

					// The flag is cleared before drawing, so layout passes triggered by the new
					// children do nothing unless something marks the chart dirty again.
					_Dirty = false;

					double titleHeight = UpdateTitleBox();

					Rect renderRect;
					// Padding goes on every side, with the title below the top padding. A 400 by
					// 300 chart with padding 12 and a 40-pixel title gets a rectangle at (12, 52)
					// sized 376 by 236, and the sizes are clamped at zero.
					renderRect = new Rect(_Padding, _Padding + titleHeight, Math.Max(0, ActualWidth - 2 * _Padding), Math.Max(0, ActualHeight - 2 * _Padding - titleHeight));

					ArrangeChart(renderRect);
				}
			}
		}

		/// <summary>
		/// Resets the legend each time. If it is visible, it measures the items against r, centres
		/// the legend horizontally at r's top and returns its height so the caller can shift its
		/// drawing down. A missing or hidden legend takes no space.
		/// </summary>
		private double CreateLegend(Rect r, IList<Legend.LegendItem> items)
		{
			Legend legend = this.Legend;
			if (legend != null)
			{
				legend.Reset();
				if (legend.Visibility == Microsoft.UI.Xaml.Visibility.Visible)
				{
					double w, h;
					legend.Measure(items, r, out w, out h);
					var x = r.Left + (r.Width - w) / 2;
					var y = r.Top;
					legend.Create(items, RectEx.FromLTRB(x, y, x + w, y + h));
					return h;
				}
			}
			return 0;
		}

		/// <summary>
		/// Entries get default colors by position, the same colors uncoloured series get index for
		/// index.
		/// </summary>
		protected double CreateLegend(Rect r, IList<string> labels)
		{
			var lblCount = labels.Count;
			var items = new Legend.LegendItem[lblCount];
			for (int i = 0; i < lblCount; i++)
			{
				var label = labels[i];
				var item = new Legend.LegendItem(label, new Microsoft.UI.Xaml.Media.SolidColorBrush(GetDefaultColor(i)));
				items[i] = item;
			}
			return CreateLegend(r, items);
		}

		protected double CreateLegend(Rect r)
		{
			// A series with a fully transparent color counts as uncoloured and shows its default
			// color.
			if (_Legend != null && _Legend.Visibility == Microsoft.UI.Xaml.Visibility.Visible)
			{
				var dataSeries = this.DataSeriesCollection;
				var lblCount = dataSeries.Count;
				var items = new Legend.LegendItem[lblCount];
				for (int i = 0; i < lblCount; i++)
				{
					var ds = dataSeries[i];
					var item = new Legend.LegendItem(ds.Title, new Microsoft.UI.Xaml.Media.SolidColorBrush(!ds.Color.IsEmpty() ? ds.Color : GetDefaultColor(i)));
					items[i] = item;
				}
				return CreateLegend(r, items);
			}
			return 0;
		}

		public event EventHandler<ChartItemEventArgs> Clicked;

		/// <summary>
		/// Raised for every tap that reaches SelectElement, whether or not selection is allowed.
		/// </summary>
		protected virtual void OnClicked(ChartItemEventArgs args)
		{
			if (Clicked != null)
			{
				Clicked(this, args);
			}
		}

		/// <summary>
		/// With selection allowed, a null element gives every child full opacity again. Otherwise
		/// the chosen element and any child sharing its Tag stay opaque, other tagged children drop
		/// to half, and untagged children keep their opacity. Tags are compared by reference.
		/// </summary>
		protected virtual void SelectElement(FrameworkElement selElement, ChartItemEventArgs itemArgs)
		{
			if (AllowSelection)
			{
				var items = _ChartContentCanvas.Children;
				if (selElement == null)
				{
					foreach (FrameworkElement item in items)
					{
						item.Opacity = 1;
					}
				}
				else
				{
					foreach (FrameworkElement item in items)
					{
						if (item == selElement)
						{
							item.Opacity = 1;
						}
						else if (item.Tag != null)
						{
							item.Opacity = item.Tag == selElement.Tag ? 1 : 0.5;
						}
					}
				}
			}

			OnClicked(itemArgs);
		}

		/// <summary>
		/// Returns the height the title takes, or 0 without a title, in which case an existing
		/// title box is removed. UpdateLayout is forced so ActualWidth and ActualHeight are known
		/// for centring and for the return value. Font size and foreground are set when the box is
		/// created; after that only the text changes here.
		/// </summary>
		private double UpdateTitleBox()
		{
			bool hasTitle = !string.IsNullOrEmpty(_Title);
			if (!hasTitle)
			{
				if (_TitleBox != null)
				{
					Children.Remove(_TitleBox);
					_TitleBox = null;
				}
				return 0;
			}
			else
			{
				if (_TitleBox == null)
				{
					_TitleBox = new Microsoft.UI.Xaml.Controls.TextBlock() { Text = _Title, FontSize = this._TitleTextSize, Foreground = TitleForeground };
					Children.Add(_TitleBox);
				}
				else
				{
					_TitleBox.Text = _Title;
				}
				_TitleBox.UpdateLayout();
				_TitleBox.SetValue(Canvas.TopProperty, _Padding);
				_TitleBox.SetValue(Canvas.LeftProperty, (ActualWidth - _TitleBox.ActualWidth) / 2);

				return _TitleBox.ActualHeight + _TitlePadding;
			}
		}

		/// <summary>
		/// A series' own formatter takes precedence over the chart's, and without either the value
		/// uses double.ToString in the current culture.
		/// </summary>
		internal string GetValueText(DataSeries series, double val)
		{
			var fnFmt = series != null && series.ValueFormatter != null ? series.ValueFormatter : this._ValueFormatter;
			if (fnFmt != null)
			{
				return fnFmt(val);
			}
			else
			{
				return val.ToString();
			}
		}

		/// <summary>
		/// Darker version of a color, which BarChart uses for bar outlines.
		/// </summary>
		internal Brush GetShadedBrush(Color color)
		{
			return new SolidColorBrush(color.Shade(DefaultShadeCoef));
		}

		/// <summary>
		/// Masks the value to its low byte and leaves it unchanged for a coef of 0 or less;
		/// otherwise it scales by (coef - 1) / coef, so 200 with coef 4 gives 150.
		/// </summary>
		private static byte ApplyCoef(int colorVal, int coef)
		{
			colorVal &= 0xff;
			return coef <= 0 ? (byte)colorVal : (byte)(colorVal * (coef - 1) / coef);
		}

		internal const int DefaultShadeCoef = 178; // 0.7 intensity

		static int[] DefaultColors = new int[]
		{
			0x5050FF, // blue
			0x10FF10, // green
			0xFF2020, // red
			0x10FFFF, // cyan
			0xFF10FF, // magenta
			0xFFFF10, // strong yellow
			0xFF8000, // orange
			0x0080FF, // azure
			0x80FF00, // green
			0x8000FF, // violet
			0x00FF80, // spring green
			0xFF0080, // rose
			0xFF8080, // light red
			0x80FF80, // light green
			0x8080FF, // blue
		};

		/// <summary>
		/// Indexes wrap around the table, so the sixteenth series reuses the first color; the
		/// packed 0xRRGGBB value is split into an opaque color.
		/// </summary>
		internal static Windows.UI.Color GetDefaultColor(int index)
		{
			int ndc = DefaultColors.Length;
			var iCol = index % ndc;
			int intColor = DefaultColors[iCol];
			byte red = (byte)((intColor >> 16) & 0xff);
			byte green = (byte)((intColor >> 8) & 0xff);
			byte blue = (byte)(intColor & 0xff);

			return Windows.UI.Color.FromArgb(0xFF, red, green, blue);
		}

		public bool AllowSelection { get; set; }

		/// <summary>
		/// Space kept free on every side of the chart, 12 by default.
		/// </summary>
		public double Padding { get { return _Padding; } set { _Padding = value; SetDirty(); } }

		double _Padding = 12;

		/// <summary>
		/// Getters return the range actually used for drawing. Setters store an explicit bound, and
		/// setting NaN goes back to the bound computed from the data.
		/// </summary>
		public double MinValue { get { return _MinChartValue; } set { _MinValue = _MinChartValue = value; SetDirty(); } }
		public double MaxValue { get { return _MaxChartValue; } set { _MaxValue = _MaxChartValue = value; SetDirty(); } }

		internal double ValuesDifference { get { return _ValuesDifference; } }

		protected Microsoft.UI.Xaml.Controls.Canvas ChartContentCanvas { get { return _ChartContentCanvas; } }
		protected int SeriesLength { get { return _SeriesLength; } }

		/// <summary>
		/// Gets the data series collection.
		/// </summary>
		/// <value>The data series collection.</value>
		public DataSeriesCollection DataSeriesCollection
		{
			get { return _DataSeries; }
			set
			{
				// Moves the Changed subscription from the old collection to the new one, so only
				// the current collection triggers redraws.
				if (_DataSeries != null)
				{
					_DataSeries.Changed -= OnSeriesChanged;
				}
				_DataSeries = value;
				_DataSeries.Changed += OnSeriesChanged;
				SetDirty();
			}
		}

		public LabelSeries LabelSeries { get { return _LabelSeries; } set { _LabelSeries = value; SetDirty(); } }

		/// <summary>
		/// Each axis is initialized with this chart and a flag that is true only for AxisX.
		/// </summary>
		public Axis AxisX { get { return _AxisX; } set { _AxisX = value; _AxisX.Initialize(this, true); } }

		public Axis AxisY { get { return _AxisY; } set { _AxisY = value; _AxisY.Initialize(this, false); } }

		public Legend Legend { get { return _Legend; } set { _Legend = value; _Legend.Initialize(this); } }

		/// <summary>
		/// Null when there is no label series.
		/// </summary>
		protected string[] ChartLabels { get { return _LabelSeries != null ? _LabelSeries.Labels : null; } }

		IEnumerable _DataSource;

		/// <summary>
		/// Gets or sets a data source that implicitly participates in creating all data series, labels, y-axis values and legend.
		/// </summary>
		/// <value>The data source.</value>
		public IEnumerable DataSource
		{
			get { return _DataSource; }
			set
			{
				_DataSource = value;
				ResetDataSource();
			}
		}

		/// <summary>
		/// Gets or sets a function used to format value labels
		/// </summary>
		public Func<double, string> ValueFormatter
		{
			get { return _ValueFormatter; }
			set
			{
				// Only a different delegate causes a redraw.
				if (_ValueFormatter != value)
				{
					_ValueFormatter = value;
					SetDirty();
				}
			}
		}
		Func<double, string> _ValueFormatter;

		/// <summary>
		/// Chart title.
		/// </summary>
		public string Title
		{
			get { return _Title; }
			set
			{
				_Title = value;
				SetDirty();
			}
		}
		string _Title;

		public double TitleTextSize
		{
			get { return _TitleTextSize; }
			set
			{
				this._TitleTextSize = value;

				// An existing title box takes the new size directly, without a redraw.
				if (_TitleBox != null)
				{
					_TitleBox.FontSize = value;
				}
			}
		}
		double _TitleTextSize = 32;

		/// <summary>
		/// Title text color.
		/// </summary>
		public Brush TitleForeground
		{
			// Defaults lazily to black.
			get { return _TitleForeground ?? (_TitleForeground = AppStyle.BlackColor); }
			set
			{
				_TitleForeground = value;
				SetDirty();
			}

		}
		Brush _TitleForeground;

		/// <summary>
		/// Title padding.
		/// </summary>
		public int TitlePadding
		{
			get { return _TitlePadding; }
			set { _TitlePadding = value; SetDirty(); }
		}
		int _TitlePadding = 8;

		/// <summary>
		/// Gets or sets a brush color used to draw grid lines.
		/// </summary>	
		public Brush GridStroke
		{
			// Defaults lazily to translucent black.
			get { return _GridStroke ?? (_GridStroke = new SolidColorBrush(Windows.UI.Color.FromArgb(64, 0, 0, 0))); }
			set
			{
				_GridStroke = value;
				SetDirty();
			}
		}
		Brush _GridStroke;

		public double GridStrokeThickness
		{
			get { return _GridStrokeThickness; }
			set
			{
				// Only a changed value causes a redraw.
				if (value != _GridStrokeThickness)
				{
					_GridStrokeThickness = value;
					SetDirty();
				}
			}
		}
		double _GridStrokeThickness;
	}

	internal static class ColorEx
	{
		/// <summary>
		/// An alpha of zero counts as no color set.
		/// </summary>
		public static bool IsEmpty(this Windows.UI.Color color)
		{
			return color.A == 0;
		}

		/// <summary>
		/// Scales each RGB channel by coef/255 and keeps alpha, so 200 with 178 gives 139.
		/// </summary>
		public static Color Shade(this Color color, uint coef)
		{
			return Windows.UI.Color.FromArgb(color.A, (byte)(color.R * coef / 255), (byte)(color.G * coef / 255), (byte)(color.B * coef / 255));
		}
	}

	internal static class RectEx
	{
		/// <summary>
		/// Width and height are right minus left and bottom minus top.
		/// </summary>
		public static Rect FromLTRB(double left, double top, double right, double bottom)
		{
			return new Rect(left, top, right - left, bottom - top);
		}
	}
}
