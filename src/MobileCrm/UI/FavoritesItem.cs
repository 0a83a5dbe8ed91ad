/*
 * Keeps the current user's favourite records. It uses "renvaren_favorite" records through the
 * dynamic repository when that entity is enabled, and a per-user text file otherwise. Load reads
 * the file first. In record mode it fetches the user's favourite records, gives file entries that
 * are not yet stored a new id, uploads them, and deletes the file once that upload succeeds. Add,
 * RemoveItem and Remove each make the same enabled check. The record branch works through
 * repository load, save and delete callbacks. The file branch reloads the whole file, edits the
 * list and rewrites it with the file-based Save, which raises the static Changed event. Instances
 * carry the reference, the favourite record id, a dirty flag for the batch Save, and display
 * properties that report changes as "Title".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.Online;
using MobileCrm.Data.Logging;
using MobileCrm.Data.FetchXml;
using Renvaren.UI;
using Renvaren.Data;

namespace MobileCrm.UI
{
	/// <summary>
	/// One favourite: a reference to a business record plus the id of the favourite record that
	/// stores it. Favourites live in the "renvaren_favorite" entity when it is enabled, otherwise in
	/// a per-user local file.
	/// </summary>
	public class FavoritesItem : INotifyPropertyChanged
	{
		/// <summary>
		/// Attribute and entity names of the favourite entity, used when filling DynamicEntity
		/// values and in some fetch filters.
		/// </summary>
		public static class Schema
		{
			public static string FavoriteId = "renvaren_favoriteid";
			public static string TargetId = "renvaren_recordid";
			public static string Target = "renvaren_target";
			public static string Name = "renvaren_name";
			public static string Favorite = "renvaren_favorite";
			public static string OwnerId = "ownerid";
		}

		/// <summary>
		/// Raised only by the file-based Save, with a null sender; the record-based paths never
		/// raise it.
		/// </summary>
		public static event EventHandler Changed;

		/// <summary>
		/// Appends to the caller's list without clearing it first, and ends with callback(null) or
		/// callback(exception) on a load error. While completed is false the delegate returns false
		/// and leaves the entities unread; only the completed batch is processed.
		/// </summary>
		public static void Load (Configuration config, IList<FavoritesItem> list, IForm form, Action<Exception> callback)
		{
			// The file is read before the enabled check so both branches can use its entries.
			var fileList = new List<FavoritesItem> ();
			LoadFromConfigFile(config, fileList);

			var me = Metadata.TryGetEntity(Schema.Favorite);
			if (me != null && me.IsEnabled) {
				var fetch = new Fetch(me);
				fetch.Entity.AddAttributes();
				fetch.Entity.Filter.Where("ownerid",  Metadata.SystemUserId.Id);

				var repo = new DynamicRepository(fetch, null, false);
				repo.LoadList(config.IsOnline, delegate(List<DynamicEntity> entities, Exception loadException, bool completed) {
					if (loadException != null) {
						if (form != null)
							form.SayError(loadException);
						callback(loadException);
						return true;
					}

					if (completed) {
						foreach (var x in entities) {
							var id = x.TryGetValue<string>(Schema.TargetId);

							// Records with an empty target id are skipped; any other value is
							// passed to the Guid constructor as is.
							if (!string.IsNullOrEmpty(id)) {
								var guid = new Guid (id);

								list.Add (new FavoritesItem(new Reference(guid, x.TryGetValue<string>(Schema.Target), x.TryGetValue<string>(Schema.Name)), x.Id));
							}
						}

						// Captured before the loop prunes fileList, so the file is still deleted
						// when every file entry was already stored as a record.
						bool anyOldData = fileList.Count > 0;

						// Entries already present in the list are removed from fileList (i--
						// offsets the shift after RemoveAt); the rest get a new Guid and are
						// appended. fileList ends up holding only what must be uploaded. Example:
						// the file holds A and B and the server holds A; A is dropped, B gets a
						// new id and is appended, and only B is sent.
						for (int i = 0; i < fileList.Count; i++) {
							var fav = fileList [i];

							if (list.Any(x => x.Entity != null && x.Entity.Equals(fav.Entity))) {
								fileList.RemoveAt(i);
								i--;
							} else {
								fav.Id = Guid.NewGuid();
								list.Add(fav);
							}
						}

						// The file is deleted only when the batch save reports no exception, so
						// its entries are merged again on the next Load if the upload fails.
						if (fileList.Count > 0) {
							OnlineRepository.AddRequest(new SaveMultipleRequest {
								Callback = (_r) => { 
										if(((SaveMultipleRequest)_r).Exception == null)
											DeleteConfigFile(config); 
								},
								Entities = fileList.Select(fav => MakeNewDynamicEntity(repo, fav.Entity, config.IsOnline, fav.Id)).ToList()
							}, config.IsOnline);
						} else if (anyOldData) {
							DeleteConfigFile(config);
						}

						// Called as soon as the upload is queued, not when it finishes.
						callback(null);
						return true;
					}
						
					return false;
				}, delegate() { 
					return form != null ? form.ShowLocalizedWait("Msg.Loading") : null;
				});
			} else {
				// When the entity is disabled, the file is the only store, and its entries go to
				// the list unchanged with an empty Id.
				foreach (var f in fileList) {
					list.Add(f);
				}

				callback(null);
			}
		}

		/// <summary>
		/// The file must start with a "V1" line, or nothing is read. Each later line that starts
		/// with '@' holds one reference in Reference text form, and other lines are skipped. A
		/// missing file adds nothing.
		/// </summary>
		static void LoadFromConfigFile (Configuration config, IList<FavoritesItem> list)
		{
			string path = GetFavoritesPath(config);

			if (config.FileExists (path)) {
				using (var reader = config.OpenStorageReader (path)) {
					var line = reader.ReadLine ();
					if (line == "V1") {
						while ((line = reader.ReadLine ()) != null) {
							if (line.Length > 0 && line [0] == '@') {
								var entity = Reference.ParseText(line.Substring (1));
								list.Add(new FavoritesItem(entity));
							}
						}
					}
				}
			}
		}

		static void DeleteConfigFile (Configuration config)
		{
			string path = GetFavoritesPath(config);
			config.DeleteFile(path);
		}

		/// <summary>
		/// Builds a minimal favourite entity that is marked loaded and carries only the favourite
		/// id and the target's name. Save and RemoveItem use it for updates and deletes without
		/// fetching the record.
		/// </summary>
		static DynamicEntity MakeExistingDynamicEntity (FavoritesItem favoritesItem, bool isOnline)
		{
			var dent = new DynamicEntity(Schema.Favorite);
			dent.MarkLoaded();
			dent.IsOnline = isOnline;
			dent.TrySetValue(Schema.FavoriteId, favoritesItem.Id);

			dent.TrySetValue (Schema.Name, favoritesItem.Entity.PrimaryName);

			return dent;
		}

		/// <summary>
		/// The favourite id is set only when given; Add passes none. The target id is stored as a
		/// string, which matches the string filter in Add and the string read back in Load.
		/// </summary>
		static DynamicEntity MakeNewDynamicEntity (DynamicRepository repo, IReference entity, bool isOnline, Guid? id = null)
		{
			var dent = repo.CreateNewInstance ();
			dent.IsOnline = isOnline;

			if (id != null)
				dent.TrySetValue (Schema.FavoriteId, id);

			dent.TrySetValue(Schema.TargetId, entity.Id.ToString());
			dent.TrySetValue(Schema.OwnerId,  Metadata.SystemUserId);
			dent.TrySetValue(Schema.Target,   entity.EntityName);
			dent.TrySetValue(Schema.Name,     entity.PrimaryName);

			return dent;
		}

		/// <summary>
		/// Returns false when the favourite entity is disabled, so the caller must fall back to the
		/// file-based Save. Dirty items are sent as name updates, and every item in itemsToDelete
		/// is queued for deletion before that list is cleared. callback gets the request's
		/// exception once the request completes.
		/// </summary>
		public static bool Save (Configuration config, IList<FavoritesItem> itemsChanged, IList<FavoritesItem> itemsToDelete, Action<Exception> callback, IForm form = null)
		{
			var me = Metadata.TryGetEntity (Schema.Favorite);
			if (me != null && me.IsEnabled) {
				bool isOnline = config.IsOnline;

				var req = new SaveMultipleRequest {
					Entities = new List<DynamicEntity>(),
					DeletedEntities = new List<DynamicEntity>(),
					Callback = _r => callback(((SaveMultipleRequest)_r).Exception)
				};
			
				foreach (var x in itemsChanged) {
					if (x.IsDirty) {
						var dent = MakeExistingDynamicEntity(x, isOnline);
						req.Entities.Add(dent);
						// Cleared when the update is queued, not when the request completes.
						x.IsDirty = false;
					}
				}

				foreach (var x in itemsToDelete)
				{
					var dent = MakeExistingDynamicEntity(x, isOnline);
					req.DeletedEntities.Add(dent);
				}
				itemsToDelete.Clear ();

				OnlineRepository.AddRequest (req, isOnline);

				return true;
			} else {
				// local
				return false;
			}


		}

		/// <summary>
		/// A null or empty list deletes the file. Otherwise the file is overwritten whole, in the
		/// format LoadFromConfigFile reads.
		/// </summary>
		public static void Save (Configuration config, IList<FavoritesItem> list)
		{
			string path = GetFavoritesPath(config);
			if (list == null || list.Count == 0) {
				config.DeleteFile (path);
			} else {
				using (var writer = config.OpenStorageWriter (path, false)) {
					writer.WriteLine ("V1");
					foreach (var fav in list) {
						writer.Write ("@");
						writer.WriteLine (fav.Entity.ToText ());
					}
				}
			}

			// Copied to a local so a handler removed between the check and the call cannot cause a
			// null call.
			var changed = Changed;
			if (changed != null)
				changed (null, EventArgs.Empty);
		}

		/// <summary>
		/// callback gets the existing entry when the target is already a favourite: the found
		/// record in record mode, or the passed reference in file mode. It gets null after a new
		/// favourite is stored, so callers can tell the two cases apart.
		/// </summary>
		public static void Add(Configuration config, IReference entity, Action<IReference> callback, IForm form)
		{
			var me = Metadata.TryGetEntity (Schema.Favorite);
			if (me != null && me.IsEnabled) {
				var repo = DynamicRepository.GetInstance(me, null);
				var fetch = new Fetch(me);

				fetch.Entity.AddAttributes();
				fetch.Entity.Filter.Where("ownerid", Metadata.SystemUserId.Id);
				// Looks for the current user's favourite that points at this target id.
				fetch.Entity.Filter.Where(Schema.TargetId, entity.Id.ToString());

				repo.LoadSingle (config.IsOnline, fetch, delegate(DynamicEntity dynent, Exception e) {

					if (e != null && form != null) {
						form.SayError (e);
						return;
					}

					if (dynent != null) {
						callback (dynent);
					}
					else {
						// No favourite exists yet, so a new record is created and its id is left
						// unset.
						var dent = MakeNewDynamicEntity(repo, entity, config.IsOnline);
						
						DynamicRepository.SaveInstance (dent,  (ex) => {
							if(ex != null) {
								if(form != null) 
										form.SayError(ex);

								return;
							}


							// nothing else to do
							callback(null);
							
						},  () => {
							
							if(form != null)
								return form.ShowLocalizedWait("Msg.Loading");
							
							return null;
							
						});
					}
				});
			} else {
				var newList = new List<FavoritesItem>();

				LoadFromConfigFile(config, newList);

				foreach (var f in newList) {
					if(f.Entity.Equals(entity))
					{
						callback(entity);
						return;
					}
				}

				// New favourites are inserted at the top of the file list.
				newList.Insert(0, new FavoritesItem(entity));

				Save (config, newList);

				callback(null);
			}
		}

		/// <summary>
		/// In record mode this deletes the favourite record by item.Id, and callback gets the
		/// delete result. In file mode it removes entries whose reference equals item.Entity,
		/// rewrites the file and calls back with null.
		/// </summary>
		public static void RemoveItem(Configuration config, FavoritesItem item, IForm form, Action<Exception> callback)
		{
			var me = Metadata.TryGetEntity (Schema.Favorite);
			if (me != null && me.IsEnabled) {
				// remote
				DynamicRepository.DeleteInstance(
					MakeExistingDynamicEntity(item, config.IsOnline), 
					callback, 
					() => form != null ? form.ShowLocalizedWait("Msg.Removing") : null);
			} else {
				// local
				var newList = new List<FavoritesItem>();
				LoadFromConfigFile (config, newList);

				for (int i = 0; i < newList.Count; i++) {
					if(newList[i].Entity.Equals(item.Entity))	{
						newList.RemoveAt(i);
						Save(config, newList);
					}
				}

				callback (null);
			}
		}

		/// <summary>
		/// In record mode a delete is issued only when the entity is itself a favourite record, and
		/// true is returned either way. In file mode the first entry whose reference equals the
		/// entity is removed, and true means one was found.
		/// </summary>
		public static bool Remove(Configuration config, DynamicEntity entity) {
			
			var me = Metadata.TryGetEntity (Schema.Favorite);
			if (me != null && me.IsEnabled) {
				// remote
				if (entity.EntityName == Schema.Favorite) {
					// ignore exception (it's better to say nothing, favorite was maybe already deleted ...)
					DynamicRepository.DeleteInstance (entity, ex => {}, null);
				}

				return true;
			} else {
				// local
				var newList = new List<FavoritesItem>();
				LoadFromConfigFile (config, newList);
				
				for (int i = 0; i < newList.Count; i++) {
					if(newList[i].Entity.Equals(entity))	{
						newList.RemoveAt(i);
						Save(config, newList);
						return true;
					}
				}

				return false;
			}


		}

		/// <summary>
		/// The name is "Fav_" plus the Base64 SHA-1 of the organization id followed by the user id.
		/// Each user of each organization therefore gets a separate file.
		/// </summary>
		static string GetFavoritesPath( Configuration config)
		{
			var li = config.Settings;
			string userIdentity = Convert.ToBase64String(Configuration.SHA1ComputeHash(System.Text.Encoding.UTF8.GetBytes(li.OrganizationId.ToString() + li.SystemUserId)));

			return "Fav_" + userIdentity;
		}

		public FavoritesItem (IReference entity, Guid id)
		{
			Id = id;
			m_entity = entity;
			m_isAvailable = true;
		}

		/// <summary>
		/// Guid.Empty marks an item not yet stored as a record; Load assigns a new Guid when it
		/// merges file entries.
		/// </summary>
		public FavoritesItem (IReference entity) : this (entity, Guid.Empty)
		{
		}

		/// <summary>
		/// Prefixed with "??? " while IsAvailable is false.
		/// </summary>
		public string Title 
		{
			get
			{
				string t = Entity.PrimaryName;

				if (!m_isAvailable)
					t = "??? " + t;

				return t;
			}
		}

		/// <summary>
		/// Localized name of the target's entity type.
		/// </summary>
		public string SubTitle { 
			get { 
				return Localization.Get(Entity.EntityName);
			}
		}

		IReference m_entity;

		public IReference Entity { 
			get { return m_entity; }
			// Raises PropertyChanged for "Title", since Title is derived from the reference.
			set
			{
				m_entity = value;
				OnTitleChanged ();
			}
		}

		/// <summary>
		/// Read by the batch Save, which sends only dirty items and clears the flag.
		/// </summary>
		public bool IsDirty {
			get;
			set;
		}

		public Guid Id {
			get;
			set;
		}

		bool m_isAvailable;

		public bool IsAvailable { 
			get { return m_isAvailable; }
			// Raises a "Title" change because Title depends on this flag.
			set {
				m_isAvailable = value;
				OnTitleChanged ();
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Reports only "Title"; the Entity, IsAvailable and icon-entity changes all go through
		/// here.
		/// </summary>
		private void OnTitleChanged ()
		{
			var pc = this.PropertyChanged;
			if (pc != null)
				pc (this, new PropertyChangedEventArgs ("Title"));
		}

		/// <summary>
		/// Created once, lazily, by Icon to feed the image cache; it stays null when the target's
		/// entity type has no "entityimage" attribute.
		/// </summary>
		DynamicEntity m_dummyEntity;
		
		/// <summary>
		/// Returns a 40x40 cached image when the target type is enabled, has an "entityimage"
		/// attribute and the cache has an image. Otherwise it returns a resource name. Example: for
		/// "account" with no image, the result is "Home.account.png" if that resource exists, else
		/// "Home.Entity.png".
		/// </summary>
		public object Icon {
			get {
				string entityName = m_entity.EntityName;
				
				var me = Metadata.TryGetEntity(entityName);

				if (m_dummyEntity == null && me != null && Metadata.IsEntityEnabled(me) && me["entityimage"] != null) {
					
					var fetch = new Fetch(me);
					
					fetch.Entity.AddAttribute(me.PrimaryKeyName, false);
					fetch.Entity.AddAttribute(me.PrimaryFieldName, false);
					
					var repo = new DynamicRepository(fetch, null, false);
					
					m_dummyEntity = repo.CreateNewInstance();
					// Indexes 0 and 1 follow the order of the two attributes added above: primary
					// key, then primary name.
					m_dummyEntity[0] = m_entity.Id;
					m_dummyEntity[1] = m_entity.PrimaryName;
					
					m_dummyEntity.IsOnline = Configuration.Instance.IsOnline;
					// Any change on the helper entity is reported as a Title change so bound views
					// refresh.
					m_dummyEntity.PropertyChanged += delegate(object a, PropertyChangedEventArgs b) {
						OnTitleChanged();
					};
				}
				if(m_dummyEntity != null) {
					int size = 40;

					var img = DataImageCache.Instance.LoadImage(m_dummyEntity, "entityimage", size, size);
					if (img != null)
						return img;
				}
				
				var s  = "Home." + entityName + ".png";
				if (!Platform.ImageExists (s))
					s = "Home.Entity.png";

				return s;
			}
		}


	}

}
