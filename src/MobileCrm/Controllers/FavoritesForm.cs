/*
 * Shows the user's favorites in a filterable, title-sorted list and keeps their display names in
 * step with the records they point to. ReloadList loads the row template, rebinds a CollectionView
 * over freshly loaded items, then RefreshLinks fetches each linked record's primary name in one
 * request per entity type. A change counter groups the resulting name updates so the items are
 * saved once, when the last fetch finishes. RegisterNotify turns the FavoritesItem.Changed
 * subscription and entity-event handling off around the form's own loads, saves and removals, and
 * back on afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvaren.Data;
using Renvaren.UI;

using MobileCrm;
using MobileCrm.Data;
using MobileCrm.Data.Online;
using MobileCrm.Data.WebService;
using MobileCrm.UI;
using MobileCrm.Data.FetchXml;
using Condition = MobileCrm.Data.FetchXml.Condition;


namespace MobileCrm.Controllers
{
	public class FavoritesForm : FormController
	{
		protected override void Initialize()
		{
			base.Initialize();

			// The controller is not disposed on close; OnFormClosed instead drops the data source,
			// unsubscribes and disposes pending refresh requests.
			this.DisposeOnClose = false;

			var caption = Localization.Get("Favorites");
			m_form.Caption = caption;

			m_listView = m_form.AddFilterListView();
			m_listView.EmptyFilterText = Localization.Format("FmtSearch", caption);

			m_listView.GetEmptyListText = GetEmptyListText;
			m_listView.RowClick += OnRowClick;

			m_listView.FilterChanged += m_listView_FilterChanged;
			m_listView.EmptyListClick += m_listView_EmptyListClick;
			m_listView.EditingStart += m_listView_EditingStart;
		}

		/// <summary>
		/// When the callback overload of Save returns false, the synchronous overload is used and
		/// completion is reported with no error. If the form stays open, the ReloadList in
		/// TrySaveCompleted subscribes to changes again once loading finishes.
		/// </summary>
		protected override void TrySave(bool willClose, Action continueWith)
		{
			RegisterNotify(false);

			var config = Configuration.Instance;

			if (!FavoritesItem.Save(config, m_items, m_itemsToDelete, ex =>
					TrySaveCompleted(ex, willClose, continueWith),
					m_form))
			{
				FavoritesItem.Save(config, m_items);
				TrySaveCompleted(null, willClose, continueWith);
			}
		}

		private void TrySaveCompleted(Exception ex, bool willClose, Action continueWith)
		{
			// On error the message is shown and continueWith is not called, so the caller's next
			// step does not run.
			if (ex != null)
			{
				m_form.SayError(ex);
				return;
			}

			m_hasChanges = false;
			this.IsDirty = false;
			if (!willClose)
			{
				ReloadList();
			}

			if (continueWith != null)
				continueWith();
		}

		private static string GetEmptyListText(object sender)
		{
			var lv = (IFilterListView)sender;
			var text = "ListMsg.NoMatch";
			// An empty filter means the list itself is empty, so the "no items" text is used
			// instead of "no match".
			if (string.IsNullOrEmpty(lv.FilterText))
			{
				text = "ListMsg.NoItems";
			}
			return Localization.Get(text);
		}

		private void m_listView_EmptyListClick(object sender, EventArgs e)
		{
			// Tapping the empty-list text clears the filter so every item shows again.
			m_listView.SetFilterText(string.Empty, true);
		}

		private void m_listView_FilterChanged(object sender, FilterChangedEventArgs e)
		{
			var cw = m_listView.DataSource as CollectionView;
			// Refresh applies ItemFilter and ItemCompare again with the new filter text.
			if (cw != null)
				cw.Refresh();
		}

		protected override void Load()
		{
			base.Load();

			this.IsDirty = false;

			ReloadList();
		}

		void AbstractEntity_Modified(object sender, EntityModifiedEventArgs e)
		{
			var entity = e.Entity;
			// Events are ignored while notifications are off, which covers the form's own saves
			// and the gap before a load completes.
			if (entity == null || !m_handleChangeEvent)
				return;

			// A change to a favorite record is matched by item id; a change to any other record is
			// matched against the item's linked entity. Only the first match is handled.
			var updateFavoriteEntity = e.EntityName == FavoritesItem.Schema.Favorite;

			var oper = e.Operation;
			if (oper == EntityOperation.Updated || oper == EntityOperation.Deleted)
			{
				for (var i = 0; i < m_items.Count; i++)
				{
					var item = m_items[i];

					if (updateFavoriteEntity)
					{
						if (item.Id.Equals(entity.Id))
						{
							if (oper == EntityOperation.Deleted)
							{
								m_items.Remove(item);
								return;
							}

							// The increment and decrement around UpdateItem make a name change
							// save at once when no refresh is pending, or wait for the last
							// pending fetch otherwise.
							IncrementChangeCounter();
							UpdateItem(item, entity);
							DecrementChangeCounter();
							return;
						}
					}
					else
					{
						if (item.Entity.Equals(entity))
						{
							if (oper == EntityOperation.Deleted)
							{
								MarkUnavailable(item);
								return;
							}

							IncrementChangeCounter();
							UpdateItem(item, entity);
							DecrementChangeCounter();
							return;
						}
					}
				}
			}
			else if (oper == EntityOperation.Created)
			{
				if (updateFavoriteEntity)
				{
					ReloadList();
				}
			}
		}

		protected override void OnFormClosed(object sender, EventArgs e)
		{
			ClearDataSource();

			RegisterNotify(false);

			// Pending fetches are disposed and the counter reset, so no deferred save runs after
			// close.
			foreach (var cb in m_refreshRequests)
				cb.Dispose();

			m_refreshRequests.Clear();
			m_changeCounter = 0;

			MobileCrm.UI.FormManager.Instance.CloseOwnedForms(m_form);

			base.OnFormClosed(sender, e);
		}
		
		public override void OnApplicationEvent(ApplicationEvent e)
		{
			// Events arriving while no list is bound, such as during a reload or after close, are
			// dropped without reaching the base class.
			if (m_listView.DataSource != null)
			{
				if (e.Kind == ApplicationEventKind.EntityModified)
				{
					AbstractEntity_Modified(this, (EntityModifiedEventArgs) e.Arguments);
				}
				else if (e.Kind == ApplicationEventKind.ConfigurationChanged)
				{
					ReloadList();
				}
				base.OnApplicationEvent(e);
			}
		}

		private void RefreshLinks()
		{
			var itemList = m_items.ToList();
			// Sorting by entity name groups items of one type together so each type gets one
			// fetch. Example: account A1, contact C1, account A2 sort to A1, A2, C1 and give two
			// fetches, account in (A1, A2) and contact in (C1).
			itemList.Sort((a, b) => string.Compare(a.Entity.EntityName, b.Entity.EntityName, StringComparison.Ordinal));

			MetaEntity meta = null;
			List<object> ids = null;

			var fetches = new List<Fetch>();

			foreach (var item in itemList)
			{
				if (meta == null || item.Entity.EntityName != meta.Name)
				{
					// Unknown or disabled entity types get no fetch; meta is reset so each later
					// item of that type is checked and skipped too.
					if (!Metadata.Entities.TryGetValue(item.Entity.EntityName, out meta) || !Metadata.IsEntityEnabled(meta))
					{
						meta = null;
						continue;
					}

					var fetch = new Fetch(meta);
					fetch.Entity.AddAttribute(meta.PrimaryKeyName, false);
					fetch.Entity.AddAttribute(meta.PrimaryFieldName, false);

					var cnd = new Condition();

					cnd.Attribute = meta.PrimaryKeyName;
					cnd.Operator = "in";
					// The new list becomes the condition's values, so the ids added below go
					// straight into this fetch.
					cnd.Values = ids = new List<object>();
					fetch.Entity.Filter.Conditions = new List<Condition> { cnd };

					fetches.Add(fetch);
				}

				ids.Add(item.Entity.Id);
			}

			// One extra count is held while the fetches are queued, so the counter cannot reach
			// zero and save before every request is issued. With no fetches it returns to zero
			// without saving.
			m_changeCounter = 0;
			m_hasChanges = false;
			IncrementChangeCounter();

			foreach (var fetch in fetches)
			{
				RefreshLoadList(fetch);
			}

			DecrementChangeCounter();
		}

		private void IncrementChangeCounter()
		{
			m_changeCounter++;
		}

		private void DecrementChangeCounter()
		{
			// The counter never drops below zero. When it reaches zero with changes pending, the
			// items are saved with notifications off, and notifications return after the save
			// callback or the synchronous fallback.
			if (m_changeCounter > 0)
			{
				m_changeCounter--;
				if (m_changeCounter == 0 && m_hasChanges)
				{
					m_hasChanges = false;

					RegisterNotify(false);

					var config = Configuration.Instance;

					if (!FavoritesItem.Save(config, m_items, m_itemsToDelete, ex => RegisterNotify(true), m_form))
					{
						FavoritesItem.Save(config, m_items);
						RegisterNotify(true);
					}
				}
			}
		}

		private void RefreshLoadList(Fetch fetch)
		{
			var repo = new DynamicRepository(fetch);
			var req = new LoadRequest();

			req.IsOnline = Configuration.Instance.IsOnline;

			req.Repository = repo;
			req.Callback = ctx =>
			{
				// process result
				var loadRequest = (LoadRequest)ctx;
				// A finished request leaves the pending list whatever its outcome.
				m_refreshRequests.Remove(loadRequest);

				if (loadRequest.Exception != null)
				{
					// ignore it
				}
				else
				{
					// A request with more records is queued again without decrementing, so its
					// count is held until the last page arrives.
					if (loadRequest.HasMoreRecords)
					{
						OnlineRepository.AddRequest(loadRequest, loadRequest.IsOnline);
						return;
					}

					RefreshLinksCompleted(loadRequest.Repository, loadRequest.Result);
				}
				// Failed requests still release their count, so the other fetches can still
				// trigger the save.
				DecrementChangeCounter();
			};

			// The count is taken before queueing, so a callback that runs at once still finds its
			// count in place.
			IncrementChangeCounter();
			OnlineRepository.AddRequest(req, req.IsOnline);
			m_refreshRequests.Add(req);
		}

		private void RefreshLinksCompleted(DynamicRepository repo, List<DynamicEntity> entities)
		{
			var map = new Dictionary<Guid, DynamicEntity>();

			foreach (var item in entities)
			{
				// Dictionary.Add throws if two results share an id.
				map.Add(item.Id, item);
			}

			var name = repo.EntityName;

			for (var i = 0; i < m_items.Count; i++)
			{
				var item = m_items[i];

				var entityID = item.Entity;

				// Only items of the entity type this fetch covered are checked; items with a
				// fetched type but no returned record are marked unavailable.
				if (entityID.EntityName != name)
					continue;

				DynamicEntity entity;
				if (map.TryGetValue(entityID.Id, out entity))
				{
					UpdateItem(item, entity);
				}
				else
				{
					MarkUnavailable(item);
				}
			}
		}

		private void UpdateItem(FavoritesItem item, IReference entity)
		{
			// Names differing only in case, such as "acme" and "ACME", do not count as a change.
			if (string.Compare(item.Entity.PrimaryName, entity.PrimaryName, StringComparison.CurrentCultureIgnoreCase) != 0)
			{
				item.Entity = new Reference(entity.Id, entity.EntityName, entity.PrimaryName);
				item.IsDirty = true;
				m_hasChanges = true;
			}
		}

		private void MarkUnavailable(FavoritesItem item)
		{
			item.IsAvailable = false;
		}

		private void LoadDataSource()
		{
			m_items = new BindingListEx<FavoritesItem>(false);
			m_itemsToDelete = new List<FavoritesItem>();

			RegisterNotify(false);

			var config = Configuration.Instance;

			// The view is bound only inside the load callback, and the link refresh and
			// re-subscription follow it there.
			FavoritesItem.Load(config, m_items, Form, ex =>
			{
				m_listView.DataSource = new CollectionView(m_items)
				{
					Sort = ItemCompare,
					Filter = ItemFilter
				};
				RefreshLinks();
				RegisterNotify(true);
			});
		}
		
		private void ClearDataSource()
		{
			var view = m_listView.DataSource as CollectionView;
			if (view != null)
			{
				// The view is unregistered before it is detached from the list.
				view.Unregister();
				m_listView.DataSource = null;
			}
		}

		private bool ItemFilter(object detail)
		{
			// An empty filter lets every item through; otherwise title or subtitle must contain
			// it, ignoring case.
			var filter = m_listView.FilterText;
			if (!string.IsNullOrEmpty(filter))
			{
				var dm = (FavoritesItem)detail;
				return HasSubString(dm.Title, filter) || HasSubString(dm.SubTitle, filter);
			}
			return true;
		}

		private static bool HasSubString(string text, string filter)
		{
			// Null or empty text never matches.
			return !string.IsNullOrEmpty(text) && text.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0;
		}

		private static int ItemCompare(object a, object b)
		{
			// Titles compare with the current culture, ignoring case.
			return string.Compare(((FavoritesItem)a).Title,
				((FavoritesItem)b).Title, 
				StringComparison.CurrentCultureIgnoreCase);
		}

		#region Notify
		private void RegisterNotify(bool register)
		{
			if (register)
			{
				FavoritesItem.Changed += FavoritesItem_Changed;
			}
			else
			{
				FavoritesItem.Changed -= FavoritesItem_Changed;
			}

			// This flag also gates AbstractEntity_Modified, so entity events and Changed are
			// switched together.
			m_handleChangeEvent = register;
		}

		void FavoritesItem_Changed(object sender, EventArgs e)
		{
			// Any change to favorites rebuilds the whole list.
			ReloadList();
		}

		private void ReloadList()
		{
			// The template is applied before the old view is cleared and the new items are loaded.
			LoadTemplates();

			ClearDataSource();

			LoadDataSource();
		}
		#endregion

		#region Listview
		private void LoadTemplates()
		{
			var infos = new List<ListTemplateManager.RowInfo>();

			using (var sr = new System.IO.StringReader(TemplateConfig))
				ListTemplateManager.Deserialize(infos, sr, true);

			m_listView.ClearTemplates();

			var styles = ControllerFactory.Instance.ListStyles;

			// Only the first row description parsed from TemplateConfig is applied.
			var rowInfo = infos[0];
			ListTemplateManager.SetTemplate(m_listView, styles, rowInfo, null);
		}

		private FavoritesItem SelectedItem
		{
			get
			{
				var index = m_listView.SelectedIndex;
				// Null when nothing is selected or the row value is not a FavoritesItem.
				if (index < 0)
					return null;

				return m_listView.GetItemValue(index) as FavoritesItem;
			}
		}

		private void OnRowClick(object sender, EventArgs e)
		{
			var item = SelectedItem;
			if (item != null)
			{
				MobileCrm.UI.FormManager.Instance.TryShowDetailDialog(item.Entity, m_form);
			}
		}

		private void m_listView_EditingStart(object sender, EditingStartEventArgs e)
		{
			// Editing that starts on cell 3 of a real row asks for confirmation before removing
			// that row's favorite.
			if (e.Cell == 3 && e.Row >= 0)
			{
				var item = m_listView.GetItemValue(e.Row) as FavoritesItem;
				if (item != null)
				{
					Form.MessageBox(index =>
					{
						RegisterNotify(false);

						// The item is removed from m_items only on success, errors are shown, and
						// notifications resume either way.
						FavoritesItem.RemoveItem(Configuration.Instance, item, Form,
							ex =>
							{
								if (ex == null)
								{
									m_items.Remove(item);
								}
								else
								{
									Form.SayError(ex);
								}

								RegisterNotify(true);
							});
					}, Localization.Get("Cmd.Remove") + " " + Localization.Get("Cmd.Favorite"), false, Localization.Get("Cmd.Cancel"), Localization.Get("Cmd.Remove"));
				}
			}
		}
		#endregion

		/// <summary>
		/// Count of outstanding holds on the deferred save; the save runs when it falls to zero.
		/// </summary>
		private int m_changeCounter;
		/// <summary>
		/// Set by UpdateItem when a name changed and cleared when the save starts.
		/// </summary>
		private bool m_hasChanges;
		private bool m_handleChangeEvent;
		/// <summary>
		/// Load requests still pending, disposed when the form closes.
		/// </summary>
		private List<IDisposable> m_refreshRequests = new List<IDisposable>();

		private const string TemplateConfig =
			"V1\r\n" +
			"T;;320;48;320;48\r\n" +
			"I;Icon;0;ImageCellStyle;4;4;40;40;5\r\n" +
			"S;Title;0;primary;48;4;228;25;13\r\n" +
			"S;SubTitle;0;gray9;48;29;228;15;13\r\nIL;Cmd.Delete.png;1;ImageCellStyle;276;2;44;44;9\r\n";

		/// <summary>
		/// Passed to Save with m_items; recreated empty on each load.
		/// </summary>
		private List<FavoritesItem> m_itemsToDelete;
		private BindingListEx<FavoritesItem> m_items;
		private IFilterListView m_listView;
	}
}
