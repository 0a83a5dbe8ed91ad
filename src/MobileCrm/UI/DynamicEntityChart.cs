/*
 * Loads an entity's chart definitions from the UI configuration and from per-user private chart
 * files, and turns the selected one into an aggregate fetch query. It runs that query through a
 * DynamicRepository and converts the grouped rows into SeriesDataPoint lists for a chart view.
 * Drill-down rewrites the query held in RepositoryConfig: it filters on the clicked group and then
 * either regroups by another field or hands the filter to the paired list. HtmlChartView pushes
 * parameters and data to a chart web page through a JavaScript bridge, and DataOnlyChart passes
 * the data to a callback instead. PrivateChartEditor serves an HTML chart editor through
 * JavaScript callbacks and reads and writes the same line-based chart file format. Callers run
 * Initialize, then SetView, before Reload or IsLoaded trigger a query.
 */
namespace MobileCrm.UI
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Text;
	using Renvaren.UI;
	using Controllers;
	using Data;
	using Data.FetchXml;
	using Data.Logging.Usage;

	using FormPlacementPolicy = Renvaren.UI.FormPlacementPolicy;

	public class DynamicEntityChart
	{
		/// <summary>
		/// One name serves three purposes: the chart-picker filter item's name, the localization
		/// key for its caption, and the component group used to look up each chart's label.
		/// </summary>
		private const string ChartFilterName = "Chart";
		/// <summary>
		/// Pseudo property name placed in drill-down menus and passed to SelectDrillDownPropery to
		/// mean "show the matching records" rather than "regroup by this field". It is compared
		/// ordinally, so it must not equal a real attribute name.
		/// </summary>
		private const string CmdNameShowRecords = "$";

		public string EntityName { get; private set; }
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string ConfigPath { get; private set; }
		public string ChartName { get; set; }

		/// <summary>
		/// Copied from the selected chart definition by LoadChart. Null or empty offers every
		/// candidate property for drill-down, a semicolon-separated list restricts the choice to
		/// those names, and the single value "!" turns drill-down off.
		/// </summary>
		private string DrillDownFields { get; set; }

		private bool DrilldownEnabled { get { return DrillDownFields != "!"; } }


		/// <summary>
		/// Must run before SetupAllowedViews and before any chart loading, because both read
		/// EntityName and LoadCharts opens the UI config at ConfigPath.
		/// </summary>
		public void Initialize(string entityName, string configPath)
		{
			this.EntityName = entityName;
			this.ConfigPath = configPath;
		}

		[JsonProperty]
		public Dictionary<string, string> AllowedViews { get; set; }

		public string InitialView { get; set; }

		/// <summary>
		/// Called with (0, true) once a show-records drill-down has pushed its filter to the paired
		/// list. It is null-checked, so hosts without a second view can leave it unset.
		/// </summary>
		public Action<int, bool> FlipView { get; set; }

		public virtual void SetupAllowedViews(string configuration)
		{
			if (!string.IsNullOrEmpty(configuration))
			{
				string initView = null;
				string expEntityName = this.EntityName;
				Dictionary<string, string> allowedViews = new Dictionary<string, string>();
				// Splitting on both ':' and '.' produces a flat list that alternates entity and
				// view, so the loop reads pairs by stepping two at a time. The input must
				// therefore hold complete pairs with non-empty parts. An empty segment or a
				// trailing entity with no view would index past a string or the array.
				string[] arrAllowedViews = configuration.Split(new[] { ':', '.' });
				for (int index = 0; index < arrAllowedViews.Length; index += 2)
				{
					string entityName = arrAllowedViews[index];
					if (entityName[0] == '@')
						entityName = entityName.Substring(1);
					if (string.Compare(entityName, expEntityName, StringComparison.Ordinal) == 0)
					{
						string viewId = arrAllowedViews[index + 1];
						if (viewId[0] == '@')
						{
							viewId = viewId.Substring(1);
							initView = viewId;
						}

						// Dictionary.Add throws if the same view id appears twice for this entity.
						// Only the keys matter here, and ProcessChartConfiguration tests chart
						// names against them.
						allowedViews.Add(viewId, null);
					}
				}

				this.AllowedViews = allowedViews;
				this.InitialView = initView;
			}
		}

		/// <summary>
		/// Re-queries only while the chart is loaded. A completed background sync always triggers a
		/// reload. An entity modification triggers one only when its arguments name this chart's
		/// entity.
		/// </summary>
		public void OnApplicationEvent(ApplicationEvent e)
		{
			if (this.IsLoaded)
			{
				if (e.Kind == ApplicationEventKind.BackgroundSyncCompleted ||
					e.Kind == ApplicationEventKind.EntityModified && ((EntityModifiedEventArgs)e.Arguments).EntityName == EntityName)
				{
					Reload();
				}
			}
		}

		/// <summary>
		/// Charts from the UI configuration are filtered by AllowedViews. Charts from the user's
		/// private file for this entity are added afterwards with no filter, so every private chart
		/// appears even when the views are restricted.
		/// </summary>
		private void LoadCharts(Action<string, ChartDefinition> addChart)
		{
			Configuration conf = Configuration.Instance;

			using (StreamReader reader = conf.OpenUIConfig(GetType(), this.ConfigPath, true))
			{
				if (reader != null)
				{
					ProcessChartConfiguration(reader, AllowedViews, addChart);
				}
			}

			string chartFile = Path.Combine(PrivateChartEditor.GetDirectoryName(), this.EntityName + PrivateChartEditor.privateChartFileExtension);
			if (conf.FileExists(chartFile))
			{
				using (StreamReader reader = conf.OpenStorageReader(chartFile))
					ProcessChartConfiguration(reader, null, addChart);
			}
		}

		/// <summary>
		/// Each chart block holds these lines in order: version, name, type number, colors (v2 and
		/// later), fetch XML, drill-down fields (v4 and later), then donut ratio, pie label style
		/// and chart style (v5), gauge constants (v5 gauge charts only), and finally a separator
		/// line. The same layout is written by PrivateChartEditor.SaveChartDefinition.
		/// </summary>
		private void ProcessChartConfiguration(StreamReader reader, Dictionary<string, string> allowedViews, Action<string, ChartDefinition> addChart)
		{
			{
				// Filtering applies only when a non-empty set exists that has no "*" key. A null
				// set, an empty set, or one holding "*" lets every chart through.
				bool hasAllowed = allowedViews != null && allowedViews.Count > 0 && !allowedViews.ContainsKey("*");
				while (!reader.EndOfStream)
				{
					string ver = reader.ReadLine();
					int version = ViewParser.TryParseVersion(ver);
					// Any version outside 1 to 5 throws, which stops the reading of the remaining
					// blocks in this stream.
					if (version < 1 || version > 5) throw new InvalidOperationException("Invalid DynamicEntityChart file format '" + ver + "'");

					ChartDefinition chart = new ChartDefinition();
					chart.Name = reader.ReadLine();
					chart.Type = (Renvaren.UI.ChartType)int.Parse(reader.ReadLine(), NumberFormatInfo.InvariantInfo);
					// Defaults for blocks older than v5, which carry no donut ratio or chart style
					// lines.
					chart.DonutRatio = 50;
					chart.ChartStyle = 0;
					// new format since v2
					if (version != 1)
					{
						string[] scolors = reader.ReadLine().Split(';');
						chart.Colors = scolors.Select(colDef => int.Parse(colDef, NumberFormatInfo.InvariantInfo)).ToArray();
					}

					chart.Fetch = reader.ReadLine();

					// new format since v4
					if (version > 3)
					{
						chart.DrillDown = reader.ReadLine();
					}

					// new format since v5
					if (version > 4)
					{
						chart.DonutRatio = int.Parse(reader.ReadLine(), NumberFormatInfo.InvariantInfo);
						chart.PieLabelStyle = (PieSettings.LabelStyle)int.Parse(reader.ReadLine(), NumberFormatInfo.InvariantInfo);
						chart.ChartStyle = int.Parse(reader.ReadLine(), NumberFormatInfo.InvariantInfo);
						if (chart.Type == Renvaren.UI.ChartType.Gauge)
							chart.ConstantValues = reader.ReadLine();
					}

					// Consumes the separator line that ends each block, so the next iteration
					// starts at a version line.
					reader.ReadLine();

					if (hasAllowed == false || allowedViews.ContainsKey(chart.Name))
						addChart(Localization.GetComponentLabel(this.EntityName, ChartFilterName, chart.Name), chart);
				}
			}
		}

		/// <summary>
		/// Adds every chart as an option on the picker, sorts the options by label, and selects
		/// InitialView by chart name. If InitialView is unset or matches no chart, the first sorted
		/// option is selected.
		/// </summary>
		private void LoadConfiguration(FilterItem charts)
		{
			LoadCharts((label, chart) => charts.AddOption(label, chart));

			// The sort is by display label, so the selected index refers to label order and not to
			// file order.
			charts.Values.Sort((a, b) => string.Compare(a.Key, b.Key));

			int indexOfChart = 0;
			if (!string.IsNullOrEmpty(this.InitialView))
			{
				indexOfChart = charts.Values.IndexOf(e => ((ChartDefinition)e.Value).Name == InitialView);
			}

			if (indexOfChart < 0)
			{
				indexOfChart = 0;
			}

			charts.SelectedIndex = indexOfChart;
		}

		/// <summary>
		/// Applies the picker's current chart to the view and resets RepositoryConfig to that
		/// chart's query. Any drill-down is discarded as a result, which is why ResetChart and
		/// ChartView_FilterChanged call it.
		/// </summary>
		private void LoadChart()
		{
			var chart = (ChartDefinition)m_filterItem.SelectedValue;

			var colors = chart.Colors;
			if (colors != null && colors.Length > 0)
			{
				this.ChartView.SeriesColors = colors;
			}
			// The type must be set before Settings is read below, because the HtmlChartView.Type
			// setter replaces the settings object with one that matches the type.
			this.ChartView.Type = chart.Type;

			string fetchData = chart.Fetch;
			// put the correct paired list filter
			if (this.PairedList != null)
			{
				var fetch = Data.FetchXml.Fetch.Deserialize(fetchData);
				ClearFilter(fetch.Entity);
				fetchData = fetch.Serialize();
			}
			// RepositoryConfig is the serialized query that LoadDataSource runs and that
			// drill-down rewrites. This assignment is what undoes a previous drill-down.
			this.RepositoryConfig = fetchData;

			this.DrillDownFields = chart.DrillDown;
			this.m_isDrilldown = false;


			var htmlView = this.ChartView as HtmlChartView;
			var stngs = htmlView != null ? htmlView.Settings : null;
			if (stngs != null)
			{
				// The settings cast below only succeeds when the type matches. For example, a Pie
				// chart gets PieSettings from the Type setter, so its donut ratio and label style
				// are applied.
				stngs.DisableDrilldown = !this.DrilldownEnabled;
				switch (chart.Type)
				{
					default:
						break;
					case Renvaren.UI.ChartType.Pie:
					case Renvaren.UI.ChartType.Donut:
						var pieSettings = stngs as PieSettings;
						if (pieSettings != null)
						{
							pieSettings.DonutRatio = chart.DonutRatio;
							pieSettings.PieLabelStyle = chart.PieLabelStyle;
						}
						break;
					case Renvaren.UI.ChartType.Area:
						var areaSettings = stngs as AreaSettings;
						if (areaSettings != null)
						{
							areaSettings.Style = (AreaSettings.StyleEnum)chart.ChartStyle;
						}
						break;
					case Renvaren.UI.ChartType.Bar2D:
					case Renvaren.UI.ChartType.Column2D:
						var barSettings = stngs as BarSettings;
						if (barSettings != null)
						{
							barSettings.Style = (BarSettings.StyleEnum)chart.ChartStyle;
						}
						break;
					case Renvaren.UI.ChartType.Gauge:
						var guageSettings = stngs as GaugeSettings;
						guageSettings.ConstantValues = chart.ConstantValues;
						break;
				}
			}
		}

		/// <summary>
		/// Returns chart name mapped to display label. It is built through the entity's chart
		/// controller, so the controller's AllowedViews filter applies. A private chart with the
		/// same name as a configured chart overwrites it, because the indexer assigns rather than
		/// adds.
		/// </summary>
		public static Dictionary<string, string> GetChartsConfigurations(string entityName)
		{
			var charts = new Dictionary<string, string>();
			if (ControllerFactory.Instance.HasChart(entityName))
			{
				var chartConfigs = ControllerFactory.Instance.GetChartController(entityName);
				chartConfigs.LoadCharts((label, chart) => charts[chart.Name] = label);
			}
			return charts;
		}

		private FilterItem m_filterItem;
		/// <summary>
		/// Order matters here: the picker is filled, then LoadChart sets the query and type, and
		/// only then are the filter group, the events and the caption attached. Passing null only
		/// clears ChartView.
		/// </summary>
		public void SetView(Renvaren.UI.IChartView chartView)
		{
			this.ChartView = chartView;

			if (chartView != null)
			{
				m_filterItem = new FilterItem(ChartFilterName, Localization.Get(ChartFilterName));
				LoadConfiguration(m_filterItem);

				LoadChart();

				var list = this.PairedList;
				var filter = list != null ? list.FilterGroup : null;
				// has chart config
				if (this.m_filterItem.Values.Count > 1)
				{
					var filters = filter != null ? filter.Filters : null;
					filter = new FilterGroup();
					if (filters != null)
					{
						foreach (var f in filters)
							filter.Filters.Add(f);
					}
					filter.Filters.Add(this.m_filterItem);
				}
				if (filter != null)
				{
					chartView.FilterChanged += this.ChartView_FilterChanged;
				}

				var chart = chartView as IChartViewEvents;
				if (chart != null)
					chart.SeriesClick += ev_SeriesClick;

				chartView.FilterGroup = filter;
				this.UpdateCaption();
			}
		}

		/// <summary>
		/// A negative DataPointIndex means the selection was cleared. While drilled down, this
		/// offers a reset. Otherwise the clicked point's group value drives the action, chosen
		/// either by the HTML chart's click type or by a menu of drill-down properties.
		/// </summary>
		private void ev_SeriesClick(object sender, ChartViewClickEventArgs e)
		{
			var source = this.ChartView.DataSource as List<SeriesDataPoint>;
			if (source != null)
			{
				if (e.DataPointIndex < 0)
				{
					//deselect event
					if (this.m_isDrilldown && this.DrilldownEnabled)
					{
						this.ChartView.Form.MessageBox(x => { ResetChart(); }, Localization.Get("Chart.Drilldown"), false, Localization.Get("Cmd.Cancel"), new string[] { Localization.Get("Cmd.ResetChart") });
					}
				}
				else
				{
					var filterProperty = source[e.DataPointIndex];
					List<KeyValuePair<string, string>> props = null;
					var htmlArg = e as HtmlChartEventArgs;
					if (htmlArg != null)
					{
						props = GetFetchProperties(false);
						// The web page reports the chart type it currently shows, and that type is
						// copied back before acting. This keeps the view's type and settings in
						// line with what the user sees.
						this.ChartView.Type = (Renvaren.UI.ChartType)htmlArg.TypeOfchart;
						switch (htmlArg.TypeOfClick)
						{
							case HtmlChartClick.ChangeChart:
								{
									// Switching chart type counts as a drill-down only when
									// drill-down is enabled. The reload then re-queries with the
									// current RepositoryConfig.
									this.m_isDrilldown = this.DrilldownEnabled;
									((HtmlChartView)this.ChartView).Settings.DisableDrilldown = !this.DrilldownEnabled;
									Reload();
								}
								break;
							case HtmlChartClick.ResetChart:
								{
									ResetChart();
								}
								break;
							case HtmlChartClick.SelectField:
								{
									this.ChartView.Form.MessageBox(x =>
									{
										// The chosen entry is returned to the page as the JSON
										// string of KeyValuePair.ToString(), which has the form
										// "[key, value]". The page receives the property name and
										// its label together.
										htmlArg.Callback(Json.Stringify(props[x].ToString()));
									}, Localization.Get("Chart.Drilldown"), false, Localization.Get("Cmd.Cancel"), props.Select(kv => kv.Value).ToArray());
								}
								break;
							case HtmlChartClick.ShowRecords:
								{
									SelectDrillDownPropery(CmdNameShowRecords, filterProperty);
								}
								break;
							case HtmlChartClick.DrawChart:
								{
									SelectDrillDownPropery(htmlArg.groupPropertyName, filterProperty);
								}
								break;
						}

					}
					else
					{
						// Native views get a single menu. It lists "reset" (null key) when drilled
						// down, "show records" when a paired list exists, and then the drill-down
						// fields. No menu appears when none of these apply.
						props = GetFetchProperties(true);
						if (props.Count > 0)
						{
							this.ChartView.Form.MessageBox(x =>
							{
								SelectDrillDownPropery(props[x].Key, filterProperty);
							}, Localization.Get("Chart.Drilldown"), false, Localization.Get("Cmd.Cancel"), props.Select(kv => kv.Value).ToArray());
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns key/label pairs for drill-down menus. A null key means reset and
		/// CmdNameShowRecords means show records. Property keys come from the chart entity's
		/// metadata, restricted by DrillDownFields, and the list is empty when drill-down is
		/// disabled and no extra options were requested.
		/// </summary>
		private List<KeyValuePair<string, string>> GetFetchProperties(bool displayAdditionalOptions)
		{
			var fetch = Fetch.Deserialize(RepositoryConfig);
			var entity = Metadata.Entities[EntityName];
			var commands = new List<KeyValuePair<string, string>>();
			if (displayAdditionalOptions)
			{
				if (this.m_isDrilldown)
				{
					commands.Add(new KeyValuePair<string, string>(null, Localization.Get("Cmd.ResetChart")));
				}

				if (this.PairedList != null)
				{
					commands.Add(new KeyValuePair<string, string>(CmdNameShowRecords, Localization.Get("Cmd.ShowRecords")));
				}
			}

			if (this.DrilldownEnabled)
			{
				string propList = this.DrillDownFields;

				HashSet<string> enabledProps = null;
				if (!string.IsNullOrEmpty(propList))
				{
					enabledProps = new HashSet<string>(propList.Split(';'));
				}

				foreach (var prop in entity.Properties)
				{
					if (prop.Type != CrmType.Lookup && prop.Type != CrmType.Lookup)
					{
						if (enabledProps == null || enabledProps.Contains(prop.Name))
						{
							commands.Add(new KeyValuePair<string, string>(prop.Name, Localization.Get(entity.Name, prop.Name)));
						}
					}
				}
			}
			return commands;
		}

		/// <summary>
		/// Filters the current query to the clicked group. It then either hands that query to the
		/// paired list (CmdNameShowRecords) or regroups it by groupPropertyName and reloads. A null
		/// or empty name resets the chart after logging. The clicked point must come from the
		/// current data, because its group value is matched against the query's group-by column.
		/// </summary>
		private void SelectDrillDownPropery(string groupPropertyName, SeriesDataPoint filterProperty)
		{
			var fetch = Fetch.Deserialize(this.RepositoryConfig);

			UsageLogger.LogFeature("Chart.Drilldown", fetch != null && fetch.Entity != null ? fetch.Entity.Name : null,
				groupPropertyName == null ? "ResetChart" :
				(groupPropertyName == CmdNameShowRecords ? "ShowRecords" : groupPropertyName));

			if (string.IsNullOrEmpty(groupPropertyName))
			{
				ResetChart();
				return;
			}

			MobileCrm.Data.FetchXml.Attribute refGroupAttr = null;
			// Finds the entity, main or linked, that holds the first group-by attribute. The
			// search also clears that entity's orders and makes each link on the path an inner
			// join. Without a group-by column nothing changes.
			var groupByEntity = FindGroupByColumn(fetch.Entity, ref refGroupAttr);
			if (groupByEntity == null)
				return;

			//remove explicit group by clauses
			groupByEntity.Attributes.RemoveAll(a => a.GroupBy == true);

			string groupBy = refGroupAttr.Name;
			var filter = groupByEntity.Filter;

			//add filter condition groupby == group name
			var groupValue = filterProperty.LabelValue;
			// Date-grouped points carry their parts joined by ';' in the order built by
			// DoLoadDataSource, for example "2;7" with grouping "year;quarter". Each part is
			// turned into a half-open range [from, to). An unrecognized grouping leaves both
			// bounds at the current UTC time.
			if (filterProperty.LabelDateGroup != null)
			{
				DateTime from = DateTime.UtcNow, to = from;
				string[] filterComponents = groupValue.ToString().Split(';');
				var groupBits = filterProperty.LabelDateGroup.Split(';');
				switch (filterProperty.LabelDateGroup)
				{
					//time spans
					case "year;month;day":
						// For example, parts Y;M;D give from = that day at midnight and to = the
						// next midnight.
						from = new DateTime(int.Parse(filterComponents[0]), int.Parse(filterComponents[1]), int.Parse(filterComponents[2])); to = from.AddDays(1);
						break;
					case "year;week":
						{
							//according to week definition in FetchXmlToSql.GroupByDateTimeFields
							var startOfYear = new DateTime(int.Parse(filterComponents[0]), 1, 1);
							var startOfFirstWeek = FetchXmlToSql.StartOfWeek(startOfYear);
							// For example, week 3 starts 14 days after the start of the first
							// week, and its range is seven days long before the clamp to the
							// year's bounds.
							from = startOfFirstWeek.AddDays(7 * (int.Parse(filterComponents[1]) - 1));
							to = from.AddDays(7);

							// clamp to year
							if (from < startOfYear)
								from = startOfYear;
							var endOfYear = startOfYear.AddYears(1);
							if (to > endOfYear)
								to = endOfYear;
						}
						break;
					case "year;month":
						from = new DateTime(int.Parse(filterComponents[0]), int.Parse(filterComponents[1]), 1, 0, 0, 0); to = from.AddMonths(1);
						break;
					case "year;quarter":
						// For example, quarter 3 starts at January 1 plus 6 months (the first day
						// of the seventh month) and ends 3 months later.
						from = new DateTime(int.Parse(filterComponents[0]), 1, 1, 0, 0, 0).AddMonths((int.Parse(filterComponents[1]) - 1) * 3); to = from.AddMonths(3);
						break;
					case "year":
						from = new DateTime(int.Parse(filterComponents[0]), 1, 1, 0, 0, 0); to = from.AddYears(1);
						break;
				}
				// Two conditions on the same group-by column give ge from and lt to, so a record
				// at exactly the end bound belongs to the next group.
				filter.Where(groupBy, "ge", from);
				filter.Where(groupBy, "lt", to);
			}
			else
			{
				// Lookup values are compared by Id. A null group value (the "(Empty)" point) uses
				// the "null" operator instead of "eq".
				var id = groupValue as IReference;
				if (id != null)
					groupValue = id.Id;
				var cond = groupValue == null ? "null" : "eq";
				filter.Where(groupBy, cond, groupValue);
			}

			// Show-records path: the filtered aggregate query goes to the paired list as its chart
			// filter, and the chart itself is not reloaded.
			if (string.Compare(groupPropertyName, CmdNameShowRecords, StringComparison.Ordinal) == 0)
			{
				string queryXml = fetch.Serialize();

				BaseEntityList list = (BaseEntityList)this.PairedList;
				// The marker text is set without raising a change event. LoadDataSource recognizes
				// this marker and treats the list's text filter as empty.
				list.ListView.SetFilterText("⚡", false);

				list.ChartFilter = queryXml;
				if (FlipView != null)
					FlipView(0, true);
			}
			else
			{
				//use the selected column as the local group by criteria
				string groupByOrderPart = null;
				// DateTime columns chosen for drill-down are grouped by day. LoadDataSource later
				// adds the hidden month and year groups, so labels become full dates.
				if (fetch.Entity.Meta[groupPropertyName].Type == CrmType.DateTime)
					groupByOrderPart = "day";

				// Clearing Count removes any top/bottom row limit, so the drilled chart shows
				// every group inside the filtered slice.
				fetch.Count = null;
				var primaryEntity = fetch.Entity;
				if (primaryEntity.Attributes == null)
					primaryEntity.Attributes = new List<Data.FetchXml.Attribute>();
				primaryEntity.Attributes.Add(new MobileCrm.Data.FetchXml.Attribute() { Name = groupPropertyName, GroupBy = true, Alias = "chartgroupby", DateGrouping = groupByOrderPart });

				// The previous orders are replaced by a single order on the new "chartgroupby"
				// alias, so the groups come back sorted by the new field.
				if (primaryEntity.Orders == null)
					primaryEntity.Orders = new List<MobileCrm.Data.FetchXml.Order>();
				else
					primaryEntity.Orders.Clear();
				primaryEntity.Orders.Add(new MobileCrm.Data.FetchXml.Order() { Alias = "chartgroupby" });

				this.RepositoryConfig = fetch.Serialize();
				this.m_isDrilldown = true;
				this.Reload();
			}
		}

		/// <summary>
		/// Runs when the chart picker or the paired list's filter changes. The definition is always
		/// reloaded, which resets drill-down, but the query runs only while loaded. This avoids a
		/// query for a hidden chart.
		/// </summary>
		private void ChartView_FilterChanged(object sender, EventArgs e)
		{
			LoadChart();
			if (this.m_isLoaded)
				LoadDataSource();
		}

		/// <summary>
		/// Discards drill-down by restoring the selected definition's query, then re-runs it
		/// regardless of IsLoaded.
		/// </summary>
		private void ResetChart()
		{
			LoadChart();
			LoadDataSource();
		}

		/// <summary>
		/// The caption is the paired list's caption followed by the chart's label. For example,
		/// "Open" and "By owner" give "Open By owner". Without a list caption, only the chart label
		/// is used.
		/// </summary>
		private void UpdateCaption()
		{
			string chartName = null;
			if (this.m_filterItem != null)
			{
				chartName = this.m_filterItem.SelectedText;
			}
			if (this.PairedList != null && this.PairedList.ListView != null)
			{
				var caption = this.PairedList.ListView.Caption;
				if (!string.IsNullOrEmpty(caption))
				{
					chartName = caption + " " + chartName;
				}
			}
			this.ChartView.Caption = chartName;
		}

		/// <summary>
		/// Setting true runs a query. Setting false cancels any running query, drops the data or
		/// unloads the page, and forgets the repository. Repeating the current value does nothing.
		/// </summary>
		private bool m_isLoaded;
		public bool IsLoaded
		{
			get { return m_isLoaded; }
			set
			{
				if (m_isLoaded != value)
				{
					m_isLoaded = value;

					if (m_isLoaded)
					{
						Reload();
					}
					else
					{
						UpdateCaption();
						ClearOnlineQuery();
						var htmlChart = this.ChartView as HtmlChartView;
						if (htmlChart != null)
							htmlChart.Unload();
						else
							this.ChartView.DataSource = null;
						m_repository = null;
					}
				}
			}
		}

		/// <summary>
		/// Sets the backing field directly so that the IsLoaded setter's own reload does not run a
		/// second query.
		/// </summary>
		public void Reload()
		{
			LoadDataSource();
			m_isLoaded = true;
		}

		/// <summary>
		/// The list shown next to the chart. When set, its filters replace the chart's, its caption
		/// prefixes the chart's, and drill-down can show its records.
		/// </summary>
		public IDynamicEntityList PairedList { get; set; }

		/// <summary>
		/// Builds and starts the aggregate query. Any running query is cancelled first, the paired
		/// list's filter is merged in, and the date groups are normalized. A loading text is shown
		/// until LoadDataSourceOnlineCompleted delivers the rows. Subclasses may adjust the final
		/// query through CustomizeQuery.
		/// </summary>
		protected virtual void LoadDataSource()
		{
			ClearOnlineQuery();
			var fetch = Fetch.Deserialize(this.RepositoryConfig);
			if (this.PairedList != null)
			{
				var pairedFilter = string.Empty;
				if (this.PairedList.ListView != null)
				{
					pairedFilter = this.PairedList.ListView.FilterText;
				}
				// The drill-down marker set by SelectDrillDownPropery stands for "no text filter"
				// here. Passing it as search text would filter the list query by the marker
				// itself.
				if (pairedFilter == "⚡")
				{
					//there was a drilldown operation that changed the default filter

					pairedFilter = null;
				}
				var fetchPaired = this.PairedList.LoadDataQuery(pairedFilter);
				fetch.MergeFilter(fetchPaired);
			}

			// update caption
			UpdateCaption();

			// The query must be aggregate, so that rows come back grouped with aggregate columns.
			// DoLoadDataSource relies on this to tell group-by columns from aggregate ones.
			fetch.IsAggregate = true;
			//look for dateGroup: day attributes. if we find one, sort ascending by the date (we know that there can be only one grouped day)
			var groupDays = fetch.Entity.Attributes == null
				? null :
				fetch.Entity.Attributes.Where(a => !string.IsNullOrEmpty(a.DateGrouping)).ToList();
			if (groupDays != null && groupDays.Count > 0)
			{
				var groupDay = groupDays[0];
				if (groupDays.Count > 1)
				{
					//prefer more descriptive groups
					var avail = new[] { "day", "week", "month", "quarter", "year" };
					// OrderBy sorts by position in the array, so "day" wins over "week" and so on.
					// For example, attributes grouped by "month" and "day" keep the day attribute.
					groupDay = groupDays.OrderBy(a => avail.IndexOf(x => x == a.DateGrouping)).FirstOrDefault();

					//remove the others
					fetch.Entity.Attributes.RemoveAll(a => a.GroupBy == true && a != groupDay);
					// Orders are dropped only for aliases of the discarded date groups, and orders
					// on other columns stay.
					fetch.Entity.Orders.RemoveAll(a => a.Alias != groupDay.Alias && groupDays.Any(x => x.Alias == a.Alias));
				}

				//if the days are selected, add hidden month and year groupings
				//if the month is not already there
				var groupDateBreakdown = groupDay.DateGrouping;
				if (groupDateBreakdown == "day")
				{
					fetch.Entity.Attributes.Add(new MobileCrm.Data.FetchXml.Attribute()
					{
						GroupBy = true,
						Name = groupDay.Name,
						DateGrouping = "month",
						Alias = "dategroupmonth"
					});
					// Hidden month and year groups are added, with orders inserted at the front. A
					// "day" group ends with orders [dategroupyear, dategroupmonth, chartgroupby].
					// Reading columns in reverse later yields the parts in the order
					// "year;month;day".
					fetch.Entity.Orders.Insert(0, new MobileCrm.Data.FetchXml.Order() { Alias = "dategroupmonth" });
				}
				//if the year is not already there
				if (groupDateBreakdown != "year")
				{
					fetch.Entity.Attributes.Add(new MobileCrm.Data.FetchXml.Attribute()
					{
						GroupBy = true,
						Name = groupDay.Name,
						DateGrouping = "year",
						Alias = "dategroupyear"
					});
					fetch.Entity.Orders.Insert(0, new MobileCrm.Data.FetchXml.Order() { Alias = "dategroupyear" });
				}
			}

			CustomizeQuery(fetch);
			m_repository = new DynamicRepository(fetch, null, true);
			// The old data is cleared and the loading text is shown before the query starts. The
			// same view then receives the results or the no-data text in DoLoadDataSource.
			this.ChartView.DataSource = null;
			this.ChartView.NoDataText = Localization.Get("Msg.Loading");
			this.ChartView.Show();

			// The returned handle is kept so that ClearOnlineQuery can cancel a query that is
			// still running when a new one starts or the chart unloads.
			m_loadRequest = m_repository.LoadList(Configuration.Instance.IsOnline,
				LoadDataSourceOnlineCompleted, null);
		}

		/// <summary>
		/// Clears the filter on the entity and, recursively, on every linked entity. Link structure
		/// and attributes are kept.
		/// </summary>
		private static void ClearFilter(Data.FetchXml.Entity e)
		{
			e.Filter = null;
			var links = e.Links;
			if (links != null)
			{
				foreach (var l in links)
				{
					ClearFilter(l);
				}
			}
		}

		/// <summary>
		/// Depth-first search through linked entities. The entity's own attributes are checked
		/// before its links, and the first attribute with GroupBy set wins. groupBy receives that
		/// attribute. Every link on the way back up is switched to an inner join, and the found
		/// entity's orders are removed.
		/// </summary>
		private static MobileCrm.Data.FetchXml.Entity FindGroupByColumn(Data.FetchXml.Entity entity, ref MobileCrm.Data.FetchXml.Attribute groupBy)
		{
			if (entity.Attributes != null)
			{
				groupBy = entity.Attributes.FirstOrDefault(a => a.GroupBy);
				if (groupBy != null)
				{
					if (entity.Orders != null)
						entity.Orders = null;
					return entity;
				}
			}

			if (entity.Links != null)
			{
				foreach (var link in entity.Links)
				{
					var fe = FindGroupByColumn(link, ref groupBy);
					if (fe != null)
					{
						link.LinkType = "inner";
						return fe;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Sorting casts the ordered column to int. A null or non-integer value there would throw
		/// during the sort.
		/// </summary>
		private static IEnumerable<DynamicEntity> FixOrderBy(IEnumerable<MobileCrm.Data.DynamicEntity> source, Fetch fetchXml)
		{
			var fe = fetchXml.Entity;
			//fiscal year/fiscal period is a special case: sql view sorts reverse chronologically by default
			//we need to re-sort it
			if (fe.Name == "goal"
				&& fe.Orders != null && fe.Orders.Count > 0)
			{
				string orderBy = fe.Orders[0].Alias;
				if (fe.Attributes.Any(a => a.GroupBy == true && a.Name == "fiscalperiod" && a.FullName == orderBy))
				{
					var arr = source.ToList();
					arr.Sort((a, b) => (int)a[orderBy] - (int)b[orderBy]);
					source = arr;
				}
			}
			return source;
		}

		/// <summary>
		/// Turns the aggregate rows into chart points. Each row becomes one point: the group-by
		/// columns form its label and group value, and the aggregate columns form its values.
		/// Titles, bindings, precision and currency are derived from the columns and the first row.
		/// The result is then handed to the view and shown.
		/// </summary>
		void DoLoadDataSource(IEnumerable<MobileCrm.Data.DynamicEntity> source, Fetch fetchXml)
		{
			object currency = null;
			IList<string> mathAggregates = new string[] { "avg", "max", "min", "sum" };
			bool isMoneyAggregate = false;
			var data = new List<SeriesDataPoint>();
			// Count limits the points even when the source returns more rows. For example, Count
			// "3" processes rows 0 to 2 and then stops.
			int limit = !string.IsNullOrEmpty(fetchXml.Count) ? Int32.Parse(fetchXml.Count, NumberFormatInfo.InvariantInfo) : Int32.MaxValue;
			int rowNumber = 0;
			int prec = -1;
			string labelAxisTitle = null;
			var valueAxisTitle = new List<string>();
			bool tookColumnNames = false;
			int moneyPrec = -1;
			var serieInfo = new List<Dictionary<string, object>>();
			bool isMoneyAttBase = false;

			source = FixOrderBy(source, fetchXml);
			foreach (var row in source)
			{
				if (rowNumber++ >= limit)
					break;

				var values = new List<object>();
				string label = null;
				string groupingType = null;
				object groupValue = null;
				var properties = row.Repository.Properties;
				// Columns are read from last to first, so values, titles and date parts are
				// collected in reverse column order. serieInfo, SeriesTitles and the reversed
				// bindings below undo this for the series.
				for (int i = properties.Count - 1; i >= 0; --i)
				{
					var filtered = properties[i];
					if (filtered.Aggregate != null)
					{
						if (!tookColumnNames)
						{
							// Gauge charts use the column alias as the title. Other charts use a
							// localized "FmtChart.<aggregate>" format around the attribute's
							// display name.
							if (this.ChartView.Type == Renvaren.UI.ChartType.Gauge && !string.Empty.Equals(filtered.Alias))
							{
								valueAxisTitle.Add(filtered.Alias);
							}
							else
							{
								var attributeDisplayName = Localization.Get(filtered.MetaProperty.Entity.Name, filtered.Name);
								valueAxisTitle.Add(Localization.Format("FmtChart." + filtered.Aggregate, attributeDisplayName));
							}
						}
						// Per-series formatting is derived from the first row only, and rowNumber
						// is already 1 here after the post-increment.
						if (rowNumber == 1)
						{
							var info = new Dictionary<string, object>();

							// Only avg, max, min and sum keep the attribute's precision. Money
							// records its precision and the money flag, Double and Decimal use the
							// attribute precision, BigInt uses 0, and counts use 0. prec holds the
							// value from the last such column read.
							if (mathAggregates.IndexOf(filtered.Aggregate) >= 0)
							{
								var meta = filtered.MetaProperty;
								switch (meta.Type)
								{
									case CrmType.Money:
										moneyPrec = filtered.MetaProperty.Precision;
										isMoneyAggregate = true;
										info["IsMoneyAggregate"] = true;
										info["Precision"] = moneyPrec;
										if (filtered.Name.EndsWith("_base", StringComparison.Ordinal))
											isMoneyAttBase = true;
										break;
									case CrmType.Double:
									case CrmType.Decimal:
										prec = filtered.MetaProperty.Precision;
										break;
									case CrmType.BigInt:
										prec = 0;
										break;
								}
								if (meta.Type != CrmType.Money)
									info["Precision"] = prec;
							}
							else
							{
								info["Precision"] = 0;
							}

							// Inserting at the front reverses the reverse iteration, so serieInfo
							// follows the query's column order.
							serieInfo.Insert(0, info);
						}
						values.Add(row.GetPropertyValue(i, false));
					}
					else if (filtered.GroupBy)
					{
						// The display text (true) becomes the label, while the raw value (false)
						// becomes the group value that drill-down filters on.
						var x = row.GetPropertyValue(i, true);
						if (x != null)
						{
							label = x.ToString();
							if (labelAxisTitle == null)
							{
								labelAxisTitle = Localization.Get(filtered.MetaProperty.Entity.Name, filtered.Name);
							}
							var logicalValue = row.GetPropertyValue(i, false);
							if (groupValue == null)
							{
								groupValue = logicalValue;
								groupingType = filtered.DateGrouping;
							}
							else
							{
								// Concatenating onto an object produces a string. For example,
								// year 2 then month 7 give groupValue "2;7" and groupingType
								// "year;month".
								groupValue += ";" + logicalValue;
								groupingType += ";" + filtered.DateGrouping;
							}
						}
					}
				}
				if (valueAxisTitle.Count > 0)
					tookColumnNames = true;

				// Currency comes from the first offline row that has a money aggregate. Online
				// rows are skipped here and fall back to the manager's currency below.
				if (isMoneyAggregate && currency == null && !row.IsOnline)
					row.TryGetValue("transactioncurrencyid", out currency);

				if (groupingType != null && groupValue != null)
				{
					var gvs = groupValue.ToString().Split(';');
					// check if all group values were found
					if (gvs.All(x => !string.IsNullOrEmpty(x)))
					{
						switch (groupingType)
						{
							//date spans
							case "year;month;day":
								label = new DateTime(int.Parse(gvs[0]), int.Parse(gvs[1]), int.Parse(gvs[2])).ToShortDateString();
								break;
							case "year;week":
								label = Localization.Format("FmtChart.WeekOfYear", gvs[1], gvs[0]);
								break;
							case "year;month":
								label = ParseMonth(gvs[1]) + " " + gvs[0];
								break;
							case "year;quarter":
								label = Localization.Format("FmtChart.QuarterOfYear", gvs[1], gvs[0]);
								break;
						}
					}
					if (data.Count == 0)
					{
						//first point - add format indicator
						var groupBits = groupingType.Split(';');
						// The axis title is wrapped by the format for the finest part. For
						// example, "year;month;day" uses "FmtChart.day".
						labelAxisTitle = Localization.Format("FmtChart." + groupBits.LastOrDefault(), labelAxisTitle);
					}
				}
				// Empty group labels become "(Empty)". The point still carries its null group
				// value, so drill-down filters with the "null" condition.
				if (string.IsNullOrEmpty(label))
					label = "(Empty)";

				data.Add(new SeriesDataPoint(label, values.ToArray(), groupValue, groupingType));
			}

			var chart = this.ChartView;
			// Without a row currency, the server currency is used. Online queries on non-"_base"
			// money columns switch to the default currency instead.
			if (isMoneyAggregate && currency == null)
			{
				currency = MobileCrm.Data.CurrencyManager.Instance.ServerCurrency;
				if (Configuration.Instance.IsOnline && !isMoneyAttBase)
					currency = MobileCrm.Data.CurrencyManager.Instance.DefaultCurrency;
			}

			var htmlView = chart as HtmlChartView;
			if (htmlView != null)
			{
				//for local clicks
				if (this.PairedList != null)
					htmlView.ShowRecords = true;

				var curObj = currency as Data.CurrencyManager.Currency;
				if (curObj != null)
				{
					htmlView.Currency = curObj.Code;
					htmlView.CurrencySymbol = curObj.Symbol;
					// An explicit money precision takes priority over the currency's precision.
					// Without a currency, prec is used, which stays -1 when no numeric aggregate
					// set it.
					htmlView.ValuePrecision = moneyPrec >= 0 ? moneyPrec : curObj.Precision;
				}
				else
				{
					htmlView.Currency = null;
					htmlView.CurrencySymbol = null;
					htmlView.ValuePrecision = prec;
				}

				foreach (var item in serieInfo)
				{
					if (item.ContainsKey("IsMoneyAggregate"))
					{
						int p = (int)item["Precision"];
						// Money series without a precision take the currency's precision, or 2
						// when there is no currency object.
						item["Precision"] = p >= 0 ? p : (curObj != null ? curObj.Precision : 2);
					}
				}

				htmlView.SeriesFormattingInfo = serieInfo;
			}
			else
			{
				if (currency != null)
				{
					chart.ValueToTextConverter = value => MobileCrm.Data.CurrencyManager.Format((IReference)currency, null, value);
				}
				else if (prec >= 0)
				{
					// For example, prec 2 builds "{0:0.00}", which formats 3.14159 as "3.14".
					var format = "{0:0." + new string('0', prec) + "}";
					chart.ValueToTextConverter = value => string.Format(format, value);
				}
				else
				{
					chart.ValueToTextConverter = null;
				}
			}

			chart.LabelAxisTitle = labelAxisTitle;
			// webhost handles single serieses (value axis titles) and multiple series (serie titles) differently. 
			chart.ValueAxisTitle = valueAxisTitle.Count == 1 ? valueAxisTitle[0] : null;
			chart.SeriesTitles = valueAxisTitle.Count == 1 ? null : valueAxisTitle.AsEnumerable().Reverse().ToArray();

			// With two values this gives "[2]","[1]","[0]", and after the assignment
			// "Key","[1]","[0]". The point's key is first, followed by values[1] and values[0].
			// Since values were collected in reverse, the series come out in column order.
			var bindings = Enumerable.Range(0, valueAxisTitle.Count + 1).Select(i => string.Format("[{0}]", i)).Reverse().ToArray();
			bindings[0] = "Key";
			chart.Bindings = bindings;

			// An empty result shows the no-data text. A null DataSource also stops DataOnlyChart
			// from calling its callback.
			if (data.Count > 0)
				chart.DataSource = data;
			else
			{
				chart.NoDataText = Localization.Get("Chart.NoData");
				chart.DataSource = null;
			}

			chart.Show();
		}

		private System.IDisposable m_loadRequest;
		/// <summary>
		/// Cancels the query still in progress by disposing its handle. The field is cleared so
		/// that a second call does nothing.
		/// </summary>
		private void ClearOnlineQuery()
		{
			if (m_loadRequest != null)
			{
				m_loadRequest.Dispose();
				m_loadRequest = null;
			}
		}

		/// <summary>
		/// A load error is shown on the form and the handle is released. Partial callbacks with
		/// completed false are ignored, and only the final one renders, using the repository's
		/// query.
		/// </summary>
		private bool LoadDataSourceOnlineCompleted(List<MobileCrm.Data.DynamicEntity> entities, Exception loadException, bool completed)
		{
			if (loadException != null)
			{
				this.ChartView.Form.SayError(loadException);
				m_loadRequest = null;
				return true;
			}
			else
			{
				if (completed)
				{
					m_loadRequest = null;
					this.DoLoadDataSource(entities, this.m_repository.Fetch);
				}
			}
			return false;
		}

		private bool m_isDrilldown;
		private DynamicRepository m_repository;

		/// <summary>
		/// Hook for subclasses to change the aggregate query after the date groups are set and
		/// before it runs. The default changes nothing.
		/// </summary>
		protected virtual void CustomizeQuery(Fetch fetch)
		{
		}

		/// <summary>
		/// Turns a 1-based month number into the current culture's abbreviated genitive month name,
		/// for example "3" to the third name. Input that is empty, not a number or out of range is
		/// returned unchanged.
		/// </summary>
		internal static string ParseMonth(string month)
		{
			if (!string.IsNullOrEmpty(month))
			{
				try
				{
					var index = int.Parse(month, NumberFormatInfo.InvariantInfo);
					return System.Globalization.DateTimeFormatInfo.CurrentInfo.AbbreviatedMonthGenitiveNames[index - 1];
				}
				catch
				{
				}
			}
			return month;
		}

		[JsonProperty]
		public Renvaren.UI.IChartView ChartView { get; private set; }

		/// <summary>
		/// Serialized fetch XML of the query currently charted, including any drill-down changes.
		/// </summary>
		protected string RepositoryConfig { get; set; }

		/// <summary>
		/// Gets the entity's chart controller and, when a chart name is given, restricts it to that
		/// single chart. The data then goes to dataCallback and is not drawn on screen.
		/// </summary>
		public static void LoadDataOnly(Renvaren.UI.IForm form, string entityName, string chartName, Action<List<SeriesDataPoint>> dataCallback)
		{
			var ctrl = ControllerFactory.Instance.GetChartController(entityName);

			if (!string.IsNullOrEmpty(chartName))
				ctrl.SetupAllowedViews(entityName + "." + chartName);

			ctrl.LoadDataOnly(form, dataCallback);
		}

		/// <summary>
		/// Runs the normal setup and query against a DataOnlyChart, whose Show passes the finished
		/// points to dataCallback.
		/// </summary>
		public void LoadDataOnly(Renvaren.UI.IForm form, Action<List<SeriesDataPoint>> dataCallback)
		{
			var chart = new DataOnlyChart { Form = form, ChartShown = dataCallback };
			SetView(chart);
			Reload();
		}

		/// <summary>
		/// Wraps a document view in an HtmlChartView, which loads the chart page and forwards the
		/// view's filter and caption members.
		/// </summary>
		public void SetView(Renvaren.UI.IDocumentView view)
		{
			var chartView = new HtmlChartView(view);
			SetView(chartView);
		}

		/// <summary>
		/// For HTML charts this is the wrapped document view, and otherwise the chart view itself.
		/// </summary>
		public Renvaren.UI.IView View
		{
			get
			{
				var htmlView = this.ChartView as HtmlChartView;
				if (htmlView != null)
					return htmlView.View;
				return this.ChartView;
			}
		}

		/// <summary>
		/// One parsed block of a chart configuration file. Its fields mirror the line layout read
		/// by ProcessChartConfiguration.
		/// </summary>
		private class ChartDefinition
		{
			public string Name;
			public Renvaren.UI.ChartType Type;
			public int[] Colors;
			public string Fetch;
			public string DrillDown;
			public string ConstantValues;
			public int DonutRatio;
			public int ChartStyle;
			public PieSettings.LabelStyle PieLabelStyle;
		}

		/// <summary>
		/// In-memory chart view for LoadDataOnly. Properties just store their values, and Show
		/// passes the data to ChartShown. Its SeriesClick-free design means drill-down never starts
		/// from it.
		/// </summary>
		private class DataOnlyChart : Renvaren.UI.IChartView
		{
			public string[] Bindings { get; set; }

			public string SelectedName { get; set; }
			public string GroupPropertyName { get; set; }
			public string ChartStyle { get; set; }
			public string InitStyle { get; set; }
			public string DateGrouped { get; set; }
			public string DateGroupedSelected { get; set; }
			public bool isGroupingStacked { get; set; }
			public List<string[]> MultipleBindings { get; set; }
			public List<string[]> MultipleSeriesTitles { get; set; }
			public bool isMultidimensionalArray { get; set; }
			public object JsonOfflineData { get; set; }

			public void RaiseFilterChanged(Renvaren.UI.FilterChangeKind changeKind)
			{
				FilterChanged?.Invoke(this, new Renvaren.UI.FilterChangedEventArgs(changeKind));
			}

			public string Caption { get; set; }

			public IEnumerable DataSource { get; set; }

			public string EmptyFilterText { get; set; }

			public Renvaren.UI.FilterGroup FilterGroup { get; set; }

			public string FilterText { get; set; }

			public Renvaren.UI.IForm Form { get; set; }

			public bool IsFilterVisible { get; set; }

			public bool IsVisible { get; set; }

			public string LabelAxisTitle { get; set; }

			public string Name { get; set; }

			public string NoDataText { get; set; }

			public int[] SeriesColors { get; set; }

			public string[] SeriesTitles { get; set; }

			public string Title { get; set; }

			public Renvaren.UI.ChartType Type { get; set; }

			public string ValueAxisTitle { get; set; }

			public ChartSettings Settings { get { return _settings; } }

			public Func<double, string> ValueToTextConverter { get; set; }

			public Action<List<SeriesDataPoint>> ChartShown;

			public event EventHandler<Renvaren.UI.FilterChangedEventArgs> FilterChanged;

			public void SetFilterText(string text, bool raiseChangeEvent)
			{
				FilterText = text;
				var chgd = FilterChanged;
				if (raiseChangeEvent && chgd != null)
					chgd(this, new Renvaren.UI.FilterChangedEventArgs(Renvaren.UI.FilterChangeKind.TextFilter));
			}

			/// <summary>
			/// The callback runs only when DataSource is set, so it is not called for an empty
			/// result. The cast requires DataSource to be the List&lt;SeriesDataPoint&gt; set by
			/// DoLoadDataSource.
			/// </summary>
			public void Show()
			{
				if (DataSource != null)
				{
					if (ChartShown != null)
						ChartShown((List<SeriesDataPoint>)DataSource);
				}
			}

			ChartSettings _settings = new ChartSettings();
		}

		/// <summary>
		/// Chart view backed by a web page. Parameters marked for JSON are sent through
		/// resetParams, and the rows through setDataSource, each only once the page has loaded and
		/// the view has been shown. Clicks arrive as JavaScript callbacks and are raised as
		/// SeriesClick.
		/// </summary>
		internal class HtmlChartView : Renvaren.UI.IChartView, Renvaren.UI.IView, Renvaren.UI.IFilterView, Renvaren.UI.IChartViewEvents
		{
			/// <summary>
			/// The page is loaded before the callbacks are registered. OnDocumentLoaded later sets
			/// _htmlLoaded, and data waits until then.
			/// </summary>
			public HtmlChartView(Renvaren.UI.IDocumentView view)
			{
				_view = view;
				_bridge = view.CreateJavascriptBridge();
				_url = WebController.MakeFullLocalOrContentUrl("/Charts/index.html", _bridge);
				ReloadHtml();

				_bridge.RegisterCallback("onClick", OnHtmlChartClick);
				_bridge.RegisterCallback("reload", OnReload);
				_bridge.DocumentLoaded += OnDocumentLoaded;
			}


			public string SelectedName { get; set; }
			public string GroupPropertyName { get; set; }
			public string ChartStyle { get; set; }
			public string InitStyle { get; set; }
			public string DateGrouped { get; set; }
			public string DateGroupedSelected { get; set; }
			public bool isGroupingStacked { get; set; }
			public List<string[]> MultipleBindings { get; set; }
			public List<string[]> MultipleSeriesTitles { get; set; }
			public bool isMultidimensionalArray { get; set; }
			public object JsonOfflineData { get; set; }

			public void RaiseFilterChanged(Renvaren.UI.FilterChangeKind changeKind)
			{
				_view.RaiseFilterChanged(changeKind);
			}

			[JsonProperty]
			public bool ShowRecords { get; set; }
			public Renvaren.UI.IDocumentView View
			{
				get { return _view; }
			}

			/// <summary>
			/// Marks the view hidden. The next Show pushes the data again, and a document load
			/// meanwhile does not.
			/// </summary>
			public void Unload()
			{
				_Shown = false;
			}

			/// <summary>
			/// A reloaded page starts empty. If the chart is shown, parameters are marked stale and
			/// the data is sent again.
			/// </summary>
			void OnDocumentLoaded(object sender, EventArgs e)
			{
				_htmlLoaded = true;
				// if DocumentLoaded is raised after the orginal was displaced, we need to display the replacement again
				if (_Shown)
				{
					_paramsDirty = true;
					ResetDataSource();
				}
			}

			private void ReloadHtml()
			{
				_view.Load(_url, "text/html", null);
			}

			/// <summary>
			/// Coalesces several property changes into one delayed UI-thread call. The flag stays
			/// set until ResetChartParams actually sends the parameters.
			/// </summary>
			private void SetParamsDirty()
			{
				if (!_paramsDirty)
				{
					_paramsDirty = true;
					Form.InvokeOnUIThread(_ => ResetChartParams(), null, 10);
				}
			}

			/// <summary>
			/// Sends the whole view serialized as JSON to the page's resetParams. If the page is
			/// not loaded or the view not shown, the flag stays set and ResetDataSource retries
			/// later.
			/// </summary>
			private void ResetChartParams()
			{
				if (_paramsDirty && _Shown && _bridge != null && _htmlLoaded)
				{
					var chartProps = Json.Stringify(this);
					_bridge.InvokeScript("resetParams(" + chartProps + ")", null);
					_paramsDirty = false;
				}
			}

			/// <summary>
			/// _paramsDirty means the page has stale parameters. _dataSourceReady means DataSource
			/// was set while shown or to a non-null value. _htmlLoaded means the page finished
			/// loading.
			/// </summary>
			private bool _paramsDirty;
			private bool _dataSourceReady;
			private bool _htmlLoaded;

			/// <summary>
			/// Builds a JavaScript array literal from DataSource through Bindings. The first
			/// binding is the key, and each of the others yields a number. The parameters are sent
			/// first so that the page formats the data with current settings.
			/// </summary>
			private void ResetDataSource()
			{
				//wait for HTML and chart params to load
				if (_bridge != null && _Shown && _htmlLoaded && _dataSourceReady)
				{
					ResetChartParams();
					string[] bindings = this.Bindings;
					if (bindings != null && bindings.Length > 0)
					{
						PropertyInfo[] props = null;
						StringBuilder sb = new StringBuilder(4096 * 16);
						sb.Append('[');
						if (DataSource != null)
						{
							foreach (var row in DataSource)
							{
								if (props == null)
									props = bindings.Select(b => GetPropInfo(row, b)).ToArray();

								string key = props[0].GetValue(row, null).ToString();
								sb.Append("{key:");
								sb.Append(Json.Stringify(key));
								sb.Append(",values:[");
								for (int i = 1; i < props.Length; i++)
								{
									var pi = props[i];
									object v;
									var parameters = pi.GetIndexParameters();
									if (parameters.Length == 1)
									{
										// An indexer binding such as "[1]" passes 1 as the
										// argument, converted to the indexer's int or long
										// parameter type.
										object arg = bindings[i].Trim('[', ']');
										if (parameters[0].ParameterType.Equals(typeof(int)))
											arg = Convert.ToInt32(arg, CultureInfo.InvariantCulture);
										else if (parameters[0].ParameterType.Equals(typeof(long)))
											arg = Convert.ToInt64(arg, CultureInfo.InvariantCulture);
										v = pi.GetValue(row, new object[] { arg });
									}
									else
									{
										v = pi.GetValue(row, null);
									}

									// Null and DBNull values are sent as 0, and numbers use the
									// invariant culture so that the decimal point is always '.'.
									double valDouble = (v == null || v == DBNull.Value) ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);
									if (i > 1)
										sb.Append(",");
									sb.Append(valDouble.ToString(CultureInfo.InvariantCulture));
								}

								sb.Append("]},");

							}
						}
						// The trailing comma is turned into the closing bracket. With no rows, "["
						// becomes "[]".
						if (sb.Length > 1)
						{
							sb[sb.Length - 1] = ']'; // replace last comma
						}
						else {
							sb.Append(']');
						}
						_bridge.InvokeScript("setDataSource(" + sb + ")", null);
					}
				}
			}

			/// <summary>
			/// "[n]" bindings resolve to the "Item" indexer. ResetDataSource supplies n as its
			/// argument, and other bindings name a plain property.
			/// </summary>
			private static PropertyInfo GetPropInfo(object obj, string binding)
			{
				if (obj != null && binding != null)
				{
					if (binding.StartsWith("[") && binding.EndsWith("]"))
					{
						binding = binding.Substring(1, binding.Length - 2);
						return obj.GetType().GetProperty("Item");
					}
					return obj.GetType().GetProperty(binding);
				}
				return null;
			}


			/// <summary>
			/// Sends "Chart."-prefixed strings with the 6-character prefix removed. For example,
			/// "Chart.NoData" becomes key "NoData".
			/// </summary>
			[JsonProperty]
			public object ChartsLocalization
			{
				get
				{
					return Localization.StringTable.Where(pair => pair.Key.StartsWith("Chart.", StringComparison.Ordinal))
						.ToDictionary(pair => pair.Key.Substring(6), pair => pair.Value);
				}
			}
			/// <summary>
			/// The mask drops the alpha byte. For example, 0xFF336699 becomes "#336699".
			/// </summary>
			[JsonProperty]
			public string ForeColor
			{
				get
				{
					return string.Format("#{0:X6}", Platform.Instance.AppStyle.FormItemForeground & 0xffffff);
				}
			}
			[JsonProperty]
			public string BackColor
			{
				get
				{
					return string.Format("#{0:X6}", Platform.Instance.AppStyle.FormBackground & 0xffffff);
				}
			}

			[JsonProperty]
			public string Currency
			{
				get { return _Currency; }
				set
				{
					_Currency = value;
					SetParamsDirty();
				}
			}
			[JsonProperty]
			public string CurrencySymbol
			{
				get { return _CurrencySymbol; }
				set
				{
					_CurrencySymbol = value;
					SetParamsDirty();
				}
			}
			[JsonProperty]
			public int ValuePrecision
			{
				get { return _ValuePrecision; }
				set
				{
					_ValuePrecision = value;
					SetParamsDirty();
				}
			}

			[JsonProperty]
			public List<Dictionary<string, object>> SeriesFormattingInfo
			{
				get { return _SeriesFormattingInfo; }
				set
				{
					_SeriesFormattingInfo = value;
					SetParamsDirty();
				}
			}

			[JsonProperty]
			public string ThousandSeparator { get { return System.Globalization.NumberFormatInfo.CurrentInfo.NumberGroupSeparator; } }
			[JsonProperty]
			public string DecimalSeparator { get { return System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator; } }
			/// <summary>
			/// Each chart type gets a fresh settings object of the matching class. Settings
			/// previously set on the old object are lost, so callers set Type before filling
			/// Settings.
			/// </summary>
			[JsonProperty]
			public Renvaren.UI.ChartType Type
			{
				get { return _Type; }
				set
				{
					_Type = value;
					if (_Type == Renvaren.UI.ChartType.Pie || _Type == Renvaren.UI.ChartType.Donut)
					{
						_ChartSettings = new PieSettings();
					}
					else if (_Type == Renvaren.UI.ChartType.Bar2D || _Type == Renvaren.UI.ChartType.Column2D)
					{
						_ChartSettings = new BarSettings();
					}
					else if (_Type == Renvaren.UI.ChartType.Area)
					{
						_ChartSettings = new AreaSettings();
					}
					else if (_Type == Renvaren.UI.ChartType.Gauge)
					{
						_ChartSettings = new GaugeSettings();
					}
					else
					{
						_ChartSettings = new ChartSettings();
					}
					SetParamsDirty();
				}
			}
			[JsonProperty]
			public string Title
			{
				get { return _Title; }
				set
				{
					_Title = value;
					SetParamsDirty();
				}
			}
			[JsonProperty]
			public ChartSettings Settings { get { return _ChartSettings; } }
			[JsonProperty]
			public string ValueAxisTitle
			{
				get { return _ValueAxisTitle; }
				set
				{
					_ValueAxisTitle = value;
					SetParamsDirty();
				}
			}
			[JsonProperty]
			public string LabelAxisTitle
			{
				get { return _LabelAxisTitle; }
				set
				{
					_LabelAxisTitle = value;
					SetParamsDirty();
				}
			}
			[JsonProperty]
			public string NoDataText
			{
				get { return _NoDataText; }
				set
				{
					_NoDataText = value;
					SetParamsDirty();
				}
			}

			/// <summary>
			/// If the data was already ready, the page is reloaded so that its static properties
			/// are refreshed, and OnDocumentLoaded then re-sends the data. The first assignment
			/// sends it directly.
			/// </summary>
			public IEnumerable DataSource
			{
				get { return _DataSource; }
				set
				{
					var oldReady = _dataSourceReady;
					_DataSource = value;
					_dataSourceReady = _Shown || value != null;
					if (oldReady)
					{
						//static properties may change
						if (_htmlLoaded)
						{
							_htmlLoaded = false;
							ReloadHtml();
						}
					}
					else
					{
						ResetDataSource();
					}
				}
			}
			/// <summary>
			/// Changing the bindings or the value converter re-sends the data, because both affect
			/// how rows are turned into the array.
			/// </summary>
			public string[] Bindings
			{
				get { return _Bindings; }
				set
				{
					_Bindings = value;
					ResetDataSource();
				}
			}
			[JsonProperty]
			public int[] SeriesColors
			{
				get { return _SeriesColors; }
				set
				{
					_SeriesColors = value;
					SetParamsDirty();
				}
			}
			[JsonProperty]
			public string[] SeriesTitles
			{
				get { return _SeriesTitles; }
				set
				{
					_SeriesTitles = value;
					SetParamsDirty();
				}
			}

			public Func<double, string> ValueToTextConverter
			{
				get { return _ValueToTextConverter; }
				set
				{
					_ValueToTextConverter = value;
					ResetDataSource();
				}
			}

			/// <summary>
			/// The first Show after creation or Unload pushes the pending data. Later calls do
			/// nothing until Unload clears the flag.
			/// </summary>
			public void Show()
			{
				if (!_Shown)
				{
					_Shown = true;
					ResetDataSource();
				}
			}

			public event EventHandler<Renvaren.UI.ChartViewClickEventArgs> SeriesClick;

			string _Currency;
			string _CurrencySymbol;
			List<Dictionary<string, object>> _SeriesFormattingInfo;
			Renvaren.UI.ChartType _Type;
			string _Title;
			string _ValueAxisTitle;
			string _LabelAxisTitle;
			string _NoDataText;
			IEnumerable _DataSource;
			string[] _Bindings;
			int[] _SeriesColors;
			string[] _SeriesTitles;

			Renvaren.UI.IJavascriptBridge _bridge;
			Renvaren.UI.IDocumentView _view;
			private bool _Shown;
			int _ValuePrecision = 2;
			ChartSettings _ChartSettings = new ChartSettings();
			private string _url;

			public string Name
			{
				get { return _view.Name; }
			}

			public Renvaren.UI.IForm Form
			{
				get { return _view.Form; }
			}

			public bool IsVisible
			{
				get { return _view.IsVisible; }
				set { _view.IsVisible = value; }
			}

			/// <summary>
			/// Subscriptions go to the wrapped document view, so filter changes there reach
			/// DynamicEntityChart's handler directly.
			/// </summary>
			public event EventHandler<Renvaren.UI.FilterChangedEventArgs> FilterChanged
			{
				add { _view.FilterChanged += value; }
				remove { _view.FilterChanged -= value; }
			}

			public string Caption
			{
				get { return _view.Caption; }
				set { _view.Caption = value; }
			}
			public Renvaren.UI.FilterGroup FilterGroup
			{
				get { return _view.FilterGroup; }
				set { _view.FilterGroup = value; }
			}
			string Renvaren.UI.IFilterView.EmptyFilterText
			{
				get { return _view.EmptyFilterText; }
				set { _view.EmptyFilterText = value; }
			}
			bool Renvaren.UI.IFilterView.IsFilterVisible
			{
				get { return _view.IsFilterVisible; }
				set { _view.IsFilterVisible = value; }
			}
			string Renvaren.UI.IFilterView.FilterText
			{
				get { return _view.FilterText; }
			}
			void Renvaren.UI.IFilterView.SetFilterText(string text, bool raiseChangeEvent)
			{
				_view.SetFilterText(text, raiseChangeEvent);
			}

			Func<double, string> _ValueToTextConverter;

			/// <summary>
			/// A page request to reload is delayed onto the UI thread, and runs only while the view
			/// exists, is shown and is already loaded.
			/// </summary>
			void OnReload(string data, Action<string> success, Action<string> failure)
			{
				this.Form.InvokeOnUIThread(_ =>
				{
					if (_view != null && _Shown)
					{
						if (_htmlLoaded)
						{
							_htmlLoaded = false;
							ReloadHtml();
						}
					}
				}, null, 200);
			}

			void OnChartClick(string data, Action<string> success, Action<string> failure)
			{
				var serie = (int)Json.ParseValue(data, typeof(int), "serie");
				var index = (int)Json.ParseValue(data, typeof(int), "index");
				var click = this.SeriesClick;
				if (click != null)
				{
					click(this, new ChartViewClickEventArgs { SeriesIndex = serie, DataPointIndex = index });
				}

				success("null");
			}

			/// <summary>
			/// Reads the click type, series, point index, chart type and group property from the
			/// page's JSON. These are raised as HtmlChartEventArgs, and the page's success callback
			/// is passed along as Callback for replies.
			/// </summary>
			void OnHtmlChartClick(string data, Action<string> success, Action<string> failure)
			{
				var eh = JsonFactory.ParseAsDictionary(data);

				HtmlChartClick typeOfClick = (HtmlChartClick)Convert.ToInt32(eh["clickType"]);
				var serie = Convert.ToInt32(eh["serie"]);
				var index = Convert.ToInt32(eh["index"]);
				var typeOfChart = Convert.ToInt32(eh["chartType"]);
				string groupPropertyName = eh["groupPropertyName"].ToString();

				var click = this.SeriesClick;
				if (click != null)
				{
					click(this, new HtmlChartEventArgs { SeriesIndex = serie, DataPointIndex = index, TypeOfchart = typeOfChart, groupPropertyName = groupPropertyName, Callback = success, TypeOfClick = typeOfClick });
				}
			}
		}
		/// <summary>
		/// Click arguments from the web chart. Callback answers the page, and TypeOfchart is the
		/// chart type the page currently shows.
		/// </summary>
		public class HtmlChartEventArgs : Renvaren.UI.ChartViewClickEventArgs
		{
			public int TypeOfchart { get; set; }
			public string groupPropertyName { get; set; }
			public Action<string> Callback { get; set; }
			public HtmlChartClick TypeOfClick { get; set; }
		}
		/// <summary>
		/// Click kinds numbered 0 to 5 as sent by the page. TypeOfChart is a second name for
		/// ChangeChart (1).
		/// </summary>
		public enum HtmlChartClick
		{
			ResetChart,
			ChangeChart,
			SelectField,
			ShowRecords,
			DrawChart,
			Coordinates,
			TypeOfChart = ChangeChart,
		}

		/// <summary>
		/// Form hosting the HTML chart editor. Its JavaScript callbacks list entities and fields,
		/// load and save private chart definitions, and remove charts. The definitions are stored
		/// per entity in the same block format that DynamicEntityChart reads.
		/// </summary>
		public class PrivateChartEditor : IFrameForm
		{
			/// <summary>
			/// File suffix for private charts. LoadCharts and HasPrivateChart build the same
			/// "&lt;entity&gt;" + suffix name.
			/// </summary>
			public static string privateChartFileExtension = ".chart.private.txt";
			private Dictionary<string, AggregationKind> m_aggregationsAll;
			private Dictionary<string, AggregationKind> m_aggregationsCount;
			private List<EntityChartDefinition> m_privateChartDefinitions;
			private ExtendedChartData m_chart;
			private string m_selectedChartEntityName = null;
			private string m_closeEditorString = "close";

			/// <summary>
			/// Runs as a full-screen wizard without a title. The editor's aggregation lists are
			/// prepared up front.
			/// </summary>
			public PrivateChartEditor()
				: base("PrivateChartEditor", WebController.MakeLocalOrContentUrl("/ChartEditor/chartEditor.html"), FormPlacementPolicy.FullScreenWizard, true)
			{
				m_form.ShowTitle = false;
				m_registerCommands = true;
				m_chart = new ExtendedChartData();
				m_privateChartDefinitions = new List<EntityChartDefinition>();
				InitAggregators();
			}

			/// <summary>
			/// Two label-to-kind maps for the editor. The first holds all seven aggregations, and
			/// the second only the three count kinds.
			/// </summary>
			private void InitAggregators()
			{
				m_aggregationsAll = new Dictionary<string, AggregationKind>();
				m_aggregationsAll.Add("Average", AggregationKind.Average);
				m_aggregationsAll.Add("Count: All", AggregationKind.Count);
				m_aggregationsAll.Add("Count: Non-empty", AggregationKind.CountNonNull);
				m_aggregationsAll.Add("Count: Distinct", AggregationKind.CountDistinct);
				m_aggregationsAll.Add("Maximum", AggregationKind.Maximum);
				m_aggregationsAll.Add("Minimum", AggregationKind.Minimum);
				m_aggregationsAll.Add("Sum", AggregationKind.Sum);
				m_aggregationsCount = new Dictionary<string, AggregationKind>();
				m_aggregationsCount.Add("Count: All", AggregationKind.Count);
				m_aggregationsCount.Add("Count: Non-empty", AggregationKind.CountNonNull);
				m_aggregationsCount.Add("Count: Distinct", AggregationKind.CountDistinct);
			}

			/// <summary>
			/// Returns every entity's logical name mapped to its localized name.
			/// </summary>
			[JavascriptCallback("getEntityList")]
			public void GetEntityList(string json, Action<string> success, Action<string> failure)
			{
				Dictionary<string, string> entities = Metadata.Entities.Values.ToDictionary(e => e.Name, e => Localization.Get(e.Name));
				success(Json.Stringify(entities));
			}

			/// <summary>
			/// Closes only when the page sends exactly "close". Other payloads are ignored.
			/// </summary>
			[JavascriptCallback("closeChartEditor")]
			public void CloseChartEditor(string json, Action<string> success, Action<string> failure)
			{
				if (json == m_closeEditorString)
				{
					this.CloseForm();
				}
			}

			/// <summary>
			/// Sends "PrivateChartEditor."-prefixed strings without the prefix, plus three command
			/// labels. Dictionary.Add throws if a stripped key equals one of those command keys.
			/// </summary>
			[JavascriptCallback("getLocalizedLabels")]
			public void GetLocalizedLabels(string json, Action<string> success, Action<string> failure)
			{
				string prefix = "PrivateChartEditor.";
				var prefixLength = prefix.Length;

				var labels = Localization.StringTable.Where(pair => pair.Key.StartsWith(prefix, StringComparison.Ordinal))
						.ToDictionary(pair => pair.Key.Substring(prefixLength), pair => pair.Value);

				labels.Add("Cmd.SaveClose", Localization.GetTextOrDefault("Cmd.SaveClose", null));
				labels.Add("Cmd.Discard", Localization.GetTextOrDefault("Cmd.Discard", null));
				labels.Add("Cmd.ContinueEdit", Localization.GetTextOrDefault("Cmd.ContinueEdit", null));

				success(Json.Stringify(labels));
			}

			[JavascriptCallback("getLocalizedAggregators")]
			public void GetLocalizedAggregators(string json, Action<string> success, Action<string> failure)
			{
				List<Dictionary<string, AggregationKind>> aggregators = new List<Dictionary<string, AggregationKind>>() { m_aggregationsAll, m_aggregationsCount };

				success(Json.Stringify(aggregators));
			}

			/// <summary>
			/// json is the entity's logical name. The reply maps "name;label" of that entity and of
			/// every entity reachable through lookup targets to its field lists.
			/// </summary>
			[JavascriptCallback("getEntitiesList")]
			public void GetEntitiesList(string json, Action<string> success, Action<string> failure)
			{
				if (string.IsNullOrEmpty(json))
				{
					failure(Json.Stringify("Wrong entity name."));
				}
				var entities = Metadata.Entities;
				Dictionary<string, List<List<string>>> dict = new Dictionary<string, List<List<string>>>();
				LoadBindingsEntity(entities, dict, json);

				success(Json.Stringify(dict));
			}

			/// <summary>
			/// json has the form "chartName;entityName". The chart is removed from that entity's
			/// file, and a file left with no charts is deleted.
			/// </summary>
			[JavascriptCallback("removeChart")]
			public void RemoveChart(string json, Action<string> success, Action<string> failure)
			{
				if (string.IsNullOrEmpty(json))
				{
					failure(Json.Stringify("Chart delete error"));
				}

				List<EntityChartDefinition> charts = new List<EntityChartDefinition>();
				string[] param = json.Split(';');
				var entityName = param[1];
				LoadPrivateChartDefinitions(entityName, charts);
				int index = charts.IndexOf(x => x.Name == param[0]);
				if (index >= 0)
				{
					charts.RemoveAt(index);
					SavePrivateChartDefinitions(entityName, charts);
				}
				success(Json.Stringify("OK"));
			}

			/// <summary>
			/// Each file name's part before the first '.' is used as the entity name. All charts
			/// are loaded, cached for GetChartDefinitionData, and sent as "name;chartId" entries.
			/// </summary>
			[JavascriptCallback("getCharts")]
			public void GetCharts(string json, Action<string> success, Action<string> failure)
			{
				var conf = Configuration.Instance;
				var directory = GetDirectoryName();
				if (!conf.DirectoryExists(directory))
					conf.CreateDirectory(directory);

				var files = conf.GetFiles(directory);
				List<EntityChartDefinition> allCharts = new List<EntityChartDefinition>();
				foreach (var fileName in files)
				{
					var entityName = fileName.Split('.')[0];
					LoadPrivateChartDefinitions(entityName, allCharts);
				}
				if (allCharts.Count > 0)
				{
					m_privateChartDefinitions = allCharts;
					success(Json.Stringify(allCharts.Select(s => s.Name + ";" + s.chartId)));
				}
			}

			/// <summary>
			/// json has the form "name;chartId". An unknown pair is treated as a new chart, whose
			/// second part is taken as the entity name and gets default properties. A known chart
			/// is expanded into series, axis and gauge data.
			/// </summary>
			[JavascriptCallback("getChartDefinitionData")]
			public void GetChartDefinitionData(string json, Action<string> success, Action<string> failure)
			{
				if (string.IsNullOrEmpty(json))
				{
					failure(Json.Stringify("No chart definition selected chart name."));
					return;
				}

				var chartParams = json.Split(';');
				m_chart.ChartDefinition = m_privateChartDefinitions.Find(ch => ch.Name == chartParams[0] && ch.chartId == chartParams[1]);
				if (m_chart.ChartDefinition == null)
				{
					this.m_selectedChartEntityName = chartParams[1];
					success(Json.Stringify(CreateChartProperties(chartParams[0])));
					return;
				}
				LoadExtendedChartData(m_chart.ChartDefinition);
				this.m_selectedChartEntityName = this.m_chart.Fetch.Entity.Name;
				success(Json.Stringify(CreateChartProperties(m_chart)));
			}

			/// <summary>
			/// Default properties for a new chart in the same positional order as the other
			/// overload: entity, name, type, drill-down, axis, limit 3, week grouping and one count
			/// series.
			/// </summary>
			private List<object> CreateChartProperties(string chartName)
			{
				List<object> properties = new List<object>() { m_selectedChartEntityName, chartName, "Bar2D", "" };
				List<object> axis = new List<object>();
				axis.Add("Select Field");
				axis.Add("");
				axis.Add("");
				properties.Add(axis);
				properties.Add(3);
				properties.Add(DateGroupingKind.Week);
				List<List<object>> series = new List<List<object>>();
				List<object> serie = new List<object>();
				serie.Add("");
				serie.Add("");
				serie.Add("");
				serie.Add(AggregationKind.Count);
				serie.Add(ChartLimit.None);
				series.Add(serie);
				properties.Add(series);
				return properties;
			}

			/// <summary>
			/// Positional list for the editor: entity, name, type, drill-down, then gauge slots or
			/// axis, limit, date grouping, series, donut ratio, pie label style and chart style.
			/// </summary>
			private List<object> CreateChartProperties(ExtendedChartData chart)
			{
				List<object> properties = new List<object>();
				properties.Add(chart.Fetch.Entity.Name);
				properties.Add(chart.ChartDefinition.Name);
				properties.Add(chart.ChartDefinition.Type.ToString());
				properties.Add(chart.ChartDefinition.DrillDown);
				if (chart.ChartDefinition.Type == Renvaren.UI.ChartType.Gauge)
				{
					List<object> gauge = new List<object>();
					// Gauge slots 0 to 2 are min, max and target. A null slot takes the constant
					// at the same index of the ';'-separated string written by ParseGaugeData.
					string[] constVal = chart.ChartDefinition.GaugeConstantValues.Split(';');
					int i = 0;
					foreach (var item in chart.Gauge)
					{
						if (item != null)
						{
							List<object> serie = new List<object>();
							serie.Add(item.Attribute);
							serie.Add(item.Aggregation);
							gauge.Add(serie);
						}
						else
						{
							gauge.Add(constVal[i]);
						}
						i++;
					}
					properties.Add(gauge);
				}
				else
				{
					List<object> axis = new List<object>();
					axis.Add(chart.Axis.DisplayName);
					axis.Add(chart.Axis.LogicalName);
					axis.Add(chart.Axis.AttributeType);
					properties.Add(axis);
				}
				properties.Add(chart.LimitCount);
				properties.Add(chart.DateGrouping);
				List<List<object>> series2 = new List<List<object>>();
				foreach (var item in chart.Series)
				{
					List<object> serie = new List<object>();
					serie.Add(item.Attribute);
					serie.Add(item.AttributeLabel);
					serie.Add(item.Color);
					serie.Add(item.Aggregation);
					serie.Add(item.Limit);
					series2.Add(serie);
				}
				properties.Add(series2);
				properties.Add(chart.ChartDefinition.DonutRatio);
				properties.Add(chart.ChartDefinition.PieLabelStyle);
				properties.Add(chart.ChartDefinition.ChartStyle);

				return properties;
			}

			/// <summary>
			/// Rebuilds a definition from the editor's JSON. Series become aliased aggregate
			/// attributes "chartseries0", "chartseries1" and so on, the axis becomes the
			/// "chartgroupby" group, and gauges get MinValue, MaxValue and TargetValue attributes.
			/// The result is saved into the entity's private file, replacing the chart being
			/// edited.
			/// </summary>
			[JavascriptCallback("savePrivateChartData")]
			public void SavePrivateChartData(string json, Action<string> success, Action<string> failure)
			{

				if (!string.IsNullOrEmpty(json))
				{
					var chartData = JsonFactory.ParseAsDictionary(json);
					EntityChartDefinition privateChartDefinition = new EntityChartDefinition();
					privateChartDefinition.Name = (string)chartData["name"];
					privateChartDefinition.Type = (Renvaren.UI.ChartType)int.Parse(chartData["kind"].ToString());

					MobileCrm.Data.FetchXml.Fetch fetch = new MobileCrm.Data.FetchXml.Fetch();
					fetch.Entity = new MobileCrm.Data.FetchXml.Entity();

					MetaEntity tblMetadata = Metadata.Entities[m_selectedChartEntityName];
					fetch.Entity.Meta = tblMetadata;

					MobileCrm.Data.FetchXml.Fetch newFetch = new MobileCrm.Data.FetchXml.Fetch();
					// Editing a chart on the same entity starts from a clone of its query, which
					// keeps parts such as its filter. Otherwise a bare query on the selected
					// entity is used.
					if (m_chart.ChartDefinition == null || m_chart.Fetch == null || m_chart.Fetch.Entity.Name != fetch.Entity.Name)
						newFetch = fetch;
					else
						newFetch = m_chart.Fetch.Clone();

					//remove extra attributes, that will be added again
					newFetch.Entity.Attributes = null;
					newFetch.Entity.Links = null;
					newFetch.Entity.Orders = null;

					bool? orderBy = null;
					object[] series = (object[])chartData["series"];
					List<EntityChartSeries> chartSeries = new List<EntityChartSeries>();
					for (int i = 0; i < series.Length; i++)
					{
						EntityChartSeries entityChartSeries = new EntityChartSeries();
						var item = (object[])series[i];
						entityChartSeries.Attribute = item[0].ToString();
						entityChartSeries.Color = item[1].ToString();
						entityChartSeries.Limit = (ChartLimit)int.Parse(item[2].ToString());
						entityChartSeries.Aggregation = (AggregationKind)int.Parse(item[3].ToString());
						// Top orders the series descending and Bottom ascending, which
						// LoadExtendedChartData reads back through IsDescending. A limited series
						// also sets the row Count.
						orderBy = entityChartSeries.Limit != ChartLimit.None ? entityChartSeries.Limit == ChartLimit.Top : (bool?)null;
						var attr = AddFetchAttribute(newFetch, entityChartSeries.Attribute, "chartseries" + i, orderBy);
						if (orderBy.HasValue)
							newFetch.Count = chartData["limit"].ToString();

						// The same mapping as SetAggregate. CountNonNull and CountDistinct both
						// become "countcolumn", and the Distinct flag tells them apart.
						string aggregate = "countcolumn";
						switch (entityChartSeries.Aggregation)
						{
							case AggregationKind.Count:
								aggregate = "count";
								break;
							case AggregationKind.Average:
								aggregate = "avg";
								break;
							case AggregationKind.Minimum:
								aggregate = "min";
								break;
							case AggregationKind.Maximum:
								aggregate = "max";
								break;
							case AggregationKind.Sum:
								aggregate = "sum";
								break;
						}
						attr.Aggregate = aggregate;
						attr.Distinct = entityChartSeries.Aggregation == AggregationKind.CountDistinct;
						chartSeries.Add(entityChartSeries);
					}

					orderBy = null;
					// The axis is ordered ascending only when no series has a limit. Otherwise the
					// series order decides which groups are kept.
					if (chartSeries.All(s => s.Limit == ChartLimit.None))
						orderBy = false;
					if (privateChartDefinition.Type != Renvaren.UI.ChartType.Gauge)
					{
						string axisField = (string)chartData["axisField"];
						var axisAttr = AddFetchAttribute(newFetch, axisField, "chartgroupby", orderBy);
						axisAttr.GroupBy = true;
						// Day to Quarter map to their names, and every other kind, Year included,
						// becomes "year".
						DateGroupingKind dateGroup = (DateGroupingKind)int.Parse(chartData["dateGrouping"].ToString());
						if (dateGroup != DateGroupingKind.None)
						{
							string dg = "year";
							switch (dateGroup)
							{
								case DateGroupingKind.Day:
									dg = "day";
									break;
								case DateGroupingKind.Week:
									dg = "week";
									break;
								case DateGroupingKind.Month:
									dg = "month";
									break;
								case DateGroupingKind.Quarter:
									dg = "quarter";
									break;
							}
							axisAttr.DateGrouping = dg;
						}
					}
					else
					{
						var axisField = "";
						// axisField holds three arrays for min, max and target. The target array's
						// last element is excluded before parsing. For example, min ["0"], max
						// [attr, "6"] and target ["100", x] give "0;!;100;".
						var minValue = (object[])chartData["axisField"];
						var minItem = (object[])minValue[0];
						axisField = ParseGaugeData(newFetch, minItem, "MinValue");
						var maxValue = (object[])minValue[1];
						axisField += ParseGaugeData(newFetch, maxValue, "MaxValue");
						var targetValue = (object[])minValue[2];
						var target = targetValue[targetValue.Length - 1];
						var constVal = targetValue.Take(targetValue.Length - 1).ToArray();
						axisField += ParseGaugeData(newFetch, constVal, "TargetValue");

						privateChartDefinition.GaugeConstantValues = axisField;
					}
					// A single series with no parsed color gets the default 0xFF0000FF. Otherwise
					// every series' ARGB value is stored, in series order.
					var customColor = new List<int> { unchecked((int)0xff0000ff) };
					if (chartSeries.Count > 1 || chartSeries[0].ColorArgb != 0)
					{
						customColor.Clear();
						customColor.AddRange(chartSeries.Select(s => s.ColorArgb));
					}
					privateChartDefinition.Colors = customColor.ToArray();
					privateChartDefinition.Fetch = newFetch.Serialize();
					privateChartDefinition.DrillDown = (string)chartData["drillDown"];
					privateChartDefinition.DonutRatio = int.Parse(chartData["chartRatio"].ToString());
					privateChartDefinition.PieLabelStyle = (PieSettings.LabelStyle)int.Parse(chartData["pieLabelStyle"].ToString());
					privateChartDefinition.ChartStyle = int.Parse(chartData["chartStyle"].ToString());

					// The original name is used as the replacement key, so a renamed chart
					// overwrites its old entry instead of adding a copy.
					SavePrivateChartDefinition(newFetch.Entity.Name, privateChartDefinition, this.m_chart.ChartDefinition == null ? privateChartDefinition.Name : this.m_chart.ChartDefinition.Name);
					success("0");
				}
			}

			/// <summary>
			/// A two-element entry [attribute, aggregation] adds an aliased aggregate attribute and
			/// returns "!;". Any other entry returns its first element followed by ';'.
			/// </summary>
			private string ParseGaugeData(Fetch fetch, object[] data, string attributeName)
			{
				var axisField = "";
				var dataLength = data.Length;
				if (dataLength == 2)
				{
					var minAttr = AddFetchAttribute(fetch, (string)data[0], attributeName, null);
					var aggMin = (AggregationKind)int.Parse((string)data[1]);
					minAttr.Aggregate = SetAggregate(aggMin);
					axisField = "!;";
				}
				else
				{
					axisField = (string)data[0] + ";";
				}
				return axisField;
			}

			private string SetAggregate(AggregationKind aggregation)
			{
				string aggregate = "countcolumn";
				switch (aggregation)
				{
					case AggregationKind.Count:
						aggregate = "count";
						break;
					case AggregationKind.Average:
						aggregate = "avg";
						break;
					case AggregationKind.Minimum:
						aggregate = "min";
						break;
					case AggregationKind.Maximum:
						aggregate = "max";
						break;
					case AggregationKind.Sum:
						aggregate = "sum";
						break;
				}
				return aggregate;
			}

			/// <summary>
			/// Reads the entity's file, replaces the first chart named replaceName or appends the
			/// new one, and rewrites the whole file.
			/// </summary>
			private void SavePrivateChartDefinition(string entityName, EntityChartDefinition chart, string replaceName)
			{
				List<EntityChartDefinition> charts = new List<EntityChartDefinition>();
				LoadPrivateChartDefinitions(entityName, charts);
				int index = charts.IndexOf(x => x.Name == replaceName);
				if (index >= 0)
					charts[index] = chart;
				else
					charts.Add(chart);
				SavePrivateChartDefinitions(entityName, charts);
			}

			/// <summary>
			/// Overwrites the file with all charts. An empty list deletes the file instead of
			/// leaving it empty.
			/// </summary>
			private void SavePrivateChartDefinitions(string entityName, List<EntityChartDefinition> charts)
			{
				string fileName = MakePrivateChartName(entityName);
				var conf = Configuration.Instance;
				if (charts.Count > 0)
				{
					using (StreamWriter writer = conf.OpenStorageWriter(fileName, false))
					{
						foreach (var chart in charts)
							SaveChartDefinition(chart, writer);
					}
				}
				else if (conf.FileExists(fileName))
				{
					conf.DeleteFile(fileName);
				}
			}

			/// <summary>
			/// Writes the v5 block layout read by ProcessChartConfiguration and
			/// LoadChartDefinition, ending with the blank separator line. The gauge line is written
			/// only when it has content.
			/// </summary>
			private void SaveChartDefinition(EntityChartDefinition chart, StreamWriter writer)
			{
				int version = 5;
				writer.WriteLine("V" + version);
				writer.WriteLine(chart.Name);
				writer.WriteLine(Convert.ToInt32(chart.Type));
				for (int i = 0; i < chart.Colors.Length; i++)
				{
					writer.Write(chart.Colors[i]);
					if (i != chart.Colors.Length - 1)
						writer.Write(";");
				}
				writer.WriteLine();
				writer.WriteLine(chart.Fetch);
				writer.WriteLine(chart.DrillDown);
				writer.WriteLine(chart.DonutRatio);
				writer.WriteLine((int)chart.PieLabelStyle);
				writer.WriteLine(chart.ChartStyle);
				if (!string.IsNullOrEmpty(chart.GaugeConstantValues))
					writer.WriteLine(chart.GaugeConstantValues);
				writer.WriteLine();
			}

			/// <summary>
			/// Appends the entity's private charts to charts, and leaves it unchanged when no file
			/// exists.
			/// </summary>
			private void LoadPrivateChartDefinitions(string entityName, List<EntityChartDefinition> charts)
			{
				string fileName = MakePrivateChartName(entityName);
				var conf = Configuration.Instance;
				if (conf.FileExists(fileName))
				{
					using (StreamReader reader = conf.OpenStorageReader(fileName))
						LoadChartDefinition(reader, entityName, null, charts);
				}
			}

			/// <summary>
			/// ReadChart skips to the next version line and returns the name after it. A null
			/// chartName loads every block, while a given name loads only the first match. chartId
			/// is "entity|name".
			/// </summary>
			private void LoadChartDefinition(TextReader reader, string entityName, string chartName, List<EntityChartDefinition> charts)
			{
				int version;
				string name;
				while ((name = ReadChart(reader, out version)) != null)
				{
					if (chartName == null || name == chartName)
					{
						EntityChartDefinition chart = new EntityChartDefinition();
						chart.chartId = entityName + "|" + name;
						chart.Name = name;
						chart.Type = (Renvaren.UI.ChartType)int.Parse(reader.ReadLine(), NumberFormatInfo.InvariantInfo);
						chart.DonutRatio = 50;
						chart.ChartStyle = 0;
						// new format since v2
						if (version != 1)
						{
							string[] scolors = reader.ReadLine().Split(';');
							chart.Colors = scolors.Select(colDef => int.Parse(colDef)).ToArray();
						}
						chart.Fetch = reader.ReadLine();
						// new format since v4
						if (version > 3)
						{
							chart.DrillDown = reader.ReadLine();
						}
						// new format since v5
						if (version > 4)
						{
							chart.DonutRatio = int.Parse(reader.ReadLine(), NumberFormatInfo.InvariantInfo);
							chart.PieLabelStyle = (PieSettings.LabelStyle)int.Parse(reader.ReadLine(), NumberFormatInfo.InvariantInfo);
							chart.ChartStyle = int.Parse(reader.ReadLine(), NumberFormatInfo.InvariantInfo);
							if (chart.Type == Renvaren.UI.ChartType.Gauge)
								chart.GaugeConstantValues = reader.ReadLine();
						}
						reader.ReadLine();
						charts.Add(chart);
						if (chartName != null)
							break;
					}
				}
			}

			/// <summary>
			/// Editor-side view of a saved chart. Series, axis, limit, date grouping and gauge
			/// slots are decoded from its query.
			/// </summary>
			public class ExtendedChartData
			{
				public List<EntityChartSeries> Series;
				public DataBindingItem Axis;
				public int LimitCount;
				public EntityChartDefinition ChartDefinition;
				public MobileCrm.Data.FetchXml.Fetch Fetch;
				public DateGroupingKind DateGrouping;
				public List<GaugeData> Gauge;
			}

			/// <summary>
			/// Private chart as stored on disk. chartId is "entity|name" and is assigned only when
			/// loading.
			/// </summary>
			public class EntityChartDefinition
			{
				public string chartId { get; set; }
				public string Name { get; set; }
				public Renvaren.UI.ChartType Type { get; set; }
				public int[] Colors { get; set; }
				public string Fetch { get; set; }
				public string DrillDown { get; set; }
				public int DonutRatio { get; set; }
				public int ChartStyle { get; set; }
				public PieSettings.LabelStyle PieLabelStyle;
				public string GaugeConstantValues { get; set; }
			}

			/// <summary>
			/// One chart series as edited. Color and ColorArgb keep each other in sync.
			/// </summary>
			public class EntityChartSeries
			{
				private string _Attribute;
				private AggregationKind _Aggregation;
				private ChartLimit _Limit;
				private string _Color;
				private int _ColorArgb;

				public EntityChartSeries()
				{
					Limit = ChartLimit.None;
					Aggregation = AggregationKind.Count;
					Color = "#FF0000FF";
				}

				public string Attribute
				{
					get { return _Attribute; }
					set { _Attribute = value; }
				}

				public string AttributeLabel
				{
					get { return Attribute; }
				}

				public AggregationKind Aggregation
				{
					get { return _Aggregation; }
					set { _Aggregation = value; }
				}

				public ChartLimit Limit
				{
					get { return _Limit; }
					set { _Limit = value; }
				}

				/// <summary>
				/// Parses "#AARRGGBB" hex into ColorArgb. For example, "#FF0000FF" gives 0xFF0000FF
				/// as a negative int. Unparsable text gives 0.
				/// </summary>
				public string Color
				{
					get { return _Color; }
					set
					{
						_Color = value;
						string hex = _Color;
						if (!string.IsNullOrEmpty(hex) && hex[0] == '#')
							hex = hex.Substring(1);
						var v = int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture,
							out _ColorArgb);
						if (!v)
							_ColorArgb = 0;
					}
				}

				/// <summary>
				/// Formats the four bytes back as "#AARRGGBB". For example, 0xFF0000FF becomes
				/// "#FF0000FF".
				/// </summary>
				public int ColorArgb
				{
					get { return _ColorArgb; }
					set
					{
						_ColorArgb = value;
						int a = (value >> 24) & 0xFF;
						int r = (value >> 16) & 0xFF;
						int g = (value >> 8) & 0xFF;
						int b = (value >> 0) & 0xFF;
						_Color = string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", a, r, g, b);
					}
				}
			}

			/// <summary>
			/// Field description sent to the editor: logical name, display name and an optional CRM
			/// type.
			/// </summary>
			public class DataBindingItem
			{
				public DataBindingItem(CrmType attributeType, string logicalName, string displayName)
				{
					AttributeType = attributeType;
					LogicalName = logicalName;
					DisplayName = displayName;
				}

				public DataBindingItem(string logicalName, string displayName)
				{
					LogicalName = logicalName;
					DisplayName = displayName;
				}

				public CrmType? AttributeType
				{
					get;
					set;
				}

				public string DisplayName
				{
					get;
					set;
				}

				public string LogicalName
				{
					get;
					set;
				}
			}

			/// <summary>
			/// One gauge slot read from the query: attribute path and aggregation. Its color
			/// members work like those of EntityChartSeries.
			/// </summary>
			public class GaugeData
			{
				private string _Attribute;
				private AggregationKind _Aggregation;
				private string _Color;
				private int _ColorArgb;

				public string Attribute
				{
					get { return _Attribute; }
					set { _Attribute = value; }
				}

				public AggregationKind Aggregation
				{
					get { return _Aggregation; }
					set { _Aggregation = value; }
				}

				public string Color
				{
					get { return _Color; }
					set
					{
						_Color = value;
						string hex = _Color;
						if (!string.IsNullOrEmpty(hex) && hex[0] == '#')
							hex = hex.Substring(1);
						var v = int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture,
							out _ColorArgb);
						if (!v)
							_ColorArgb = 0;
					}
				}

				public int ColorArgb
				{
					get { return _ColorArgb; }
					set
					{
						_ColorArgb = value;
						int a = (value >> 24) & 0xFF;
						int r = (value >> 16) & 0xFF;
						int g = (value >> 8) & 0xFF;
						int b = (value >> 0) & 0xFF;
						_Color = string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", a, r, g, b);
					}
				}

			}

			/// <summary>
			/// The numeric values match what the editor sends and what SavePrivateChartData parses
			/// with int.Parse.
			/// </summary>
			public enum AggregationKind
			{
				Average = 0,
				Count = 1,
				CountNonNull = 2,
				CountDistinct = 3,
				Maximum = 4,
				Minimum = 5,
				Sum = 6
			}

			/// <summary>
			/// Top orders the series descending and Bottom ascending, and None adds no order.
			/// </summary>
			public enum ChartLimit
			{
				None = 0,
				Top = 1,
				Bottom = 2
			}

			/// <summary>
			/// Only Day, Week, Month and Quarter have their own fetch grouping. Every other value
			/// is saved as "year".
			/// </summary>
			public enum DateGroupingKind
			{
				None = 0,
				Day = 1,
				Week = 2,
				Month = 3,
				Quarter = 4,
				Year = 5,
				FiscalPeriod = 6,
				FiscalYear = 7,
				Unknown = 8
			}

			/// <summary>
			/// Adds an aliased attribute on the entity that the dotted path leads to, creating
			/// links as needed. A non-null orderBy also adds an order (true for descending) and
			/// labels it with the alias.
			/// </summary>
			private MobileCrm.Data.FetchXml.Attribute AddFetchAttribute(Fetch fetch, string attr, string alias, bool? orderBy)
			{
				string attrName;
				var parent = EnsureParentEntity(fetch, attr, out attrName);
				if (orderBy != null)
				{
					parent.OrderBy(alias == null ? attrName : null, (bool)orderBy);
					parent.Orders.First().Alias = alias;
				}
				var a = AddAttribute(parent, attrName);
				a.Alias = alias;
				return a;
			}

			private Data.FetchXml.Attribute AddAttribute(Data.FetchXml.Entity parent, string attribute)
			{
				Data.FetchXml.Attribute attr = null;
				if (parent.Attributes == null)
					parent.Attributes = new List<Data.FetchXml.Attribute>();
				attr = new Data.FetchXml.Attribute { Name = attribute };
				parent.Attributes.Add(attr);
				return attr;
			}


			/// <summary>
			/// Dotted paths alternate link alias and target entity before the final attribute. For
			/// example, "lk.account.name" adds an outer link to account on its primary key, aliased
			/// "lk", and returns attribute name "name".
			/// </summary>
			private Data.FetchXml.Entity EnsureParentEntity(Fetch fetch, string attr, out string attrName)
			{
				Data.FetchXml.Entity parent = fetch.Entity;
				attrName = attr;
				if (attr.IndexOf('.') > 0)
				{
					var arr = attr.Split('.');
					for (int i = arr.Length - 1, index = 0; index < i; index += 2)
					{
						//find the source entity type
						var source = Metadata.Entities[arr[index + 1]];
						string primaryKey = source.PrimaryKey.Name;
						string alias = arr[index].ToLowerInvariant();
						parent = parent.AddLink(source.Name, primaryKey, alias, "outer");
					}
					attrName = arr.Last();
				}
				return parent;
			}

			/// <summary>
			/// Maps the fetch aggregate back to a kind. "countcolumn" maps to CountDistinct here
			/// without checking the Distinct flag.
			/// </summary>
			private GaugeData SetGaugeData(Data.FetchXml.Attribute attr, string name)
			{
				GaugeData gVal = new GaugeData();
				gVal.Attribute = name;
				switch (attr.Aggregate)
				{
					case "count":
						gVal.Aggregation = AggregationKind.Count;
						break;
					case "avg":
						gVal.Aggregation = AggregationKind.Average;
						break;
					case "min":
						gVal.Aggregation = AggregationKind.Minimum;
						break;
					case "max":
						gVal.Aggregation = AggregationKind.Maximum;
						break;
					case "sum":
						gVal.Aggregation = AggregationKind.Sum;
						break;
					case "countcolumn":
						gVal.Aggregation = AggregationKind.CountDistinct;
						break;
				}
				return gVal;
			}

			/// <summary>
			/// Decodes a saved query into m_chart. The aliases identify the axis, the series and
			/// the gauge slots, and the series orders set Top or Bottom. VisitAttributes empties
			/// the visited attributes and orders in m_chart.Fetch.
			/// </summary>
			private void LoadExtendedChartData(EntityChartDefinition chartDefinition)
			{
				m_chart.Fetch = MobileCrm.Data.FetchXml.Fetch.Deserialize(chartDefinition.Fetch);
				m_chart.Series = new List<EntityChartSeries>();
				m_chart.Gauge = new List<GaugeData> { null, null, null };
				VisitAttributes(m_chart.Fetch.Entity, null, (attr, name) =>
				{
					if (attr.Alias == "chartgroupby")
					{
						switch (attr.DateGrouping)
						{
							case "day":
								m_chart.DateGrouping = DateGroupingKind.Day;
								break;
							case "week":
								m_chart.DateGrouping = DateGroupingKind.Week;
								break;
							case "month":
								m_chart.DateGrouping = DateGroupingKind.Month;
								break;
							case "quarter":
								m_chart.DateGrouping = DateGroupingKind.Quarter;
								break;
							default:
								m_chart.DateGrouping = DateGroupingKind.Year;
								break;
						}
						m_chart.Axis = new DataBindingItem(name, name);
					}
					else if (attr.Alias.StartsWith("chartseries"))
					{
						EntityChartSeries serie = new EntityChartSeries();
						serie.Attribute = name;
						switch (attr.Aggregate)
						{
							case "count":
								serie.Aggregation = AggregationKind.Count;
								break;
							case "avg":
								serie.Aggregation = AggregationKind.Average;
								break;
							case "min":
								serie.Aggregation = AggregationKind.Minimum;
								break;
							case "max":
								serie.Aggregation = AggregationKind.Maximum;
								break;
							case "sum":
								serie.Aggregation = AggregationKind.Sum;
								break;
							case "countcolumn":
								serie.Aggregation = attr.Distinct == true ? AggregationKind.CountDistinct : AggregationKind.CountNonNull;
								break;
						}
						// The series number comes from the alias suffix. For example,
						// "chartseries1" takes color index 1.
						int index = int.Parse(attr.Alias.Substring("chartseries".Length));
						if (chartDefinition.Colors != null && index < chartDefinition.Colors.Length)
						{
							serie.ColorArgb = chartDefinition.Colors[index];
						}
						m_chart.Series.Add(serie);
					}
					else if (attr.Alias.StartsWith("MinValue"))
					{
						GaugeData minVal = SetGaugeData(attr, name);
						m_chart.Gauge.RemoveAt(0);
						m_chart.Gauge.Insert(0, minVal);
					}
					else if (attr.Alias.StartsWith("MaxValue"))
					{
						GaugeData maxVal = SetGaugeData(attr, name);
						m_chart.Gauge.RemoveAt(1);
						m_chart.Gauge.Insert(1, maxVal);
					}
					else if (attr.Alias.StartsWith("TargetValue"))
					{
						GaugeData target = SetGaugeData(attr, name);
						m_chart.Gauge.RemoveAt(2);
						m_chart.Gauge.Insert(2, target);
					}
				}, (order, name) =>
				{
					if (order.Alias.StartsWith("chartseries"))
					{
						// Orders are visited after the attributes, and the alias number indexes
						// m_chart.Series. This requires that the series were added in alias-number
						// order.
						var serie = m_chart.Series[int.Parse(order.Alias.Substring("chartseries".Length))];
						serie.Limit = order.IsDescending ? ChartLimit.Top : ChartLimit.Bottom;
					}
				});
				// A missing Count converts to 0.
				m_chart.LimitCount = Convert.ToInt32(m_chart.Fetch.Count);
			}

			/// <summary>
			/// Calls visitor for each attribute with its dotted path prefix, then recurses into
			/// links with the prefix extended by the link's To and Name, and then visits the
			/// orders. The attribute and order lists are set to null after visiting.
			/// </summary>
			private void VisitAttributes(MobileCrm.Data.FetchXml.Entity e, string prefix, Action<Data.FetchXml.Attribute, string> visitor, Action<Data.FetchXml.Order, string> visitor2)
			{
				if (e.Attributes != null)
				{
					foreach (var attr in e.Attributes)
					{
						string name = prefix + attr.Name;
						visitor(attr, name);
					}
					e.Attributes = null;
				}
				if (e.Links != null)
				{
					foreach (var child in e.Links)
					{
						VisitAttributes(child, prefix + child.To + "." + child.Name + ".", visitor, visitor2);
					}
				}

				if (e.Orders != null)
				{
					foreach (var order in e.Orders)
					{
						visitor2(order, prefix + order.Attribute);
					}
					e.Orders = null;
				}
			}

			/// <summary>
			/// Adds the entity's fields as [label, name, type, ';'-joined targets], and recurses
			/// into each lookup target not yet listed. The null placeholder marks a target as in
			/// progress, so cycles between entities stop.
			/// </summary>
			private void LoadBindingsEntity(Dictionary<string, MetaEntity> entities, Dictionary<string, List<List<string>>> entityDictionary, string entityLogicalName)
			{
				var entityMetadata = entities.First(e => e.Value.Name == entityLogicalName).Value;

				List<List<string>> list = new List<List<string>>();
				foreach (var att in entityMetadata.Properties)
				{
					List<string> attList = new List<string>();
					attList.Add(Localization.Get(entityMetadata.Name, att.Name));
					attList.Add(att.Name);
					attList.Add(att.Type.ToString());

					if (att.Targets != null && att.Targets != null && att.Targets.Count() > 0)
					{
						foreach (string targetEntityType in att.Targets)
						{
							var entityKey = targetEntityType + ";" + Localization.Get(targetEntityType);
							if (!entityDictionary.ContainsKey(entityKey))
							{
								entityDictionary.Add(entityKey, null);
								LoadBindingsEntity(entities, entityDictionary, targetEntityType);
							}
						}
					}
					attList.Add(att.Targets != null ? FieldTargetsToString(att.Targets) : string.Empty);
					list.Add(attList);
				}
				// The entry is removed and added again, which replaces a null placeholder left by
				// a recursive call.
				entityDictionary.Remove(entityMetadata.Name + ";" + Localization.Get(entityMetadata.Name));
				entityDictionary.Add(entityMetadata.Name + ";" + Localization.Get(entityMetadata.Name), list);
			}

			private string FieldTargetsToString(string[] targetEntities)
			{
				var strTargets = string.Empty;
				if (targetEntities != null && targetEntities.Count() > 0)
				{
					return string.Join(";", targetEntities);
				}
				return strTargets;
			}

			/// <summary>
			/// Skips lines until one parses as version 1 or higher and returns the following line
			/// as the chart name. It returns null at the end of the stream.
			/// </summary>
			private string ReadChart(TextReader reader, out int version)
			{
				version = 0;
				string ver;
				while ((ver = reader.ReadLine()) != null)
				{
					version = ViewParser.TryParseVersion(ver);
					if (version >= 1)
					{
						// v1+
						return reader.ReadLine();
					}
				}

				return null;
			}

			public static string GetDirectoryName()
			{
				return GetDirectoryName("Charts_");
			}

			/// <summary>
			/// The SHA-256 based directory is preferred. The SHA-1 based one is used only if the
			/// former does not exist and the latter does.
			/// </summary>
			public static string GetDirectoryName(string prefix)
			{
				var conf = Configuration.Instance;

				var dirName = GetPrivateConfigDirectory(prefix);
				if (!conf.DirectoryExists(dirName))
				{
					var legacyDir = GetPrivateConfigDirectory(prefix, true);
					if (conf.DirectoryExists(legacyDir))
						dirName = legacyDir;
				}

				return dirName;
			}

			/// <summary>
			/// The directory name is the prefix plus the Base64 hash of organization id followed by
			/// user id, with '/' replaced by '_' because '/' is a path separator. A SHA-256 hash
			/// gives 44 characters.
			/// </summary>
			public static string GetPrivateConfigDirectory(string prefix, bool legacy = false)
			{
				LoginInfo li = Configuration.Instance.Settings;
				byte[] b = Encoding.UTF8.GetBytes(string.Concat(li.OrganizationId, li.SystemUserId));
				System.Security.Cryptography.HashAlgorithm sha;
				if (legacy)
					// sha-1 digest is deprecated and the length is only 28 characters
					// files from previous version were saved using this method
					sha = System.Security.Cryptography.SHA1.Create();
				else
					sha = System.Security.Cryptography.SHA256.Create();

				var result = Convert.ToBase64String(sha.ComputeHash(b)).Replace('/', '_');
				//remove rogue characters
				return prefix + result;
			}

			/// <summary>
			/// Creates the per-user directory when missing, then returns the entity's private chart
			/// file path.
			/// </summary>
			private string MakePrivateChartName(string entityName)
			{
				var conf = Configuration.Instance;
				string directory = GetDirectoryName();
				if (!conf.DirectoryExists(directory))
					conf.CreateDirectory(directory);
				return Path.Combine(directory, entityName + privateChartFileExtension);
			}

			/// <summary>
			/// Looks for the file name exactly as "&lt;entity&gt;" plus the suffix in the directory
			/// listing, without creating the directory.
			/// </summary>
			public static bool HasPrivateChart(string entityName)
			{
				var conf = Configuration.Instance;
				string directory = GetDirectoryName();
				if (!conf.DirectoryExists(directory))
					return false;
				return conf.GetFiles(directory).FirstOrDefault(f => f == entityName + privateChartFileExtension) != null;
			}
		}
	}
}
