/*
 * Contracts for a chart view: ChartType picks one of twelve chart styles, and IChartView carries
 * titles, a data source, bindings, and series colours and titles, with Show as its only method.
 * Series clicks are reported through the separate IChartViewEvents interface, so a view can
 * implement IChartView without them.
 */
using System;

namespace Renvaren.UI
{
    public enum ChartType
    {
        Column,
        Bar,
        Line,
        Pie,
        Funnel,
        Donut,
        Gauge,
        Area,
        Offline,
        Bar2D,
        Column2D,
        BarHorizontal,
    }

    public interface IChartView : IView, IFilterView
    {
        ChartType Type { get; set; }
        string Title { get; set; }
        string ValueAxisTitle { get; set; }
        string LabelAxisTitle { get; set; }
        string SelectedName { get; set; }
        string GroupPropertyName { get; set; }
        string ChartStyle { get; set; }
        string InitStyle { get; set; }
        string DateGrouped { get; set; }

        string DateGroupedSelected { get; set; }
        bool isGroupingStacked { get; set; }
        string NoDataText { get; set; }
        System.Collections.IEnumerable DataSource { get; set; }
        string[] Bindings { get; set; }
        System.Collections.Generic.List<string[]> MultipleBindings { get; set; }
        int[] SeriesColors { get; set; }
        string[] SeriesTitles { get; set; }
        System.Collections.Generic.List<string[]> MultipleSeriesTitles { get; set; }
        bool isMultidimensionalArray { get; set; }
        Object JsonOfflineData { get; set; }
        /// <summary>
        /// Func&lt;double, string&gt; that turns a chart value into display text.
        /// </summary>
        System.Func<double, string> ValueToTextConverter { get; set; }

        void Show();
    }

    public interface IChartViewEvents
    {
        event EventHandler<ChartViewClickEventArgs> SeriesClick;
    }
}
