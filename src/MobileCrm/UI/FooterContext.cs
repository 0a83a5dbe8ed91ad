/*
 * Builds and maintains a list footer showing the item count, the selected count and an optional
 * aggregate over one chosen field. The constructor registers two footer cell styles and a row
 * template with the list view. Update reads the selection and total from the aggregate source and,
 * when needed, starts aggregate fetches whose callbacks fill Total, Aggregate or SelectedAggregate
 * and raise the source's footer-changed event. UpdateLabel turns these values into the bound Label
 * and AggregateBinding strings. Reset increments Id so callbacks from earlier fetches are ignored,
 * and StopRequest disposes pending fetches.
 */
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;

namespace MobileCrm.UI {
	class FooterContext : INotifyPropertyChanged {
		/// <summary>
		/// Generation counter: each fetch captures it, and its callback drops the result if Reset
		/// has bumped it since.
		/// </summary>
		public int Id;

		private IFooterAggregateSource _aggregateSource;
		/// <summary>
		/// Handles of aggregate fetches started since the last StopRequest, which disposes them and
		/// sets this to null.
		/// </summary>
		private List<IDisposable> m_aggRequest;
		const int CountColumnAggregate = 5;
		/// <summary>
		/// ChooseAggregate allows only numeric fields for indices 0-3, and treats an index equal to
		/// Length as the Recalculate entry.
		/// </summary>
		internal static readonly string[] FetchAggregateMethods = { "sum", "avg", "min", "max", "count", "countcolumn" };

		public string Label { get; set;}
		public string AggregateBinding { get; set; }
		/// <summary>
		/// -1 means unknown (after Reset), -2 means a count fetch is pending, otherwise the record
		/// count.
		/// </summary>
		public int Total { get; set; }
		public int Selected { get; set; }
		public string Aggregate { get; set; }
		public string SelectedAggregate { get; set; }
		public string AggregateLabel { get; set;}

		private string _aggregateField;
		/// <summary>
		/// Index into FetchAggregateMethods; it is used only when _aggregateField is not null.
		/// </summary>
		private int _aggregateMethod;
		public string AggIcon { get; set; }

		public FooterContext(IFooterAggregateSource source, IListView listView) {
			_aggregateSource = source;
			this.Create(listView);
		}

		void Create(IListView listView) {
			List<ListTemplateManager.RowInfo> rows = new List<ListTemplateManager.RowInfo>();
			// Row template with cells bound to Label, AggregateBinding and AggIcon, using the
			// footer_style_0 and footer_style_1 styles created below.
			string template = "T;;320;46;320;48\r\nSL;Label;0;footer_style_0;12;2;96;42;5\r\n"
				+ "SL;AggregateBinding;0;footer_style_1;108;2;176;42;13\r\nIL;AggIcon;0;ImageCellStyle;280;2;40;42;9";

			// Initialize styles
			for (int i = 0; i < 2; i++) {
				// Styles live in the shared controller style table and are added only when
				// missing, so later footers reuse them; style 0 is near-aligned and style 1 is
				// far-aligned.
				Dictionary<string, ListCellStyle> controllerStyles = ControllerFactory.Instance.ListStyles;
				string styleName = "footer_style_" + i;
				if (!controllerStyles.ContainsKey(styleName)) {
					ListCellStyle style = new ListCellStyle();
					style.ForeColor = (int)Platform.Instance.AppStyle.TabForeground;
					style.FontSize = ControllerFactory.CalculatePlatformFontSize(8);
					style.Name = styleName;
					style.VerticalAlignment = ContentAlignment.Center;
					style.HorizontalAlignment = i == 0 ? ContentAlignment.Near : ContentAlignment.Far;
					controllerStyles.Add(style.Name, style);
				}
			}

			using(var sr = new System.IO.StringReader(template)) {
				ListTemplateManager.Deserialize(rows, sr, false);
			}

			rows[0].Background = (int)Platform.Instance.AppStyle.TabBackground;
			this.TemplateIndex = ListTemplateManager.AddTemplate(listView, ControllerFactory.Instance.ListStyles, rows[0], null);
		}

		/// <summary>
		/// Example: Total 120 and Selected 3 give "Items: 3 / 120". A Total of 0, -1 or -2 shows
		/// "...". Without an AggregateLabel, the aggregate text falls back to the localized
		/// click-to-select prompt.
		/// </summary>
		public void UpdateLabel() {
			object total = "...";
			if (Total > 0)
				total = Total;

			string label = "{1}: {0:N0}";
			if (Selected > 0)
				label = "{1}: {2} / {0:N0}";

			this.Label = string.Format(label, total, Localization.Get("Msg.Items"), Selected);

			string aggLabel = Localization.FormatParameters("FmtChart.sum", "Link.ClickToSelect");
			if (!string.IsNullOrEmpty(this.AggregateLabel)) {
				aggLabel = this.AggregateLabel + ": ";

				if (!string.IsNullOrEmpty(this.SelectedAggregate))
					aggLabel += this.SelectedAggregate + " / ";

				if (!string.IsNullOrEmpty(this.Aggregate))
					aggLabel += this.Aggregate;
			}
			this.AggregateBinding = aggLabel;
			// Notifies Label, AggregateBinding and AggIcon together. AggIcon itself is set in
			// Update.
			this.OnPropertyChanged();
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public void OnPropertyChanged() {
			var h = this.PropertyChanged;
			if (h != null) {
				h(this, new PropertyChangedEventArgs("Label"));
				h(this, new PropertyChangedEventArgs("AggregateBinding"));
				h(this, new PropertyChangedEventArgs("AggIcon"));
			}
		}

		public int TemplateIndex { get; set;}

		/// <summary>
		/// keepAggregates keeps the chosen field and method, so a reload recomputes the same
		/// aggregate.
		/// </summary>
		public void Reset(bool keepAggregates) {
			this.Id++;
			this.Total = -1;
			this.Selected = -1;
			this.AggregateBinding = null;
			this.Aggregate = null;
			this.AggregateLabel = null;
			this.SelectedAggregate = null;

			if (!keepAggregates) {
				this._aggregateField = null;
				this._aggregateMethod = 0;
			}
		}

		public void Update(bool reloadAggregates = false) {
			List<DynamicEntity> selection = _aggregateSource.GetMultiSelection();

			// When the total is unknown, the source's count is used if it has one. Otherwise a
			// count-only fetch starts, unless a reload below will start one or requests are still
			// held.
			if (this.Total == -1)
				if (_aggregateSource.TryGetTotalCount(out int cnt))
					this.Total = cnt;
				else if (!reloadAggregates && (m_aggRequest == null || m_aggRequest.Count == 0))
					this.CalculateFooterAggregates(null);

			// With a selection, an unfiltered fetch fills Total and Aggregate, and a second fetch
			// filtered by the selection fills SelectedAggregate. Without one, the single call with
			// null or an empty list runs unfiltered.
			if (reloadAggregates) {
				this.StopRequest();
				this.Reset(true);

				if (selection != null && selection.Count > 0)
					this.CalculateFooterAggregates(null);
				this.CalculateFooterAggregates(selection);
			}

			// Selected changes only when the source returns a list.
			if (selection != null)
				this.Selected = selection.Count;

			bool button = !reloadAggregates && !string.IsNullOrEmpty(this.SelectedAggregate);
			this.AggIcon = button ? "Cmd.Sync" : "Now.RowOpen.png";
			_aggregateSource.RaiseFooterChanged();
		}

		/// <summary>
		/// The first box lists the six methods. Recalculate is appended at index 6
		/// (FetchAggregateMethods.Length) only once a field has been chosen. The second box picks
		/// an attribute whose index maps into attrs. It then stores the field and method and
		/// reloads.
		/// </summary>
		public void ChooseAggregate(IForm form, string entityName) {
			var meta = Metadata.FindEntity(entityName, true);
			string title = Localization.Get("Msg.CalculateAggregate");
			List<string> actions = FetchAggregateMethods.Select(s => Localization.Get("FmtChart." + s).Replace("({0})", "")).ToList();
			if (_aggregateField != null)
				actions.Add(Localization.Get("Cmd.Recalculate"));

			form.MessageBox((fun) => {
				if (fun == FetchAggregateMethods.Length) {
					this.Update(true);
					return;
				}

				// sum, avg, min and max need Money, Decimal, Double or Integer fields. count and
				// countcolumn accept any attribute that passes the base filter.
				bool numericOnly = fun < 4;
				var attrs = SortButton.GetAttributeList(meta, null, p => !p.IsVirtual && p.Type != CrmType.Binary && p.Type != CrmType.File && p.Type != CrmType.EntityName
					&& (!numericOnly || p.Type == CrmType.Money || p.Type == CrmType.Decimal || p.Type == CrmType.Double || p.Type == CrmType.Integer));
				var names = attrs.Select(kv => kv.Value).ToArray();

				form.MessageBox((z) => {
					this._aggregateField = meta[attrs[z].Key].Name;
					this._aggregateMethod = fun;
					this.Update(true);
				}, title, false, Localization.Get("Cmd.Cancel"), names);
			}, title, false, Localization.Get("Cmd.Cancel"), actions.ToArray());
		}

		/// <summary>
		/// Rewrites the source's current fetch into an aggregate query. It clears attributes and
		/// ordering and adds a distinct countcolumn of the primary key as "cnt", plus "agg" when a
		/// field is chosen. Total is set to -2 to mark the fetch as pending.
		/// </summary>
		private void CalculateFooterAggregates(List<DynamicEntity> multiSelection) {
			int footerId = this.Id;
			this.Total = -2;

			bool isOnline;
			Fetch fetch = _aggregateSource.GetCurrentFetch(out isOnline);
			fetch.IsAggregate = true;
			fetch.Entity.ClearAttributesRecursive();
			fetch.Entity.SetOrderRecursive(null);
			var cnt = fetch.Entity.AddAttribute(fetch.Entity.Meta.PrimaryKeyName);
			cnt.Aggregate = "countcolumn";
			cnt.Distinct = true;
			cnt.Alias = "cnt";

			string aggLabel = null;
			if (_aggregateField != null) {
				var ent = fetch.Entity;
				var agg = ent.AddAttribute(_aggregateField);
				agg.Aggregate = FetchAggregateMethods[this._aggregateMethod];
				agg.Alias = "agg";
				// Distinct only for countcolumn (method 5).
				agg.Distinct = this._aggregateMethod == 5;

				aggLabel = Localization.FormatParameters("FmtChart." + agg.Aggregate, ent.Name + "." + _aggregateField);
			}

			// Keeps the list's existing filter as a nested filter next to an In condition on the
			// selected record ids.
			bool hasSelection = multiSelection != null && multiSelection.Count > 0;
			if (hasSelection) {
				Filter flt = new Filter();
				if (fetch.Entity.Filter != null)
					flt.Filters = new List<Filter> { fetch.Entity.Filter };
				flt.In(fetch.Entity.Meta.PrimaryKeyName, multiSelection.Select(e => (object)e.Id), false);
				fetch.Entity.Filter = flt;
			}

			IDisposable request = new DynamicRepository(fetch, null).LoadSingle(isOnline, fetch, (DynamicEntity entity, Exception ex) => {
				// A selection-filtered fetch would count only the selection, so Total is taken
				// only from the unfiltered one.
				if (entity != null && this.Id == footerId) {
					if (!hasSelection)
						this.Total = Convert.ToInt32(entity.TryGetValue<object>("cnt"));

					int ai;
					if (entity.TryGetPropertyIndex("agg", out ai)) {
						this.AggregateLabel = aggLabel;

						string sagg = null;
						object value = entity.GetPropertyValue(ai, false);

						MetaProperty meta = entity.Repository.Properties[ai].MetaProperty;
						if (meta != null) {
							// Money uses the server currency precision, Decimal and Double use the
							// property precision, and Integer uses 0. Example: precision 2 and
							// value 12.5 give "12.50", and a null value gives "0.00". Any other
							// type (-1) falls back to ToString.
							int precision = -1;
							if (meta.Type == CrmType.Money)
								precision = CurrencyManager.Instance.ServerCurrency.Precision;
							else if (meta.Type == CrmType.Decimal || meta.Type == CrmType.Double)
								precision = meta.Precision;
							else if (meta.Type == CrmType.Integer)
								precision = 0;

							if (precision >= 0)
								sagg = string.Format("{0:0." + new string('0', precision) + "}", value ?? 0);
						}

						if (sagg == null)
							sagg = value?.ToString() ?? "";

						if (hasSelection)
							this.SelectedAggregate = sagg;
						else
							this.Aggregate = sagg;
					}

					this._aggregateSource.RaiseFooterChanged();
				}

				// Errors are only logged; the footer keeps its previous values.
				if (ex != null) {
					ex.Log(false);
				}

			});

			// The handle is kept so StopRequest can dispose it if the footer resets or clears.
			if (this.m_aggRequest == null)
				this.m_aggRequest = new List<IDisposable>();
			m_aggRequest.Add(request);
		}

		/// <summary>
		/// Unlike a reload, Clear also forgets the chosen aggregate field and method.
		/// </summary>
		public void Clear() {
			this.Reset(false);
			this.StopRequest();
		}

		/// <summary>
		/// Setting the list to null lets Update's no-pending-request check pass again.
		/// </summary>
		private void StopRequest() {
			if (m_aggRequest != null) {
				foreach (var item in m_aggRequest)
					item.Dispose();
				m_aggRequest = null;
			}
		}
	}
}
