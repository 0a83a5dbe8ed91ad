/*
 * Draws a Windows Forms column chart. BaseChart holds the series, labels, axes, legend and
 * formatting settings, and any change marks it dirty. The next paint then recomputes the value
 * range (when series exist), redraws into an off-screen bitmap and copies that bitmap to the
 * screen. ColumnChart overrides DrawChart to lay out the Y value legend, the X labels and the
 * gradient bars. When selection is allowed, it places a transparent child control over each bar,
 * and clicks on those bars route through OnItemClick to move focus and raise Clicked. Legend first
 * measures its items into columns and rows, shortening names to fit, and then draws a colored box
 * and text for each item.
 */
using Renvaren.Controls.Charts;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Renvaren.Controls.Charts
{
	public class BaseChart : System.Windows.Forms.Control
	{
		#region Overridables

		/// <summary>
		/// Releases the title font, both axes, the legend and the back buffer. Each field is set to
		/// null, so a second Dispose call skips it.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_TitleFont != null)
				{
					_TitleFont.Dispose(); 
					_TitleFont = null;
				}
				if (_AxisX != null)
				{
					_AxisX.Dispose();
					_AxisX = null;
				}
				if (_AxisY != null)
				{
					_AxisY.Dispose();
					_AxisY = null;
				}
				if (_Legend != null)
				{
					_Legend.Dispose();
					_Legend = null;
				}
				if (_BackBufGraphics != null)
				{
					_BackBufGraphics.Dispose();
					_BackBufGraphics = null;
				}
				if (_BackBuffer != null)
				{
					_BackBuffer.Dispose();
					_BackBuffer = null;
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Assigning through the property rather than the field subscribes to the collection's
		/// Changed event and marks the chart dirty.
		/// </summary>
		public BaseChart()
		{
			DataSeriesCollection = new DataSeriesCollection();
		}

		#endregion

		#region Implementation

		/// <summary>
		/// Invalidate alone would only recopy the old bitmap in OnPaint. Setting _Dirty is what
		/// makes the next paint render the chart again.
		/// </summary>
		internal void SetDirty()
		{
			_Dirty = true;
			Invalidate();
		}

		protected virtual void DrawChart(Graphics gr, Rectangle chartRect)
		{
		}

		/// <summary>
		/// Renders the title and then the chart into gr. _SelectedCtrl is cleared because DrawChart
		/// recreates the bar controls. With no series, _Dirty stays set, so every paint renders
		/// again. Example: a 400x300 client with Padding 20 gives r = (20,20,360,260). A title font
		/// 25 px high plus TitlePadding 8 then moves r.Y to 53 and leaves a height of 227.
		/// </summary>
		internal void RedrawChart(Graphics gr)
		{
			_SelectedCtrl = null;

			if (_Dirty && _DataSeries.Count > 0)
			{
				InitSeries();
				_Dirty = false;
			}

			Rectangle r = ClientRectangle;
			r.Inflate(-_Padding, -_Padding);

			if (!string.IsNullOrEmpty(_Title) && r.Height >= _TitleFont.Height)
			{
				var sz = gr.MeasureString(_Title, _TitleFont);
				using (SolidBrush brush = new SolidBrush(_TitleColor))
					gr.DrawString(_Title, _TitleFont, brush, r.Left + (r.Width - sz.Width) / 2, r.Top);
				int padding = _TitleFont.Height + _TitlePadding;
				r.Y += padding;
				r.Height -= padding;
			}
			if (r.Width > 0 && r.Height > 0)
			{
				DrawChart(gr, r);
			}
		}

		/// <summary>
		/// Reset clears the visibility and name limit computed last time before Measure runs.
		/// Visible is tested again after Measure because Measure can hide the legend. The legend is
		/// centered along the top of r. The method returns the height it used so the caller can
		/// move the chart down, or 0 when nothing was drawn.
		/// </summary>
		private float DrawLegend(Graphics gr, RectangleF r, Legend.LegendItem[] items)
		{
			Legend legend = Legend;
			if (legend != null)
			{
				legend.Reset();
				if (legend.Visible)
				{
					float lgWidth, lgHeight;
					legend.Measure(gr, items, r, out lgWidth, out lgHeight);
					if (legend.Visible && lgWidth <= r.Width && lgHeight <= r.Height)
					{
						float xPos = r.Left + (r.Width - lgWidth) / 2;
						float yPos = r.Top;
						legend.DrawLegend(gr, items, RectangleF.FromLTRB(xPos, yPos, xPos + lgWidth, yPos + lgHeight));
						return lgHeight;
					}
				}
			}
			return 0;
		}

		/// <summary>
		/// Label legends take their colors from the default palette by position.
		/// </summary>
		protected float DrawLegend(Graphics gr, RectangleF r, IList<string> labels)
		{
			int nItems = labels.Count;
			Legend.LegendItem[] items = new Legend.LegendItem[nItems];
			for (int i = 0; i < nItems; i++)
			{
				items[i] = new Legend.LegendItem(labels[i], BaseChart.GetDefaultColor(i));
			}
			return DrawLegend(gr, r, items);
		}

		/// <summary>
		/// Uses each series' title and color, falling back to the palette color for that index when
		/// the color is empty.
		/// </summary>
		protected float DrawLegend(Graphics gr, RectangleF r)
		{
			DataSeriesCollection dsc = _DataSeries;
			int nSeries = dsc.Count;
			Legend.LegendItem[] items = new Legend.LegendItem[nSeries];
			for (int i = 0; i < nSeries; i++)
			{
				var dataSerie = dsc[i];
				Legend.LegendItem item = new Legend.LegendItem(dataSerie.Title, dataSerie.Color);
				if (item.Color.IsEmpty)
				{
					item.Color = GetDefaultColor(i);
				}
				items[i] = item;
			}
			return DrawLegend(gr, r, items);
		}
		#endregion

		#region Properties

		public DataSeriesCollection DataSeriesCollection
		{
			get { return _DataSeries; }
			// The old collection is unsubscribed so that its later changes no longer reset this
			// chart's data source.
			set
			{
				if (_DataSeries != null)
				{
					_DataSeries.Changed -= OnSeriesChanged;
				}
				_DataSeries = value;
				_DataSeries.Changed += OnSeriesChanged;
				SetDirty();
			}
		}

		public LabelSeries LabelSeries
		{
			get
			{
				return _LabelSeries;
			}
			set
			{
				_LabelSeries = value;
				SetDirty();
			}
		}

		public Axis AxisX
		{
			get
			{
				return _AxisX;
			}
			// The axis is bound to this chart with true for X and false for Y. The chart's Dispose
			// also disposes it.
			set
			{
				_AxisX = value;
				_AxisX.Initialize(this, true);
			}
		}

		public Axis AxisY
		{
			get
			{
				return _AxisY;
			}
			set
			{
				_AxisY = value;
				_AxisY.Initialize(this, false);
			}
		}

		public Legend Legend
		{
			get
			{
				return _Legend;
			}
			set
			{
				_Legend = value;
				_Legend.Initialize(this);
			}
		}

		public IEnumerable DataSource
		{
			get
			{
				return _DataSource;
			}
			// Pushes the new source to every series and the label series as their implicit data
			// source, then marks the chart dirty.
			set
			{
				_DataSource = value;
				ResetDataSource();
			}
		}

		/// <summary>
		/// When true, ColumnChart adds a clickable, focusable control over each bar at the next
		/// redraw.
		/// </summary>
		public bool AllowSelection
		{
			get
			{
				return _AllowSelection;
			}
			set
			{
				if (value != _AllowSelection)
				{
					_AllowSelection = value;
					SetDirty();
				}
			}
		}

		public Color SelectionColor
		{
			get
			{
				return _SelectionColor;
			}
			set
			{
				_SelectionColor = value;
				Invalidate();
			}
		}

		public int Padding
		{
			get
			{
				return _Padding;
			}
			set
			{
				_Padding = value;
				SetDirty();
			}
		}

		/// <summary>
		/// The setter fixes _MinValue so InitSeries uses it instead of the computed minimum, and
		/// NaN restores the computed value. The getter returns the effective value from the last
		/// InitSeries.
		/// </summary>
		public double MinValue
		{
			get
			{
				return _MinChartValue;
			}
			set
			{
				_MinValue = _MinChartValue = value;
				SetDirty();
			}
		}

		public double MaxValue
		{
			get
			{
				return _MaxChartValue;
			}
			set
			{
				_MaxValue = _MaxChartValue = value;
				SetDirty();
			}
		}

		/// <summary>
		/// Span between the effective minimum and maximum, or 0 when the minimum is above the
		/// maximum.
		/// </summary>
		internal double ValuesDifference
		{
			get
			{
				return _ValuesDifference;
			}
		}

		/// <summary>
		/// Count of the longest series, found by InitSeries.
		/// </summary>
		protected int SeriesLength
		{
			get {
				return _SeriesLength;
			}
		}

		protected string[] ChartLabels
		{
			get
			{
				if (_LabelSeries == null)
					return null;
				return _LabelSeries.Labels;
			}
		}

		/// <summary>
		/// Chart-wide fallback that GetValueText uses when a series has no formatter of its own.
		/// </summary>
		public Func<double, string> ValueFormatter
		{
			get
			{
				return _ValueFormatter;
			}
			set
			{
				if (value != _ValueFormatter)
				{
					_ValueFormatter = value;
					SetDirty();
				}
			}
		}

		public string Title
		{
			get
			{
				return _Title;
			}
			set
			{
				_Title = value;
				SetDirty();
			}
		}

		public float TitleTextSize
		{
			get
			{
				return _TitleFont.Size;
			}
			set
			{
				if (_TitleFont != null)
					_TitleFont.Dispose();

				// The setter replaces the title font; the getter reports the point size that was set.
				_TitleFont = new Font("Tahoma", value);
				SetDirty();
			}
		}

		public Color TitleColor
		{
			get
			{
				return _TitleColor;
			}
			set
			{
				_TitleColor = value;
				SetDirty();
			}
		}

		public int TitlePadding
		{
			get
			{
				return _TitlePadding;
			}
			set
			{
				_TitlePadding = value;
				SetDirty();
			}
		}

		public float GridStrokeWidth
		{
			get
			{
				return _GridStrokeWidth;
			}
			set
			{
				_GridStrokeWidth = value;
				SetDirty();
			}
		}

		public Color GridStrokeColor
		{
			get
			{
				return _GridStrokeColor;
			}
			set
			{
				_GridStrokeColor = value;
				SetDirty();
			}
		}

		#endregion

		#region Events
		/// <summary>
		/// Only a dirty chart is rendered again. The bitmap is reallocated only when the client
		/// size changed. A clean paint just copies the clipped region of the existing buffer.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			if (_Dirty)
			{
				Size clientSize = ClientSize;
				if (_BackBufferSize != clientSize)
				{
					if (_BackBufGraphics != null)
					{
						_BackBufGraphics.Dispose();
					}
					if (_BackBuffer != null)
					{
						_BackBuffer.Dispose();
					}

					_BackBufferSize = clientSize;
					// Creating the bitmap from e.Graphics gives it the screen's resolution.
					_BackBuffer = new System.Drawing.Bitmap(clientSize.Width, clientSize.Height, e.Graphics);
					_BackBufGraphics = Graphics.FromImage(_BackBuffer);
				}

				// Clearing to BackColor first keeps the previous frame from showing through.
				using (SolidBrush brush = new SolidBrush(BackColor))
					_BackBufGraphics.FillRectangle(brush, ClientRectangle);

				RedrawChart(_BackBufGraphics);
			}
			// The source and destination rectangles are the same, so only the damaged region is
			// copied one to one.
			e.Graphics.DrawImage(_BackBuffer, e.ClipRectangle, e.ClipRectangle, GraphicsUnit.Pixel);
		}

		protected override void OnSizeChanged(EventArgs e)
		{
			// A new size needs a new layout and possibly a new buffer.
			SetDirty();
			base.OnSizeChanged(e);
		}

		private void OnSeriesChanged(object sender, System.EventArgs e)
		{
			// Events from a collection that has since been replaced are ignored.
			if (sender == _DataSeries)
			{
				ResetDataSource();
			}
		}

		private void ResetDataSource()
		{
			if (_DataSeries != null)
			{
				foreach (DataSeries dataSeries in _DataSeries)
				{
					dataSeries.SetImplicitDataSource(_DataSource);
				}
			}
			if (_LabelSeries != null)
			{
				_LabelSeries.SetImplicitDataSource(_DataSource);
			}
			SetDirty();
		}

		/// <summary>
		/// Computes SeriesLength, default colors and the value range. minValue and maxValue start
		/// at 0, so the range always includes zero: values 5..12 give 0..12, and values -3..7 give
		/// -3..7. NaN extremes are skipped, and explicit MinValue or MaxValue settings override the
		/// computed ones.
		/// </summary>
		private void InitSeries()
		{
			_SeriesLength = 0;
			double minValue = 0;
			double maxValue = 0;

			if (_LabelSeries != null)
			{
				_LabelSeries.SetImplicitDataSource(_DataSource);
			}

			if (_DataSeries != null)
			{
				int index = 0;
				foreach (DataSeries serie in DataSeriesCollection)
				{
					serie.SetImplicitDataSource(_DataSource);
					serie._DefaultColor = GetDefaultColor(index);
					if (serie.Count > _SeriesLength)
					{
						_SeriesLength = serie.Count;
					}

					var min = serie.Minimum;
					var max = serie.Maximum;

					if (!double.IsNaN(min) && min < minValue)
						minValue = min;
					if (!double.IsNaN(max) && max > maxValue)
						maxValue = max;

					index++;
				}
			}

			_MinChartValue = !double.IsNaN(_MinValue) ? _MinValue : minValue;
			_MaxChartValue = !double.IsNaN(_MaxValue) ? _MaxValue : maxValue;
			_ValuesDifference = _MinChartValue <= _MaxChartValue ? _MaxChartValue - _MinChartValue : 0;
		}

		public event EventHandler<ChartItemEventArgs> Clicked;

		protected virtual void OnClicked(ChartItemEventArgs args)
		{
			if (Clicked != null)
			{
				Clicked(this, args);
			}
		}

		/// <summary>
		/// When a different control is clicked, focus first returns to the chart and the old bar is
		/// invalidated so its border is erased. The new bar then takes focus and repaints with a
		/// border. A null control, meaning a background click, clears the selection. Clicked is
		/// raised even when the same bar is clicked again.
		/// </summary>
		protected internal void OnItemClick(Control control, ChartItemEventArgs args)
		{
			if (control != _SelectedCtrl)
			{
				if (_SelectedCtrl != null)
				{
					Focus();
					_SelectedCtrl.Invalidate();
				}
				_SelectedCtrl = control;
				if (_SelectedCtrl != null)
				{
					_SelectedCtrl.Focus();
					_SelectedCtrl.Invalidate();
				}
			}
			OnClicked(args);
		}

		/// <summary>
		/// A click on the chart background reports -1 indices and a null series.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			Focus();

			var args = new ChartItemEventArgs(-1, null, -1);
			args.MousePosition = new System.Drawing.Point(e.X, e.Y);
			OnItemClick(null, args);
		}
		#endregion
		/// <summary>
		/// The series formatter is used first, then the chart formatter, and otherwise
		/// double.ToString.
		/// </summary>
		internal string GetValueText(DataSeries series, double val)
		{
			var formater = series != null && series.ValueFormatter != null ? series.ValueFormatter : _ValueFormatter;
			return formater != null ? formater(val) : val.ToString();
		}
		/// <summary>
		/// Keeps the low byte and scales it by (coef-1)/coef. For example, 200 with coef 4 gives
		/// 150, and any coef of 0 or less returns the byte unchanged.
		/// </summary>
		private static byte ApplyCoef(int colorVal, int coef)
		{
			colorVal = colorVal & 0xFF;
			return (byte)(coef <= 0 ? colorVal : colorVal * (coef - 1) / coef);
		}

		/// <summary>
		/// The index wraps around the palette, so index 15 gives entry 0. Each entry is read as
		/// 0xRRGGBB with full alpha; for example, 0x123456 gives R 0x12, G 0x34, B 0x56.
		/// </summary>
		internal static Color GetDefaultColor(int index)
		{
			int color = DefaultColors[index % DefaultColors.Length];
			return Color.FromArgb(255, (color >> 16) & 0xFF, (color >> 8) & 0xFF, color & 0xFF);
		}

		/// <summary>
		/// Effective range bounds, which stay NaN until InitSeries first runs.
		/// </summary>
		private double _MinChartValue = double.NaN;
		private double _MaxChartValue = double.NaN;
		private bool _Dirty = true;

		private DataSeriesCollection _DataSeries;
		private LabelSeries _LabelSeries;

		private Axis _AxisX;
		private Axis _AxisY;
		private Legend _Legend;

		private double _ValuesDifference;
		private int _SeriesLength;
		private IEnumerable _DataSource;
		private bool _AllowSelection;
		private System.Drawing.Color _SelectionColor = System.Drawing.Color.Blue;
		private int _Padding = 20;
		private Func<double, string> _ValueFormatter;
		private string _Title;
		/// <summary>
		/// User-set bounds, where NaN means the bound is computed from the data.
		/// </summary>
		private double _MinValue = double.NaN;
		private double _MaxValue = double.NaN;
		private Font _TitleFont = new Font("Tahoma", 16f);
		private Color _TitleColor = Color.Black;
		private int _TitlePadding = 8;

		private float _GridStrokeWidth;
		private Color _GridStrokeColor = Color.FromArgb(64, 0, 0, 0);

		/// <summary>
		/// Off-screen buffer, its size and a Graphics object kept open on it between paints.
		/// </summary>
		private Bitmap _BackBuffer;
		private Size _BackBufferSize;
		private Graphics _BackBufGraphics;

		/// <summary>
		/// The bar control that currently shows the selection, or null when no bar is selected.
		/// </summary>
		private Control _SelectedCtrl;

		internal static readonly int[] DefaultColors = { 0x5050ff, 0x10ff10, 0xff2020, 0x10ffff, 0xff10ff, 0xffff10, 0xff8000, 0x0080ff, 0x80ff00, 0x8000ff, 0x00ff80, 0xff0080, 0xff8080, 0x80ff80, 0x8080ff };
	}

	/// <summary>
	/// Carries the series index, series and item index of a clicked bar, plus the mouse position in
	/// chart coordinates.
	/// </summary>
	public class ChartItemEventArgs : EventArgs
	{
		public int SeriesIndex
		{
			get;
			set;
		}

		public DataSeries Series
		{
			get;
			private set;
		}

		public int Index
		{
			get;
			private set;
		}

		public Point MousePosition
		{
			get;
			internal set;
		}

		internal ChartItemEventArgs(int seriesIndex, DataSeries serie, int index)
		{
			SeriesIndex = seriesIndex;
			Series = serie;
			Index = index;
		}
	}

	public class ColumnChart : BaseChart
	{
		/// <summary>
		/// The property setters bind the new axes and legend to this chart.
		/// </summary>
		public ColumnChart()
			: base()
		{
			AxisX = new Axis();
			AxisY = new Axis();
			Legend = new Legend();
		}

		#region Properties

		public float BarPadding
		{
			get
			{
				return _BarPadding;
			}
			set
			{
				_BarPadding = value;
				SetDirty();
			}
		}

		public float SeriesPadding
		{
			get
			{
				return _SeriesPadding;
			}
			set
			{
				_SeriesPadding = value;
				SetDirty();
			}
		}

		public bool ShowValues
		{
			get
			{
				return _ShowValues;
			}
			set
			{
				_ShowValues = value;
				SetDirty();
			}
		}
		#endregion

		/// <summary>
		/// Gives up padding in steps until bar padding plus per-series padding fits maxPadding.
		/// With bar padding 2, series padding 4 and 3 series, a maxPadding of 10 drops series
		/// padding to 1 (2+3=5 fits). A maxPadding of 3 ends with bar padding 1 and series padding
		/// 0.
		/// </summary>
		private void CalcPadding(float maxPadding, int nSeries, out float barPadding, out float seriesPadding)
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
		/// The Y value legend's width is taken from the left and the X label height from the
		/// bottom. The labels are measured against maxAreaW when bars will be capped and there is
		/// more than one bar. Both axes are then arranged over the remaining pixel ranges.
		/// </summary>
		private Rectangle MeasureChartArea(Graphics gr, Rectangle chartRect, int maxAreaW)
		{
			Rectangle area = chartRect;

			Axis axisX = AxisX;
			Axis axisY = AxisY;

			if (axisY != null)
			{
				int lgSize = (int)axisY.MeasureValueLegend(gr, area);
				area.X += lgSize;
				area.Width -= lgSize;
			}
			if (axisX != null)
			{
				int w = area.Width;
				if (maxAreaW < w && SeriesLength > 1)
				{
					w = maxAreaW;
				}
				area.Height -= (int)axisX.MeasureLabelsLegend(gr, ChartLabels, w, area.Height);
			}
			if (axisY != null)
			{
				axisY.Arrange(area.Bottom, chartRect.Top);
			}
			if (axisX != null)
			{
				axisX.Arrange(area.Left, chartRect.Right);
			}

			return area;
		}

		/// <summary>
		/// Old ChartBar controls are disposed, and Controls.Clear then removes every child before
		/// new bars are added.
		/// </summary>
		protected override void DrawChart(Graphics gr, Rectangle chartRect)
		{
			base.DrawChart(gr, chartRect);

			foreach (Control oldBar in this.Controls.OfType<ChartBar>().ToList())
				oldBar.Dispose();
			this.Controls.Clear();

			int nSeries = this.DataSeriesCollection.Count;
			int nBars = SeriesLength;
			if (nBars == 0 || nSeries == 0)
				return;

			Axis axisX = AxisX;
			Axis axisY = AxisY;

			// With a single series no legend is drawn, and the series title becomes the Y axis
			// title if that title is empty.
			if (nSeries == 1 && this.Legend != null && this.Legend.Visible)
			{
				if (string.IsNullOrEmpty(axisY.Title))
				{
					axisY.Title = this.DataSeriesCollection[0].Title;
				}
			}

			// A legend is drawn only for several series, and the chart rectangle moves down by its
			// height.
			if (nSeries > 1)
			{
				int lgHeight = (int)DrawLegend(gr, chartRect);
				chartRect.Y += lgHeight;
				chartRect.Height -= lgHeight;
			}

			Font labelsFont = axisY.DataLabels._Font;
			float maxBarSize;

			// Width cap for one bar group: three times the height of "88" for each series, plus
			// the gaps between series, plus bar padding. With a height of 14 and 2 series, that is
			// 84+4+2=90.
			maxBarSize = gr.MeasureString("88", labelsFont).Height * 3 * nSeries + _SeriesPadding * (nSeries - 1) + _BarPadding;

			// Passes the total width the bars would take if every group were at the cap.
			Rectangle area = MeasureChartArea(gr, chartRect, (int)(maxBarSize * nBars));
			// Pixel position of value zero, which serves as the baseline for every bar.
			double yAxis0Pos = axisY.ValueToPos(0);

			// Integer division, so 7 bars in 500 px get 71 px each.
			int barSize = area.Width / nBars;
			int barsStart = area.Left;
			if (area.Height <= 0 || barSize - (_BarPadding + nSeries * _SeriesPadding) < 1)
				return;

			// Capped groups are centered. Example: width 500 at left 60 with 3 bars of 90 starts
			// the bars at 60+(500-270)/2=175.
			if (barSize > maxBarSize)
			{
				barSize = (int)maxBarSize;
				barsStart = area.Left + (area.Width - nBars * barSize) / 2;
			}

			float barPadding, serPadding;
			CalcPadding(barSize / 2, nSeries, out barPadding, out serPadding);

			if (axisX != null)
			{
				axisX.DrawHorizontalLabels(gr, ChartLabels, barsStart, barSize, (float)yAxis0Pos, chartRect.Bottom, (barSize - barPadding) / 2);
			}
			if (axisY != null)
			{
				axisY.DrawValueLegend(gr, RectangleF.FromLTRB(chartRect.Left, chartRect.Top, area.Left, area.Bottom));
				axisY.DrawGridLines(gr, RectangleF.FromLTRB(area.Left, chartRect.Top, chartRect.Right, area.Bottom));
			}

			// Pixels per unit of value, for example a 200 px axis over a span of 50 gives 4. A
			// zero span uses 1 to avoid dividing by zero.
			double pixelsPerValue = ValuesDifference == 0 ? 1 : (axisY.Size / ValuesDifference);

			int startIndex = 0;
			// Copies each series' values into arrays so they can be read by position.
			double[][] vals = new double[nSeries][];
			foreach (var dataSerie in this.DataSeriesCollection)
			{
				double[] series = dataSerie.Values.ToArray();
				vals[startIndex++] = series;
			}

			using (SolidBrush labelBrush = new SolidBrush(axisY.DataLabels.TextColor))
			{
				int horizontalPadding = axisY.DataLabels.Padding;

				int bs = barsStart;
				// Width each series gets inside a group: barSize 90, padding 2 and 2 series give
				// 44.
				float step = (barSize - barPadding) / nSeries;

				for (int i = 0; i < nBars; i++)
				{
					float xPos = bs + (barPadding + serPadding) / 2;
					for (int j = 0; j < nSeries; j++)
					{
						// A series shorter than SeriesLength has no value past its end, so no bar is
						// drawn there.
						var val = i < vals[j].Length ? vals[j][i] : double.NaN;
						if (double.IsNaN(val))
							continue;

						var serie = DataSeriesCollection[j];
						if (serie.Color.IsEmpty)
						{
							// The default color is written back into the series itself.
							serie.Color = GetDefaultColor(j);
						}

						Rectangle prect;
						// Positive bars rise from the baseline, and negative bars start one pixel
						// below it. A value of 5 at 4 px per unit gives a bar 20 px tall.
						double barHeight = val * pixelsPerValue;
						if (barHeight >= 0)
						{
							prect = Rectangle.FromLTRB((int)xPos, (int)yAxis0Pos - (int)barHeight, (int)(xPos + step - serPadding), (int)yAxis0Pos);
						}
						else
						{
							prect = Rectangle.FromLTRB((int)xPos, (int)yAxis0Pos + 1, (int)(xPos + step - serPadding), (int)yAxis0Pos + 1 - (int)barHeight);
						}

						DrawBar(gr, prect, serie.Color);

						// Value text is rotated to run vertically, so it is drawn only when the
						// slot is at least as wide as the font is tall.
						if (_ShowValues && labelsFont.Height <= step)
						{
							string valueText = GetValueText(this.DataSeriesCollection[j], val);
							float ylen = gr.MeasureString(valueText, labelsFont).Width;
							// Measured width becomes the vertical length after rotation, and text
							// longer than the plot height is skipped.
							if (ylen < area.Height)
							{
								int x = prect.Left + (prect.Width - labelsFont.Height) / 2;
								int y = prect.Top - horizontalPadding;
								// Text that would rise past the top is placed inside the bar
								// instead, clamped to the bottom of the plot.
								if (y - ylen < area.Top)
								{
									y = prect.Top + (int)ylen + horizontalPadding;
									if (y > area.Bottom)
									{
										y = area.Bottom;
									}
								}
								gr.TranslateTransform(x, y);
								gr.RotateTransform(-90);
								gr.DrawString(valueText, labelsFont, labelBrush, 0, 0);
								// Resets the transform so later drawing is not rotated or shifted.
								gr.Transform = new Matrix();
							}
						}

						if (AllowSelection)
						{
							// The child control gets the bar's exact bounds so that clicks on it
							// identify the item.
							ChartBar bar = new ChartBar();
							bar.ItemArgs = new ChartItemEventArgs(j, serie, i);
							bar.Bounds = prect;
							Controls.Add(bar);
						}

						xPos += step;
					}
					bs += barSize;
				}
			}
		}

		/// <summary>
		/// Fills a gradient from the color at the top to half its brightness at the bottom, for
		/// example (200,100,50) to (100,50,25), and outlines it in the darker color. Empty
		/// rectangles are skipped because they cannot define a gradient.
		/// </summary>
		private void DrawBar(Graphics gr, Rectangle rect, Color color)
		{
			if (rect.Width > 0 && rect.Height > 0)
			{
				Color c = color;
				Color b = Color.FromArgb(255, (color.R >> 1) & 0xff, (color.G >> 1) & 0xff, (color.B >> 1) & 0xff);

				using (LinearGradientBrush lgrIn = new LinearGradientBrush(rect, c, b, LinearGradientMode.Vertical))
				{
					gr.FillRectangle(lgrIn, rect);
				}
				using (Pen pen = new Pen(b))
				{
					gr.DrawRectangle(pen, rect);
				}
			}
		}

		/// <summary>
		/// A transparent, selectable overlay that can take focus, and that draws a 3 px border in
		/// the chart's selection color only while focused.
		/// </summary>
		private class ChartBar : System.Windows.Forms.Control
		{
			public ChartItemEventArgs ItemArgs
			{
				get;
				set;
			}

			public ChartBar()
			{
				SetStyle(ControlStyles.SupportsTransparentBackColor, true);
				SetStyle(ControlStyles.Selectable, true);
				BackColor = Color.Transparent;
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				if (Focused)
				{
					BaseChart chart = Parent as BaseChart;
					using (Pen smallPen = new Pen(chart != null ? chart.SelectionColor : Color.Blue, 3))
						e.Graphics.DrawRectangle(smallPen, ClientRectangle);
				}
			}

			/// <summary>
			/// Converts the mouse position to chart coordinates through screen coordinates, then
			/// updates and reports its own ItemArgs.
			/// </summary>
			protected override void OnMouseDown(MouseEventArgs e)
			{
				var chart = Parent as BaseChart;
				if (chart != null)
				{
					var args = ItemArgs;
					args.MousePosition = chart.PointToClient(this.PointToScreen(new Point(e.X, e.Y)));
					chart.OnItemClick(this, args);
				}
				base.OnMouseDown(e);
			}

			/// <summary>
			/// Repaints so that the selection border disappears.
			/// </summary>
			protected override void OnLostFocus(EventArgs e)
			{
				base.OnLostFocus(e);
				Invalidate();
			}
		}

		private float _BarPadding = 2;
		private float _SeriesPadding = 4;
		private bool _ShowValues = true;
	}

	/// <summary>
	/// Measure must run before DrawLegend on the same items, since DrawLegend reads the column, row
	/// and name limits that Measure stores.
	/// </summary>
	public class Legend
	{
		public Legend()
		{
		}

		internal void Initialize(BaseChart chart)
		{
			_Chart = chart;
		}

		internal void Dispose()
		{
			if (_Font != null)
			{
				_Font.Dispose();
				_Font = null;
			}
		}

		#region Properties

		/// <summary>
		/// True only while the user flag is set and Measure has not found that the legend cannot
		/// fit; Reset restores the computed flag.
		/// </summary>
		public bool Visible
		{
			get
			{
				return _Visible && _CalcVisible;
			}
			set
			{
				_Visible = value;
				if (_Chart != null)
				{
					_Chart.SetDirty();
				}
			}
		}

		public int Padding
		{
			get
			{
				return _Padding;
			}
			set
			{
				_Padding = value;
				if (_Chart != null)
				{
					_Chart.SetDirty();
				}
			}
		}

		public int BoxSize
		{
			get
			{
				return _BoxSize;
			}
			set
			{
				_BoxSize = value;
				if (_Chart != null)
				{
					_Chart.SetDirty();
				}
			}
		}

		public Color TextColor
		{
			get
			{
				return _TextColor;
			}
			set
			{
				_TextColor = value;
				if (_Chart != null)
				{
					_Chart.SetDirty();
				}
			}
		}

		/// <summary>
		/// The getter returns the font's pixel height, not the point size passed to the setter.
		/// </summary>
		public float TextSize
		{
			get
			{
				return _Font.Height;
			}
			set
			{
				_Font = new Font("Tahoma", value);
			}
		}

		/// <summary>
		/// The smaller of the configured limit and the limit Measure computed.
		/// </summary>
		public int MaxNameLen
		{
			get
			{
				return Math.Min(_MaxNameLen, _CalcMaxNameLen);
			}
			set
			{
				_MaxNameLen = value;
				if (_Chart != null)
				{
					_Chart.SetDirty();
				}
			}
		}
		#endregion


		#region Implementation methods
		internal class LegendItem
		{
			public string Name
			{
				get;
				private set;
			}

			public Color Color
			{
				get;
				set;
			}

			/// <summary>
			/// A null name becomes an empty string.
			/// </summary>
			public LegendItem(string name, Color color)
			{
				Name = name == null ? string.Empty : name;
				Color = color;
			}
		}

		/// <summary>
		/// Example: width 400, padding 8, box 10 and widest name 60 give columns of 86 and
		/// (392)/86=4 columns. Ten items then need 3 rows, a width of 8+4*86=352, and with a row
		/// height of 18 a height of 3*26=78. Measure hides the legend when no text can be measured.
		/// </summary>
		internal void Measure(Graphics gr, LegendItem[] items, RectangleF r, out float width, out float height)
		{
			float yStep = TextSize > _BoxSize ? TextSize : _BoxSize;
			float maxItemW = CalcMaxWidth(gr, items);
			if (maxItemW <= 0)
			{
				width = height = 0;
				_CalcVisible = false;
				return;
			}
			_ColumnWidth = (int)(2 * _Padding + _BoxSize + maxItemW);
			_nColumns = (int)((r.Width - _Padding) / _ColumnWidth);
			if (_nColumns > items.Length)
			{
				_nColumns = items.Length;
				_nRows = 1;
			}
			else
			{
				// When not even one column fits, a single full-width column is used and names are
				// shortened, or the legend is hidden below 2 characters.
				if (_nColumns == 0)
				{
					_nColumns = 1;
					_ColumnWidth = (int)(r.Width - _Padding);
					int maxNameLen = CalcMaxNameLength(items, maxItemW);
					if (maxNameLen < 2)
					{
						width = height = 0;
						_CalcVisible = false;
						return;
					}
					_CalcMaxNameLen = maxNameLen;
				}
				_nRows = (items.Length + _nColumns - 1) / _nColumns;
			}

			width = _Padding + _nColumns * _ColumnWidth;
			height = _nRows * (_Padding + yStep);

			// While the legend is taller than half of r, a column is added, columns get narrower
			// and the name limit is recomputed.
			while (height > r.Height / 2)
			{
				_nColumns++;
				_ColumnWidth = r.Width / _nColumns - _Padding;
				_nRows = (items.Length + _nColumns - 1) / _nColumns;
				int maxNameLen = CalcMaxNameLength(items, maxItemW);
				if (maxNameLen < 2)
				{
					width = height = 0;
					_CalcVisible = false;
					return;
				}
				_CalcMaxNameLen = maxNameLen;
				width = _Padding + _nColumns * _ColumnWidth;
				height = _nRows * (_Padding + yStep);
			}
		}

		/// <summary>
		/// Scales the longest name's length, capped at _MaxNameLen, by the text width available
		/// over the widest measured name. For example, 30 characters, column 120, box 10, padding 8
		/// and widest 200 give 30*94/200=14.
		/// </summary>
		private int CalcMaxNameLength(LegendItem[] items, float maxWidth)
		{
			return (int)(Math.Min(_MaxNameLen, items.Max(item => item.Name == null ? 0 : item.Name.Length)) * (_ColumnWidth - _BoxSize - 2 * _Padding) / maxWidth);
		}

		/// <summary>
		/// Fills each column top to bottom and moves to the next column after _nRows items. The
		/// vMargin and vpadging values center the text and the box within each row.
		/// </summary>
		internal void DrawLegend(Graphics gr, LegendItem[] items, RectangleF rect)
		{
			int row = 0;
			int nameMaxLen = MaxNameLen;
			int yStep = TextSize > _BoxSize ? (int)TextSize : _BoxSize;
			int vMargin = (yStep - (int)TextSize) / 2;
			int vpadging = (yStep - _BoxSize) / 2;
			float x = rect.Left + _Padding;
			float y = rect.Top;

			foreach (var item in items)
			{

				Rectangle iRect = new Rectangle((int)x + vpadging, (int)y + vpadging, _BoxSize, _BoxSize);

				var c = item.Color;
				var b = Color.FromArgb(255, c.R >> 1, c.G >> 1, c.B >> 1);
				using (LinearGradientBrush lgrIn = new LinearGradientBrush(iRect, c, b, LinearGradientMode.Vertical))
				{
					gr.FillRectangle(lgrIn, iRect);
				}
				using (Pen pen = new Pen(b))
				{
					gr.DrawRectangle(pen, iRect);
				}
				string toDraw = item.Name;
				// Names at or past the limit keep limit-1 characters plus "..", so a limit of 14
				// leaves 13 characters.
				if (toDraw.Length >= nameMaxLen)
				{
					toDraw = item.Name.Substring(0, nameMaxLen - 1) + "..";
				}
				using (System.Drawing.SolidBrush brush = new SolidBrush(_TextColor))
				{
					gr.DrawString(toDraw, _Font, brush, x + _BoxSize + _Padding, y + vMargin);
				}
				y += (_Padding + yStep);
				row++;
				if (row == _nRows)
				{
					row = 0;
					x += _ColumnWidth;
					y = rect.Top;
				}
			}
		}

		internal void Reset()
		{
			_CalcMaxNameLen = int.MaxValue;
			_CalcVisible = true;
		}

		/// <summary>
		/// Measures names cut to _MaxNameLen and returns 0 when every name is empty.
		/// </summary>
		private float CalcMaxWidth(Graphics gr, LegendItem[] items)
		{
			float maxWidth = 0;

			foreach (var item in items)
			{
				if (!string.IsNullOrEmpty(item.Name))
				{
					string n = item.Name.Length > _MaxNameLen ? item.Name.Substring(0, _MaxNameLen) : item.Name;
					SizeF sz = gr.MeasureString(n, _Font);
					if (sz.Width > maxWidth)
						maxWidth = sz.Width;
				}
			}
			return maxWidth;
		}
		#endregion

		private BaseChart _Chart;
		private float _ColumnWidth;
		private int _nColumns = 1;
		/// <summary>
		/// Starting at int.MaxValue, DrawLegend stays in one column until Measure sets a real row
		/// count.
		/// </summary>
		private int _nRows = int.MaxValue;

		internal bool _Visible = true;
		private bool _CalcVisible = true;
		private int _Padding = 8;
		private int _BoxSize = 10;
		private Color _TextColor = Color.Black;
		internal Font _Font = new Font("Tahoma", 11f);
		private int _MaxNameLen = 40;
		private int _CalcMaxNameLen = int.MaxValue;
	}
}
