/*
 * Hosts one chart or one full-size text label inside a frame layout, swapping between them as data
 * comes and goes. Titles, axis titles, bindings and the value formatter are kept in fields and
 * also copied onto the chart if it exists, so they can be set before or after the chart is built.
 * SetDataSource turns empty input into null, and Show either disposes the chart and shows the
 * label or builds the chart for the current type and forwards its clicks to SeriesClick. Changing
 * Caption or FilterGroup raises CaptionFilterGroupChanged, while the IFilterView members do
 * nothing.
 */
using System;
using System.Collections;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Renvaren.UI.MonoDroid
{
	public class ChartView : FrameLayoutEx, IChartView, IView, IFilterView, Renvaren.UI.IFilterGroupView, IChartViewEvents
	{
		BaseChart _Chart;
		TextView _NoDataLabel;

		Axis _LabelAxis;
		Axis _ValueAxis;

		ChartType _Type;
		string _Title;
		string _ValueAxisTitle;
		string _LabelAxisTitle;
		IEnumerable _DataSource;
		String[] _Bindings;

        private FilterGroup _filterGroup;
        private string _caption;

        public IForm Form { get; set; }

		public ChartView(Context context) : base(context)
		{}

		/// <summary>
		/// The axis references point into the chart, so they are cleared on both paths. Child views
		/// are only unhooked, removed and disposed when disposing is true, which is the explicit
		/// Dispose call rather than finalization.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			_LabelAxis = _ValueAxis = null;
			if (disposing) {
				if (_Chart != null) {
					_Chart.Clicked -= OnChartClicked;
					this.RemoveView(_Chart);
					_Chart.Dispose();
				}
				if (_NoDataLabel != null) {
					this.RemoveView(_NoDataLabel);
					_NoDataLabel.Dispose();
				}
			}
			_Chart = null;
			_NoDataLabel = null;
			base.Dispose(disposing);	
		}

		public ChartType Type
		{
			get { return _Type; }
			// Changing the type disposes an existing chart and calls Show to build one of the new
			// type. If no chart exists yet, the new type is only stored and used on the next Show.
			set
			{   
				_Type = value;
				if (_Chart != null) {
					_LabelAxis = _ValueAxis = null;
					_Chart.Clicked -= OnChartClicked;
					this.RemoveView(_Chart);
					_Chart.Dispose();
					_Chart = null;
					Show();
				}
			}
		}
		public string Title
		{
			get { return _Title; }
			set 
			{
				_Title = value;
				if (_Chart != null)
					_Chart.Title = value;
			}
		}
		public string ValueAxisTitle
		{
			get { return _ValueAxisTitle; }
			set {
				_ValueAxisTitle = value; 
				if (_ValueAxis != null)
					_ValueAxis.Title = _ValueAxisTitle;
			}
		}
		public string LabelAxisTitle
		{
			get { return _LabelAxisTitle; }
			set 
			{
				_LabelAxisTitle = value;
				if (_LabelAxis != null)
					_LabelAxis.Title = _LabelAxisTitle;
			}
		}
		string _NoDataText = "No Data";
		public string NoDataText
		{
			get { return _NoDataText; }
			set 
			{
				if (value != _NoDataText)
				{
					_NoDataText = value;
					if (_NoDataLabel != null)
						_NoDataLabel.Text = _NoDataText;
				}
			}
		}
				
		public IEnumerable DataSource
		{
			get { return _DataSource; }
			set { SetDataSource(value); }
		}

		public string[] Bindings
		{
			get { return _Bindings; }
			set
			{
				_Bindings = value;
				if (_Chart != null)
					UpdateBindings();
			}
		}
		
		private Func<double, string> _ValueToTextConverter;
		public Func<double, string> ValueToTextConverter
		{
			get { return _ValueToTextConverter; }
			set
			{
				_ValueToTextConverter = value;
				if (_Chart != null) 
					_Chart.ValueFormatter = value;
			}
		}	
		
		/// <summary>
		/// Creates the label on first use and afterwards only replaces its text, so NoDataText and
		/// the unsupported-type message share one view.
		/// </summary>
		void ShowNoDataText (string text)
		{
			if (_NoDataLabel == null) {
				_NoDataLabel = new TextView (Context) 
                { 
                    Text = text, 
                    Gravity = GravityFlags.Center 
                };
				_NoDataLabel.SetTextSize (ComplexUnitType.Px, Platform.Scale (20f));
				_NoDataLabel.SetBackgroundColor (Android.Graphics.Color.White);
				_NoDataLabel.SetTextColor (Android.Graphics.Color.Black);
				AddView (_NoDataLabel, LayoutParams.MatchParent, LayoutParams.MatchParent);
			} else
				_NoDataLabel.Text = text;
		}		
		
		/// <summary>
		/// Nothing appears until Show is first called, because neither the constructor nor
		/// SetDataSource creates a view by itself. When data is non-null and a chart already
		/// exists, Show does nothing, since SetDataSource has already given that chart the new
		/// data.
		/// </summary>
		public void Show()
		{
			if (_DataSource == null) 
			{
				if (_Chart != null) {
					_LabelAxis = _ValueAxis = null;
					_Chart.Clicked -= OnChartClicked;
					this.RemoveView (_Chart);
					_Chart.Dispose ();
					_Chart = null;
				}
				ShowNoDataText (_NoDataText);
				return;
			}
			if (_Chart == null) 
			{
				// The label and the chart both fill the frame, so the label is removed first to
				// keep the two from stacking.
				if (_NoDataLabel != null) {
					this.RemoveView (_NoDataLabel);
					_NoDataLabel.Dispose ();
					_NoDataLabel = null;
				}
				// BarChart takes its labels on AxisY and its values on AxisX, the reverse of
				// column and line charts. PieChart sets neither axis field, so the axis titles are
				// not applied to it.
				switch (Type) {
					case ChartType.BarChart :
						_Chart = new Renvaren.UI.MonoDroid.BarChart (Context);
						_LabelAxis = _Chart.AxisY;
						_ValueAxis = _Chart.AxisX;
						break;
					case ChartType.ColumnChart:
						_Chart = new Renvaren.UI.MonoDroid.ColumnChart (Context);
						_LabelAxis =_Chart.AxisX;
						_ValueAxis = _Chart.AxisY;
						break;
					case ChartType.LineChart :
						_Chart = new Renvaren.UI.MonoDroid.LineChart (Context)
                        { 
                            LinePointSize = 0 
                        };
						_LabelAxis = _Chart.AxisX;
						_ValueAxis = _Chart.AxisY;
						break;
					case ChartType.PieChart :
                        _Chart = new Renvaren.UI.MonoDroid.PieChart(Context);
						break;
					default:
						// This returns before the click handler is attached and leaves _Chart
						// null, so each later Show tries the switch again.
						ShowNoDataText ("Unsupported chart type. Turn off the legacy charts option.");
						return;
				}
				_Chart.Clicked += OnChartClicked;
				if (_Chart.AxisX != null) {
					_Chart.AxisX.DataLabels.TextSize = Platform.Scale(11);
					_Chart.AxisX.TitleTextSize = Platform.Scale(12);
				}
				if(_Chart.AxisY != null) {
					_Chart.AxisY.DataLabels.TextSize = Platform.Scale(11);
					_Chart.AxisY.TitleTextSize = Platform.Scale(12);
				}
				if(_Chart.Legend != null)
					_Chart.Legend.TextSize = Platform.Scale(10);
				if(_LabelAxis != null)
					_LabelAxis.Title =  _LabelAxisTitle;
				if(_ValueAxis != null)
					_ValueAxis.Title =  _ValueAxisTitle;

				_Chart.GridStrokeWidth = 1;
				_Chart.ValueFormatter = _ValueToTextConverter;
				_Chart.Title = _Title;
				// Bindings run before the data source is assigned, so the label and data series
				// are already on the chart when the data reaches it.
				UpdateBindings();
				_Chart.DataSource = _DataSource;
				AddView(_Chart, LayoutParams.MatchParent, LayoutParams.MatchParent);
			}
		}

		public int[] SeriesColors { get; set; }
		public string[] SeriesTitles { get; set; }

		public event EventHandler<ChartViewClickEventArgs> SeriesClick;

		void OnChartClicked (object sender, ChartItemEventArgs e)
		{
			if (SeriesClick != null)
				SeriesClick(this, new ChartViewClickEventArgs() { DataPointIndex = e.Index, SeriesIndex = e.SeriesIndex });
		}

		/// <summary>
		/// The first binding names the label series and each later binding one data series. With
		/// fewer than two bindings, the label series is null and the series collection is empty.
		/// Example: bindings {"Month", "[Sales]", "[Cost]"} with no SeriesTitles give the titles
		/// "Sales" and "Cost" once the brackets are trimmed, with colors from SeriesColors[0] and
		/// [1] when present.
		/// </summary>
		void UpdateBindings()
		{
			var dataSeries = new DataSeriesCollection ();
			if (_Bindings != null && _Bindings.Length >= 2) {
				_Chart.LabelSeries = new LabelSeries (_Bindings [0]);
				for (int i = 1; i < _Bindings.Length; i++) {
					// SeriesTitles is read without a length check, so when it is set it needs an
					// entry for each data binding. SeriesColors, by contrast, is bounds-checked.
					string title = (SeriesTitles != null) ? SeriesTitles[i-1] : _Bindings[i].Trim("[]".ToCharArray());
					var dSeries = new DataSeries (_Bindings [i]) { Title = title };
					int j = i - 1;
					if (SeriesColors != null && j < SeriesColors.Length)
						dSeries.Color = SeriesColors [j];
					dataSeries.Add (dSeries);
				}
			} else {
				_Chart.LabelSeries = null;
			}
			_Chart.DataSeriesCollection = dataSeries;
		}

		/// <summary>
		/// Empty input becomes null so that Show takes the no-data path. An ICollection is judged
		/// by its Count, and any other sequence by trying to read its first element. For example,
		/// an empty List has Count 0 and is stored as null.
		/// </summary>
		void SetDataSource (IEnumerable dataSource)
		{
			if (dataSource != null) { 
				var col = dataSource as ICollection;
				if (col != null) {
					if (col.Count <= 0) dataSource = null;
				} else { // let's try for empty dataSource
					var enu = dataSource.GetEnumerator ();
					if (enu == null || !enu.MoveNext ()) {
						dataSource = null;
					}
				}
			}
			_DataSource = dataSource;

			// Show is re-run only if the chart or the label already exists. Data set before the
			// first Show is held until Show is called.
			if (_Chart != null) {
				_Chart.DataSource = dataSource;
				Show ();
			} else if (_NoDataLabel != null)
				Show ();
		}

        public event EventHandler<FilterChangedEventArgs> FilterChanged;
        public void RaiseFilterChanged()
        {
            // The event fires only while the view is Visible, so a hidden or gone chart raises
            // nothing.
            if (this.Visibility == ViewStates.Visible)
            {
                if (FilterChanged != null)
                    FilterChanged(this, new FilterChangedEventArgs(FilterChangeKind.ValuesChanged));
            }
        }

        public FilterGroup FilterGroup
        {
            get
            {
                return _filterGroup;
            }
            set
            {
                // Caption and FilterGroup share one change event, and it is raised only when the
                // value actually changes.
                if (value != _filterGroup)
                {
                    _filterGroup = value;
                    var handler = CaptionFilterGroupChanged;
                    if (handler != null)
                        handler(this, EventArgs.Empty);
                }
            }
        }

        public string Caption
        {
            get
            {
                return _caption;
            }
            set
            {
                if (value != _caption)
                {
                    _caption = value;
                    var handler = CaptionFilterGroupChanged;
                    if (handler != null)
                        handler(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler CaptionFilterGroupChanged;

        #region IFilterView Members

        bool IFilterView.IsFilterVisible
        {
            get
            {
                return false;
            }
            // Filter UI is never shown for a chart, so the value written here is ignored.
            set
            {

            }
        }

        string IFilterView.EmptyFilterText
        { get; set; }

        string IFilterView.FilterText
        {
            get { return null; }
        }

        void IFilterView.SetFilterText(string text, bool raiseChangeEvent)
        { }
        #endregion

    }
}
