/*
 * Hosts an entity list together with optional map, chart and calendar views in one flip view, and
 * cycles between them with a flip command. TryCreate builds the controller only when at least one
 * extra view is available. Views are identified by fixed ids (0 list, 1 map, 2 chart, 3 calendar),
 * and m_views lists the available ids in the order their views sit in the flip view. Map, chart
 * and calendar views are added only when first shown, in ascending id order, which keeps view
 * positions matching m_views. The list drives commands, saving, validation and dirty state.
 */
namespace MobileCrm.UI.Controllers
{
	using System.Collections.Generic;
	using System.Linq;
	using Calendar;
	using Data;
	using Renvaren.UI;

	public class FlipController: ViewController<IFlipView>, IEntityController
	{
		/// <summary>
		/// Ids of the available views in ascending order; a position in this list equals the view's
		/// index in View, so View.SelectedViewIndex is mapped back to an id through it.
		/// </summary>
		private List<int> m_views;
		private ICommand m_flipCommand;

		public static FlipController TryCreate(IForm form, BaseEntityList list, string name = null, string label = null)
		{
			EntityMap map = null;
			DynamicEntityChart chart = null;
			EntityCalendar calendar = null;
			var mode = list.FlipMode;
			if ((mode & FlipViewMode.DisableMap) == 0) map = EntityMap.TryCreate(list);
			if ((mode & FlipViewMode.DisableChart) == 0) chart = ControllerFactory.Instance.TryCreateChartController(list);
			if ((mode & FlipViewMode.DisableCalendar) == 0) calendar = EntityCalendar.TryCreate(list);
			// With no extra view there is nothing to flip to, so null is returned and the caller
			// keeps the plain list.
			if (map != null || chart != null || calendar != null)
			{
				var controller = new FlipController() { Mode = list.FlipMode };
				controller.CreateView(form, name, label);
				// The list view is inserted first so that it sits at index 0, matching id 0 at the
				// head of m_views.
				controller.View.InsertView(-1, list.ListView);
				controller.List = list;
				controller.Map = map;
				controller.Chart = chart;
				controller.Calendar = calendar;
				return controller;
			}
			return null;
		}

		public override ICommand PrimaryCommand { get { return List.Command; } protected set {} }

		public override ICommand SecondaryCommand
		{
			// The list's own secondary command takes precedence, so the flip command shows only
			// when the list has none.
			get { return List.SecondaryCommand ?? m_flipCommand; }
			protected set {}
		}

		[JsonProperty]
		public BaseEntityList List { get; set; }

		[JsonProperty]
		public EntityMap Map { get; set; }

		[JsonProperty]
		public DynamicEntityChart Chart { get; set; }

		[JsonProperty]
		public EntityCalendar Calendar { get; set; }

		public FlipViewMode Mode { get; set; }

		public override void OnEntityStateChanged(bool canEdit)
		{
			// Hidden while there is no record or the record is new, since related lists need a
			// saved target.
			View.IsVisible = Entity != null && !Entity.IsNew;
		}

		public override bool IsVisible
		{
			get { return View.IsVisible; }
		}

		protected override void Load(DynamicEntity entity)
		{
			SetListRelationship(entity);
			// Clear removes this handler, so Load and Clear must run in pairs to avoid duplicate
			// subscriptions.
			List.CommandChanged += OnListCommandChanged;
			List.IsLoaded = true;
			var mode = Mode;
			m_views = new List<int> { 0 };
			if (Map != null) m_views.Add(1);
			if (Chart != null) m_views.Add(2);
			if (Calendar != null) m_views.Add(3);

			// The low two bits of the mode pick the start view; for example bits 2 with no chart
			// fall back to m_views[0], the list.
			int initialView = (int)mode & 3;
			if (m_views.IndexOf(initialView) < 0) initialView = m_views[0];

			// When created by TryCreate, m_views has at least two entries, so m_views[1] exists
			// when the list is disabled.
			if ((mode & FlipViewMode.DisableList) != 0 && initialView == 0)
				initialView = m_views[1];

			SelectView(initialView, false);
		}

		private void OnListCommandChanged(object sender, System.EventArgs e)
		{
			OnCommandChanged();
		}

		protected override void Clear()
		{
			SetListRelationship(null);
			List.CommandChanged -= OnListCommandChanged;
			List.IsLoaded = false;
			if (Map != null) Map.IsLoaded = false;
			if (Chart != null) Chart.IsLoaded = false;
			if (Calendar != null) Calendar.IsLoaded = false;
		}

		private void SetListRelationship(DynamicEntity entity)
		{
			var rel = List.Relationship;
			if (rel != null) rel.Target = entity;
		}

		public override  bool IsDirty
		{
			get { return List.IsDirty; }
			set { List.IsDirty = value; }
		}

		public override string ValidateAsync(DynamicEntity entity, System.Action<string> validationError)
		{
			return List.ValidateAsync(entity, validationError);
		}

		public override void Save()
		{
			List.Save();
		}

		private int GetNextView(int currentView)
		{
			int viewIdx = m_views.IndexOf(currentView);
			// Wraps around; with m_views {0,1,3} and current 3 the next is 0, or with the list
			// disabled m_views[(2+2)%3] = 1. With {0,2}, a disabled list and current 2, the result
			// is 2 again, which SetupCommand treats as nothing to flip to.
			var next = m_views[(viewIdx + 1) % m_views.Count];
			var mode = Mode;
			if (next == 0 && (mode & FlipViewMode.DisableList) != 0)
				next = m_views[(viewIdx + 2) % m_views.Count];
			return next;
		}

		private void OnFlip()
		{
			// SelectedViewIndex is a position, translated to a view id through m_views.
			int curView = m_views[View.SelectedViewIndex];
			int next = GetNextView(curView);
			SelectView(next, true);
		}

		private void SelectView(int view, bool animate)
		{
			var map = Map != null ? Map.MapView : null;
			var filterItems = List.ListView;

			int selectedViewIndex;
			if (view == 0) // list
			{
				if (View.SelectedViewIndex != 0)
				{
					// The check reads the current selection before switching: leaving the map
					// copies its filter text to the list, unless a map fetch was applied as
					// ChartFilter.
					if (map != null && map.IsFilterVisible && m_views[View.SelectedViewIndex] == 1 && List.ChartFilter == null)
						List.ListView.SetFilterText(map.FilterText, false);
					List.Reload();				
				}
			} 
			else if (view >= 1) 
			{
				// add views only when needed
				if (Map != null && map == null)
				{
					map = View.AddView<IMapView>(null, null);
					map.FilterGroup = List.FilterGroup;
					map.EmptyFilterText = filterItems.EmptyFilterText;
					map.IsFilterVisible = filterItems.IsFilterVisible;
					map.IsListButtonVisible = true;
					map.ListButtonClicked += OnMapViewListButtonClicked;
					Map.SetView(map);
				}

				var filterTxt = filterItems.FilterText;
				// The marker text set by OnMapViewListButtonClicked stands for a map-derived
				// filter and is not passed on as search text.
				if (filterTxt == "⚡")  // don't propagate filter icon
					filterTxt = null;

				if (view == 1) // map
				{
					map.SelectedAnnotation = null;
					map.SetFilterText(filterTxt, false);
					Map.Reload();
					// zoom to selected annotation
					if (Entity != null && string.IsNullOrEmpty(filterTxt) && Map.DefaultLatitude == 0 && Map.DefaultLongitude == 0)
					{
						var idx = filterItems.SelectedIndex;
						if (idx < 0) idx = 0;
						var itemRef = filterItems.GetItemValue(idx) as IReference;
						if (itemRef != null) Map.CenterEntity(itemRef);
					}
				}
				else if (view >= 2)
				{
					// add charts only when needed
					if (Chart != null && Chart.ChartView == null)
					{
						if (Configuration.Instance.Settings.UseLegacyCharts)
						{
							var chart = View.AddView<IChartView>(null, null);
							Chart.SetView(chart);
						}
						else
						{
							var chart = View.AddView<IDocumentView>(null, null);
							Chart.SetView(chart);
						}
						// Lets the chart switch the flip view itself by id.
						Chart.FlipView = SelectView;
					}
					if (view == 2) // chart
						Chart.Reload();
					else if (view == 3)
					{
						var calendar = Calendar.View;
						if (calendar == null)
						{
							calendar = View.AddView<IAppointmentView>(null, null);
							Calendar.SetView(calendar);

							var filter = filterItems.FilterGroup;
							if (filter != null)
							{
								// The list's "View" filter is placed first in the calendar's own
								// filters so both show the same view choice.
								var viewItem = filter.Filters.FirstOrDefault(f => f.Name == "View");
								if (viewItem != null)
									Calendar.FilterGroup.Filters.Insert(0, viewItem); // add view's filter on top
							}
							else
								Calendar.View.FilterGroup = null; 
							
							Calendar.FlipView = SelectView;
						}

						// New appointments are allowed only when the list has a primary command.
						Calendar.AllowCreateNew = List.Command != null;

						Calendar.View.SetFilterText(filterTxt, false);
						// The first display only marks the calendar loaded; later displays reload
						// it.
						if (!Calendar.IsLoaded)
							Calendar.IsLoaded = true;
						else
							Calendar.Reload();
					}
				}
			}

			selectedViewIndex = m_views.IndexOf(view);
			View.SelectView(selectedViewIndex, animate);
			SetupCommand(view);
		}

		private void OnMapViewListButtonClicked(object sender, System.EventArgs e)
		{
			// Turns the map's current area into a serialized fetch applied to the list as
			// ChartFilter; the marker text shows in the list filter box instead of search text.
			var fetch = Map.CreateFetch();
			if (fetch == null) return;
			List.ListView.SetFilterText("⚡", false);
			List.ChartFilter = fetch.Serialize();
			SelectView(0, true);
		}
		
		public override void OnApplicationEvent(ApplicationEvent e)
		{
			List.OnApplicationEvent(e);
			if (Chart != null) Chart.OnApplicationEvent(e);	
			if (Map != null) Map.OnApplicationEvent(e);
			if (Calendar != null) Calendar.OnApplicationEvent(e);
		}

		private void SetupCommand(int currentView)
		{
			int view = GetNextView(currentView);
			if (view != currentView)
			{
				string label;
				if (view == 0) label = "FlipList";
				else if (view == 1) label = "FlipMap";
				else if (view == 2) label = "FlipChart";
				else label = "Today";
				// The label names the view the flip will go to; any other id gets "Today".
				m_flipCommand = Command.Create<FlipController>(this, label, f => f.OnFlip());
			}
			else
				m_flipCommand = null;
			OnCommandChanged();
		}

		public string EntityName
		{
			get { return List.EntityName; }
		}
	}

}
