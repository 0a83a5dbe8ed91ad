/*
 * Adds an on-demand refresh to an entity list, plus a picker for the auto-sync mode. When any
 * allowed view has the key "Adhoc", AdHocList<T> swaps its command for Refresh. Refresh runs
 * GetRequest on a new thread, which does one of two things: a full synchronization, or a server
 * create request followed by a fetch that writes matching records locally, after which a Reload is
 * queued to the UI thread. AutoSyncModeList shows a modal list: a row click stores the mode and
 * closes the form, and the close handler disposes the form and passes the mode to the caller's
 * callback.
 */
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Synchronization;
using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Xrm;
using MobileCrm.UI;
using Renvaren.UI;
using System;
using System.Threading;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Renvaren.Data;

namespace MobileCrm.Controllers
{
	public class AdHocList<T> : DynamicEntityList<T> where T : DynamicEntity
	{
		/// <summary>
		/// Only the first reload of an adhoc list starts a background refresh. GetRequest clears
		/// _doAutoReload before queuing its own Reload, so that reload does not start another
		/// refresh.
		/// </summary>
		public override void Reload ()
		{
			if (IsAdhoc && _doAutoReload)
				_refresh (this);
			base.Reload ();
		}

		protected override void SetupCommand ()
		{
			// Adhoc lists get a single Refresh command in the primary or secondary slot, and the
			// other slot is set to null.
			if (IsAdhoc) {
				if (SwapButtonPlacement) {
					Command = CommandFactory.Create (this, "Refresh", _refresh);
					SecondaryCommand = null;
				} else {
					SecondaryCommand = CommandFactory.Create (this, "Refresh", _refresh);
					Command = null;
				}
			} else {
				base.SetupCommand ();
			}
		}

		protected virtual bool IsAdhoc
		{
			get { return AllowedViews.Any (e => e.Key == "Adhoc"); }
		}
		protected virtual bool SwapButtonPlacement { get; set; }
		protected virtual bool PerformFullSync { get; set; }

		protected virtual void GetRequest ()
		{
			// This branch and the null-service return both leave _doAutoReload true, so the next
			// Reload starts another refresh.
			if (PerformFullSync && !AppSettings.Instance.RequireSyncLogin) {
				HomeForm.Instance.Synchronize (true);
				return;
			}
			var service = CrmServiceFactory.Connect (Configuration.Instance.Settings, (a, b) => { });
			if (service == null)
				return;
			// The name is built from both entities; for example, EntityName "note" with target
			// "contact" gives "adhoc.note.contact".
			XrmEntity entity = new XrmEntity ("adhoc." + EntityName + "." + Relationship.Target.EntityName);
			entity.Add (Relationship.SourceProperty, CrmType.UniqueIdentifier, Relationship.Target.Id.ToString ());
			service.ExecuteRequest (service.BuildCreateRequest (entity));
			ReloadList (service);
			_doAutoReload = false;
			ListView.Form.InvokeOnUIThread (_ =>
				Reload ()
			);
		}

		/// <summary>
		/// Fetches every record whose source property equals the target id, using a clone so the
		/// shared sync filter keeps its own conditions. Each result is written to its local table
		/// row, and its base64 "documentbody" is written to an "annotation" blob keyed by its "id".
		/// </summary>
		protected virtual void ReloadList (ICrmService service)
		{
			var sync = new SyncFilter (Configuration.Instance);
			var filter = sync.GetFilter (EntityName).Clone ();
			filter.Entity.AddAttributes ();
			filter.Entity.Filter.Conditions = new List<Condition> { new Condition {
					Attribute = Relationship.SourceProperty,
					Operator = "eq",
					Value = Relationship.Target.Id
				}
			};
			foreach (var e in service.ExecuteFetch (filter, new FetchRequestParams ())) {
				var key = e.GetKey (Data.Metadata.TryGetEntity (EntityName).PrimaryKey.Name);
				IWritableDataRecord record = new SqlTableProvider (Database.Instance, Data.Metadata.TryGetEntity (EntityName), true).GetWriteRecord (key, true);
				e.Read (record);
				record.Update ();

				using (System.IO.Stream stream = BlobStore.OpenCreate (Configuration.Instance, "annotation", Guid.Parse (e ["id"].ToString ()))) {
					stream.Write (Convert.FromBase64String (e ["documentbody"].ToString ()), 0, Convert.FromBase64String (e ["documentbody"].ToString ()).Length);
					stream.Close ();
				}
			}
		}

		/// <summary>
		/// Each call starts its own thread, so repeated presses can run requests at the same time.
		/// Exceptions go to Program.OnUnhandledException instead of escaping the thread.
		/// </summary>
		protected Action<AdHocList<T>> _refresh = (response) => {
			Thread thr = new Thread (() => {
				try {
					response.GetRequest ();
				} catch (Exception ex) {
					Program.OnUnhandledException (ex, false);
				}
			});
			thr.Start ();
		};
		protected bool _doAutoReload = true;
	}

	public class AutoSyncModeList : ListController
	{
		ApplicationAutoSyncMode Type { get; set; }
		Action<ApplicationAutoSyncMode> FromClosed { get; set; }

		public static void Show (ApplicationAutoSyncMode currentType, Action<ApplicationAutoSyncMode> formClosed)
		{
			IForm form = FormFactory.Create ();
			form.Caption = Localization.Get ("Setup.AutoSync");
			IFilterListView listView = form.AddFilterListView (null, null);
			listView.IsFilterVisible = false;
			// Type starts as currentType, so closing without picking returns the current mode to
			// formClosed.
			var controller = new AutoSyncModeList {
				Type = currentType
			};
			controller.SetupView (true, listView);
			controller.IsLoaded = true;
			controller.FromClosed = formClosed;
			form.EndCreate ();
			form.FormClosed += controller.Form_FormClosed;
			form.ShowModal (null);
		}

		protected override object LoadDataSource(IFilterListView view)
		{
			return new List<Model.AutoSyncMode> 
			{ 
				new Model.AutoSyncMode {Name = Localization.Get(String.Format("ApplicationAutoSyncMode.{0}", (int)ApplicationAutoSyncMode.AutomaticSyncUpload)),
					Type = ((int)ApplicationAutoSyncMode.AutomaticSyncUpload)},
				new Model.AutoSyncMode {Name = Localization.Get(String.Format("ApplicationAutoSyncMode.{0}", (int)ApplicationAutoSyncMode.AutomaticSync)), 
					Type = ((int)ApplicationAutoSyncMode.AutomaticSync)}
			};
		}

		protected override void OnRowClick (object sender, EventArgs args)
		{
			base.OnRowClick (sender, args);
			IFilterListView view = (IFilterListView)sender;
			if (view.SelectedIndex < 0)
				return;

			// The index maps straight into the list from LoadDataSource, whose order is the upload
			// mode first, then AutomaticSync.
			int type = ((List<Model.AutoSyncMode>)view.DataSource)[view.SelectedIndex].Type;
			Type = (ApplicationAutoSyncMode)type;
			view.Form.Close ();
		}

		void Form_FormClosed (object sender, EventArgs e)
		{
			((IForm)sender).Dispose ();
			if (FromClosed != null)
				FromClosed(Type);
		}
	}
}
