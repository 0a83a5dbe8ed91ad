/*
 * Base for list screens: attaches to an IFilterListView, loads row templates from UI configuration
 * and decides which buttons each row shows. SetListView swaps event handlers from the old view to
 * the new one. SetupView loads templates once, then hands them to ListTemplateManager for the
 * view. Data is produced by the LoadDataSource override and assigned through Reload; Clear, the
 * filter events and the IsLoaded setter all route through Reload and Clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvaren.UI;

namespace MobileCrm.UI
{
	public abstract class ListController
	{
		/// <summary>
		/// Inline buttons need both platform support and the legacy-buttons setting turned off;
		/// when true, row taps are always handled.
		/// </summary>
		public static bool UseInlineButtons { get { return Platform.HasListInlineButtons && !Configuration.Instance.Settings.UseLegacyButtons; } }
		protected const bool ShowSingleButtons = false;
		public static readonly string[] MoreButton = { "More" };
		public static readonly string[] DeleteButton = { "Delete" };
		protected static readonly string[] CallAndEmailButtons = { "Call", "Email" };
		public string Caption { get; protected set; }

		public virtual void SetupView(IFilterListView listView)
		{
			SetupView(true, listView);
		}

		public void SetupView(bool registerEvents, IFilterListView listView)
		{
			SetListView(registerEvents, listView);

			if (listView != null)
			{
				// Templates load once, on first setup; later calls reuse RowTemplates.
				if (RowTemplates == null)
					LoadTemplates();

				SetupTemplates(listView);
			}
		}

		public void SetListViewTemplates(IFilterListView listView)
		{
			SetupTemplates(listView);
		}

		protected void LoadTemplates()
		{
			string externalConfig = Configuration.Instance.ExternalConfiguration;

			// A resource fallback, a customization directory and no explicit ConfigPath together
			// drop the external config.
			if (UseResourceFallbackConfiguration && !string.IsNullOrEmpty(Configuration.Instance.CustomizationDirectory) && string.IsNullOrEmpty(ConfigPath))
				externalConfig = null;

			using (var reader = Configuration.Instance.OpenUIConfig(GetType(), ConfigPath, false, externalConfig))
			{
				// A fresh list replaces any earlier templates before deserializing.
				RowTemplates = new List<ListTemplateManager.RowInfo>();
				ListTemplateManager.Deserialize(RowTemplates, reader, true);
			}
		}

		protected virtual void SetupTemplates(IFilterListView listView)
		{
			InternalSetTemplates(listView);
		}

		public void InternalSetTemplates(IFilterListView listView)
		{
			bool noButtons = true;
			foreach (var rowItem in RowTemplates)
			{
				var rowButtons = GetRowButtons(rowItem);
				// noButtons stays true only if every row resolves to no buttons; with no templates
				// at all it stays true.
				noButtons &= rowButtons == null || rowButtons.Count <= 0;
			}
			HandleRowClick = UseInlineButtons || noButtons;
			// For example, with inline buttons off, one row with {"Edit"}, another with none, and
			// HasMoreButton set, the rows get ["Edit","More"] and ["More"]. With inline buttons
			// on, HandleRowClick is true and no More button is added.
			bool addMoreButton = !HandleRowClick && HasMoreButton;
			foreach (var rowInfo in RowTemplates)
			{
				var buttons = GetRowButtons(rowInfo);
				if (addMoreButton)
				{
					if (buttons != null && buttons.Count > 0)
					{
						// ToList copies, so appending does not change row.Buttons or ListButtons.
						buttons = buttons.ToList();
						buttons.Add(MoreButton[0]);
					}
					else
						buttons = MoreButton;
				}
				// Distinct removes duplicates, such as a row that already lists "More".
				ListTemplateManager.SetTemplate(listView, ControllerFactory.Instance.ListStyles, rowInfo, buttons != null ? buttons.Distinct().ToList() : null);
			}
		}

		protected virtual IList<string> GetRowButtons(ListTemplateManager.RowInfo row)
		{
			// Buttons set on the row win; ListButtons applies only to rows without their own.
			if (row.Buttons != null && row.Buttons.Any())
				return row.Buttons;

			string[] buttons = this.ListButtons;
			if (!UseInlineButtons && buttons != null && buttons.Length > 0 && !Configuration.Instance.Settings.EnableListButtons)
			{
				// For example, {"Call","Email"} becomes null when list buttons are disabled, but
				// {"Call","Edit"} is kept in full.
				var noFilteredButtons = buttons.All(b => CallAndEmailButtons.Contains(b));
				if (noFilteredButtons)
					buttons = null;
			}
			return buttons;
		}

		[JsonProperty]
		public bool HasMoreButton { get; set; }
		[JsonProperty]
		public string[] ListButtons { get; set; }

		protected bool UseResourceFallbackConfiguration { get; set; }

		public bool HandleRowClick { get; protected set; }
		protected string ConfigPath { get; set; }
		public IList<ListTemplateManager.RowInfo> RowTemplates { get; protected set; }

		public void OnEmptyListClick(object sender, EventArgs e)
		{
			// Resets the filter without raising a change, clears barcode navigation, then reloads
			// only if data was loaded.
			ListView.SetFilterText(string.Empty, false);
			NavigationUtil.Instance.BarcodeNavMode.Deactivate();
			if (IsLoaded)
				Reload();
		}

		protected virtual string GetEmptyListText(object sender)
		{
			// The sender must be an IFilterListView; the text depends on whether a filter is
			// active.
			return string.IsNullOrEmpty(((IFilterListView)sender).FilterText) ? "No items" : "No items match your search\nClick here to reset filter";
		}

		protected void ClearFilterText(bool reload)
		{
			// Nothing happens when no filter is set, so no needless reload occurs.
			if (!string.IsNullOrEmpty(ListView.FilterText))
			{
				ListView.SetFilterText(string.Empty, false);
				if (reload)
					Reload();
			}
		}

		public ICommand Command { get; protected set; }
		public ICommand SecondaryCommand { get; protected set; }
		public virtual bool IsLoaded
		{
			get { return ListView != null && ListView.DataSource != null; }
			// Setting true reloads and setting false clears, so the getter reflects the new state
			// right after assignment.
			set
			{
				if (value)
					Reload();
				else
					Clear();
			}
		}

		public virtual void Clear()
		{
			ListView.DataSource = null;
		}

		public virtual void Reload()
		{
			// The returned object becomes the view's data source; the base LoadDataSource returns
			// null, which leaves the list unloaded.
			ListView.DataSource = LoadDataSource(ListView);
		}

		public bool IsVisible
		{
			get { return ListView.IsVisible; }
			set { ListView.IsVisible = value; }
		}

		public virtual void OnFilterChanged(object sender, FilterChangedEventArgs args)
		{
			// Null args and non-incremental changes always reload; incremental keystrokes reload
			// only when incremental search is enabled.
			if (args == null || args.Kind != FilterChangeKind.FILTER_INCREMENTAL || Configuration.Instance.Settings.UseIncrementalSearch)
				Reload();
		}

		protected virtual void OnRowClick(object sender, EventArgs args)
		{ }

		protected virtual void OnButtonClick(object sender, ListButtonEventArgs args)
		{ }

		protected virtual object LoadDataSource(IFilterListView view)
		{
			return null;
		}

		protected virtual void OnCommand()
		{ }

		protected void SayText(bool localize, string text)
		{
			if (localize)
				text = Localization.Get(text);
			ListView.Form.SayText(text);
		}

		protected void SayError(Exception exception)
		{
			if (exception != null && ListView != null)
			{
				if (ListView.Form != null)
				{
					// Errors are shown only while the list has data.
					if (IsLoaded)
						ListView.Form.SayError(exception, true);
				}
			}
		}

		[JsonProperty("listView", typeof(IFilterListView))]
		public IFilterListView ListView
		{
			get { return m_listView; }
			protected set { SetListView(true, value); }
		}

		/// <summary>
		/// Tab icon given to the list view when it is attached; null keeps the view's own.
		/// </summary>
		public string IconName { get; set; }

		private IFilterListView m_listView;
		protected void SetListView(bool registerEvents, IFilterListView listView)
		{
			// The old view's handlers are removed first, so switching views does not leave
			// duplicate subscriptions.
			if (m_listView != null)
			{
				m_listView.RowClick -= OnRowClick;
				m_listView.ButtonClick -= OnButtonClick;
				m_listView.FilterChanged -= OnFilterChanged;
				m_listView.EmptyListClick -= OnEmptyListClick;
				m_listView.EditingStart -= OnListEditingStart;
				m_listView.EditingFinish -= OnListEditingFinish;
				// The empty-text callback is cleared only if it is still this controller's,
				// leaving one that another owner set.
				if (m_listView.GetEmptyListText == GetEmptyListText)
					m_listView.GetEmptyListText = null;
			}
			m_listView = listView;
			if (listView != null)
			{
				if (IconName != null && listView is IFormTabView tab)
					tab.IconName = IconName;
				listView.EmptyFilterText = Localization.Format("FmtSearch", string.Empty);
				m_listView.GetEmptyListText = GetEmptyListText;
				// With registerEvents false the view gets its icon, placeholder and empty text but
				// raises no events to this controller.
				if (registerEvents)
				{
					m_listView.RowClick += OnRowClick;
					m_listView.ButtonClick += OnButtonClick;
					m_listView.FilterChanged += OnFilterChanged;
					m_listView.EmptyListClick += OnEmptyListClick;
					m_listView.EditingStart += OnListEditingStart;
					m_listView.EditingFinish += OnListEditingFinish;
				}
			}
		}

		public virtual void OnListEditingStart(object sender, EditingStartEventArgs e)
		{ }

		public virtual void OnListEditingFinish(object sender, EditingFinishEventArgs e)
		{ }
	}

	/// <summary>
	/// Non-generic shorthand for the list of Data.DynamicEntity.
	/// </summary>
	public class DynamicEntityList : DynamicEntityList<Data.DynamicEntity>
	{ }
}
