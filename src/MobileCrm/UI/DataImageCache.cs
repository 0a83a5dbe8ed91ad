/*
 * Caches images for CRM entities, keyed by image query, render size and entity id, and loads them
 * on a single background decoder thread. LoadImage returns a cached image, or else the default
 * image, and queues a new CacheItem at the front of m_cache. The decoder thread takes the first
 * unloaded, uncanceled item and gets its bytes through a shared loader (local database and blob
 * store, or an online fetch request). It decodes them with Platform.LoadImage and passes the item
 * through InvokeOnUIThread to OnImageLoaded, which notifies the owning entities and raises
 * ImageLoaded. Entity changes go through Refresh, which requeues loaded items for that id;
 * m_requestLock guards m_cache, which both threads use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Text;
using Renvaren.Data;
using Renvaren.UI;
using System.Linq;

using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Online;
using MobileCrm.Data.WebService;
using MobileCrm.Data.SharePoint;

namespace MobileCrm.UI
{
	public class DataImageCache
	{
		/// <summary>
		/// Created lazily by Instance; Clear and OnEntityImageChanged do nothing while it is null.
		/// </summary>
		private static DataImageCache sInstance;
		/// <summary>
		/// When a new item is added and the count has reached this, everything from index 50 on is
		/// canceled and removed first.
		/// </summary>
		private const int MaxCacheSize = 100;
		/// <summary>
		/// Connected lazily by ConnectService for online loaders and disposed when the decoder
		/// thread exits idle.
		/// </summary>
		MobileCrm.Data.WebService.ICrmService m_service;
		/// <summary>
		/// True while a decoder thread exists; set in QueueItem and cleared on thread exit, both
		/// under m_requestLock, so a queued item either is seen by the exiting thread's last scan
		/// or starts a new thread.
		/// </summary>
		private volatile bool m_running;

		public static DataImageCache Instance
		{
			get { return sInstance ?? (sInstance = new DataImageCache()); }
		}

		/// <summary>
		/// Cancels and removes every item and disposes decoded images; loaders and the service
		/// connection are kept.
		/// </summary>
		public static void Clear()
		{
			if (sInstance != null)
				sInstance.ClearCache(0);
		}

		/// <summary>
		/// Acts only for entities whose metadata reports binary content and whose MIME type is an
		/// image, taken from the MIME property or else guessed from the file name. Both the record
		/// itself and its parent (renvaren_regardingid for sharepoint docs, else the attachment
		/// parent) are refreshed, so a record showing an attachment as its image reloads too.
		/// Errors are logged, not rethrown.
		/// </summary>
		public static void OnEntityModified(EntityModifiedEventArgs e)
		{
			try
			{
				MetaEntity meta = Metadata.TryGetEntity(e.EntityName);
				DynamicEntity entity = e.Entity as DynamicEntity;

				if (entity != null && meta != null && Metadata.EntityHasBinaryContent(meta))
				{//only entities with binary content
					string mimeType = null;
					//try get mimeType
					string mimeProperty = Metadata.GetMimeTypeProperty(meta);
					if (!string.IsNullOrEmpty(mimeProperty))
						mimeType = entity.TryGetValue<string>(mimeProperty);
					//try guess mimeType based on filename
					if (string.IsNullOrEmpty(mimeType))
					{
						string fileNameProperty = Metadata.GetFileNameProperty(meta);
						if (!string.IsNullOrEmpty(fileNameProperty))
						{
							string fileName = entity.TryGetValue<string>(fileNameProperty);
							if (!string.IsNullOrEmpty(fileName))
								mimeType = MimeTypeResolver.TryGetMimeType(fileName, mimeType);
						}
					}
					if (MimeTypeResolver.IsImageMimeType(mimeType))
					{//it's an image

						OnEntityImageChanged(entity);

						string parentProperty = meta.Name == "renvaren_sharepointdoc" ? "renvaren_regardingid" : Metadata.GetAttachmentParentProperty(meta);
						if (!string.IsNullOrEmpty(parentProperty))
						{
							var parent = entity.TryGetValue<object>(parentProperty);
							IReference regarding = parent as IReference;
							if (regarding != null)
								OnEntityImageChanged(regarding);
						}
					}
				}
			}
			catch (Exception ex)
			{
				ex.Log(false);
			}
		}

		//event fired when an image is loaded
		public delegate void ImageLoadedEventHandler(object sender, IDataImageCacheItem item);
		/// <summary>
		/// Raised on the UI thread only when a decoded image exists and at least one owning entity
		/// object is still alive.
		/// </summary>
		public event ImageLoadedEventHandler ImageLoaded; 

        /// <summary>
        /// Marshals Refresh through InvokeOnUIThread, so m_cache is scanned on the same thread as
        /// LoadImage.
        /// </summary>
        public static void OnEntityImageChanged(IReference entity)
		{
			if (sInstance != null)
				InvokeOnUIThread(sInstance.Refresh, entity);
		}

		/// <summary>
		/// Receives a callback and its argument; Refresh and OnImageLoaded both go through it.
		/// </summary>
		static System.Action<Action<object>, object> InvokeOnUIThread { get; set; }

		/// <summary>
		/// Most recent first: QueueItem inserts at index 0, hits move forward, and trimming cuts
		/// the tail. Writes take m_requestLock because the decoder thread enumerates the list under
		/// that lock.
		/// </summary>
		private List<CacheItem> m_cache = new List<CacheItem>();
		/// <summary>
		/// One loader per query, key prefixed "0" for online and "1" for database, shared by all
		/// items with that query.
		/// </summary>
		private Dictionary<string, ImageLoader> m_loaders = new Dictionary<string,ImageLoader>();

		private object m_requestLock = new object();
		/// <summary>
		/// Notified when work is queued; a 10 second wait timing out lets the decoder thread decide
		/// to exit.
		/// </summary>
		private System.Threading.Signal m_sleepLock = new System.Threading.Signal(false, true);

        private DataImageCache()
        {
        }

		/// <summary>
		/// Removes loaded, uncanceled items for the id, clears their data, notifies entities if an
		/// image was shown so bindings fall back to the default, then requeues them for reloading.
		/// Items still loading are left alone. i-- keeps the scan from skipping the item that
		/// shifted into the removed slot.
		/// </summary>
		private void Refresh(object param)
		{
			var id = ((IReference)param).Id;
			List<CacheItem> reload = null;
			for (int i = 0; i < m_cache.Count; i++)
			{
				CacheItem item = m_cache[i];
				Guid entityId = item.EntityId;
				if (item.IsLoaded && !item.Canceled && entityId == id)
				{
					lock (m_requestLock)
						m_cache.RemoveAt(i);
					if (reload == null)
						reload = new List<CacheItem>();
					reload.Add(item);

					var notify = item.ImageData != null;
					item.IsLoaded = false;
					ClearImageData(item);
					if (notify)
						item.TryNotify();
					i--;
				}
			}
			if (reload != null)
			{
				foreach (CacheItem item in reload)
					QueueItem(item);
			}
		}

		/// <summary>
		/// Untyped entry point; anything but a DynamicEntity gives null.
		/// </summary>
		public static object LoadImage(object entity, string imageQuery, int renderWidth, int renderHeight)
		{
			var e = entity as DynamicEntity;
			if (e == null)
				return null;
			return Instance.LoadImage(e, imageQuery, renderWidth, renderHeight);
		}

		/// <summary>
		/// A hit needs the same query, width and height and an entity with the item's id;
		/// TryAddEntity also registers the new entity object for notifications. Items whose
		/// entities were all collected are canceled during the scan but stay in the list until
		/// trimmed.
		/// </summary>
		public object LoadImage(DynamicEntity entity, string imageQuery, int renderWidth, int renderHeight)
		{
			//check if item is already in cache
			for (int i = 0; i < m_cache.Count; i++)
			{
				CacheItem item = m_cache[i];

				if (item.Entity == null)
				{
					ClearCacheItem(item);
				}
				else if (item.ImageQuery == imageQuery && item.Width == renderWidth && item.Height == renderHeight && item.TryAddEntity(entity))
				{
					item.TimeStamp = Environment.TickCount;
					//find most recent item and update cache order
					if (i > 0)
					{
						// The hit moves to the first slot older than one second. Example: items at
						// indexes 0..2 touched 200 ms, 500 ms and 3 s ago and a hit at index 5
						// give newIndex 2.
						int newIndex = GetItemInsertIndex(i);
						if (newIndex < i)
						{
							lock (m_requestLock)
							{
								m_cache.RemoveAt(i);
								m_cache.Insert(newIndex, item);
							}
						}
					}
					//return image data if it exists
					return item.ImageData ?? item.DefaultImage;
				}
			}
			//add new item
			int max;
			if (m_cache.Count >= MaxCacheSize)
			{
				max = 50;
				ClearCache(max);
			}
			// ImageData is only set by the decoder thread, so this new item returns its default
			// image, which may be null.
			CacheItem loadItem = new CacheItem { ImageQuery = imageQuery, Width = renderWidth, Height = renderHeight };
			loadItem.TryAddEntity(entity);
			LoadImage(loadItem, entity);
			return loadItem.ImageData ?? loadItem.DefaultImage;
		}

		/// <summary>
		/// Width and height sentinel telling the decoder to keep the raw bytes and skip decoding.
		/// </summary>
		const int RawSize = -1;

		/// <summary>
		/// Like LoadImage, but the image is not decoded: returns the raw bytes once loaded, else the
		/// default image. OnImageLoaded later reports the item with its ImageRawData.
		/// </summary>
		public object LoadImageRaw(DynamicEntity entity, string imageQuery)
		{
			var image = LoadImage(entity, imageQuery, RawSize, RawSize);
			// Looks up the item again to read ImageRawData, which the decoder keeps for raw-size
			// items.
			var item = m_cache.Find(i => i.ImageQuery == imageQuery && i.Width == RawSize && i.EntityId == entity.Id);
			return (object)item?.ImageRawData ?? image;
		}

		/// <summary>
		/// Canceled items are skipped by the decoder even if already picked; from 0 empties the
		/// cache.
		/// </summary>
		private void ClearCache(int from)
		{
			for (int i = from; i < m_cache.Count; i++)
				ClearCacheItem(m_cache[i]);
			lock (m_requestLock)
				m_cache.RemoveRange(from, m_cache.Count - from);
		}

		/// <summary>
		/// After this the item's Entity is null and the decoder and OnImageLoaded ignore it.
		/// </summary>
		private static void ClearCacheItem(CacheItem item)
		{
			item.Canceled = true;
			item.ClearEntity();
			ClearImageData(item);
		}

		/// <summary>
		/// Fields are cleared before disposing, so the item never exposes a disposed image; the
		/// dispose action is only set with a decoded image.
		/// </summary>
		private static void ClearImageData(CacheItem item)
		{
			Action<object> disposeImageData = item.DisposeImageData;
			object oldImage = item.ImageData;
			item.ImageData = null;
			item.ImageRawData = null;
			item.DisposeImageData = null;
			
			if (disposeImageData != null && oldImage != null)
				disposeImageData(oldImage);
		}

		/// <summary>
		/// Splits at the first '|': "contact;photo|pic.png" returns "contact;photo" with default
		/// "pic.png"; a trailing '|' gives a null default; without '|' q is returned as is.
		/// </summary>
		private static string ParseDefaultImage(string q, out string defaultImage)
		{
			defaultImage = null;
			
			int i = q.IndexOf('|');
			if (i >= 0)
			{
				if (i < q.Length - 1)
					defaultImage = q.Substring(i + 1);
				q = q.Substring(0, i);
			}
			return q;
		}

		/// <summary>
		/// The query is either a plain property name or "entity;property;field;value;..." pairs.
		/// For a plain name on an online entity that has the property, the bytes are read from the
		/// entity now; if there are none the item is marked loaded, since no other source holds
		/// them.
		/// </summary>
		private void LoadImage(CacheItem item, DynamicEntity entity)
		{
			ImageLoader loader = null;
			string defaultImage;
			string q = ParseDefaultImage(item.ImageQuery, out defaultImage);

			//if it is a plain property and the entity is online, try to load image data from the entity first
			bool online = entity.IsOnline;
			if (q.IndexOf(';') < 0)
			{
				string prop = q;
				int idx;
				if (entity.IsOnline && entity.TryGetPropertyIndex(prop, out idx))
				{
					object raw = entity.GetPropertyValue(idx, false);
					item.ImageRawData = ConvertBinaryPropertyValue(raw);
					if (item.ImageRawData == null)
						item.IsLoaded = true; //prevent to load data on image decoder thread since they are stored only in entity itelf
				}
				// Expands a plain name, e.g. "photo" on a contact becomes
				// "contact;photo;contactid;{id}".
				q = entity.EntityName + ";" + prop + ";" + entity.Meta.PrimaryKeyName + ";{id}";
			}
			else if (online && q.StartsWith("renvaren_sharepointdoc", StringComparison.Ordinal))
				online = false; //sharepointdoc does not support online request

			// Online and database loaders for the same query stay distinct.
			string key = (online ? "0" : "1") + q;

			if (!m_loaders.TryGetValue(key, out loader))
			{
				if (online)
					loader = new OnlineImageLoader(q, ConnectService);
				else
					loader = new DatabaseImageLoader(q);
				m_loaders[key] = loader;
			}
			item.Loader = loader;
			item.DefaultImage = defaultImage;
			QueueItem(item);
		}

		/// <summary>
		/// Byte arrays pass through; otherwise the value is cast to string and base64-decoded, null
		/// or empty giving null.
		/// </summary>
		private static byte[] ConvertBinaryPropertyValue(object data)
		{
			byte[] binaryData = data as byte[];
			if (binaryData == null)
			{
				string base64 = (string)data;
				if (!string.IsNullOrEmpty(base64))
				{
					binaryData = Convert.FromBase64String(base64);
				}
			}
			return binaryData;
		}

		/// <summary>
		/// Returns the first index below max whose timestamp is over 1000 ms old, or max if all are
		/// newer.
		/// </summary>
		private int GetItemInsertIndex(int max)
		{
			int i = 0;
			int tick = Environment.TickCount;
			for (; i<max; i++)
			{
				if (tick - m_cache[i].TimeStamp > 1000)
					break;
			}
			return i;
		}

		/// <summary>
		/// Starts or wakes the decoder only for items that still need loading; already loaded items
		/// are just inserted at the front.
		/// </summary>
		private void QueueItem(CacheItem item)
		{
			lock (m_requestLock)
			{
				item.TimeStamp = Environment.TickCount;
				int index = 0;
				m_cache.Insert(index, item);

				if (!item.IsLoaded && !item.Canceled)
				{
					if (m_running)
					{
						m_sleepLock.Notify();
					}
					else
					{
						Trace.WriteLine("DecoderThread START");
						m_running = true;
						new Thread(DecoderThread) {IsBackground = true}.Start();
					}
				}
			}
		}

		/// <summary>
		/// Runs on the UI thread. No image: cancel the item if none of its entities are alive.
		/// Image with a live entity: raise ImageLoaded. Image but no live entity: cancel and
		/// release the image.
		/// </summary>
		private void OnImageLoaded(object o)
		{
			CacheItem item = (CacheItem)o;
			if (item.Canceled)
				return;

			if (item.ImageData == null)
			{
				if (!item.IsAlive())
					ClearCacheItem(item);
			}
			else if (item.TryNotify())
			{
				var h = ImageLoaded;
				if (h != null)
					h(this, item);
			}
			else
			{
				ClearCacheItem(item);
			}
		}

		/// <summary>
		/// Returns null when the blob store has nothing for this entity name and key.
		/// </summary>
		private static byte[] ReadBlobFile(string entityName, Guid pk)
		{
			byte[] data = null;
			Configuration cfg = Configuration.Instance;
			if (BlobStore.Exists(cfg, entityName, pk))
			{
				MemoryStream ms = new MemoryStream();
				using (Stream s = BlobStore.OpenRead(cfg, entityName, pk))
					s.CopyTo(ms);
				data = ms.ToArray();
			}
			return data;
		}

		/// <summary>
		/// Connects once and reuses the service; the progress callback is ignored.
		/// </summary>
		private ICrmService ConnectService()
		{
			if (m_service == null)
				m_service = CrmServiceFactory.Connect(Configuration.Instance.Settings, (a, b) => { });
			return m_service;
		}

		/// <summary>
		/// Dispose errors are swallowed so the field is always reset and the next online load
		/// reconnects.
		/// </summary>
		private void DisconnectService()
		{
			try
			{
				if (m_service != null)
					m_service.Dispose();
			}
			catch
			{}
			m_service = null;
		}

		/// <summary>
		/// Scans front to back, so the most recently queued items load first. An empty scan waits
		/// up to 10 seconds; an empty scan after a timeout disconnects and ends the thread. Load or
		/// decode errors are swallowed but the item is still marked loaded, so it is not retried in
		/// a loop, and the outer catch keeps the thread alive.
		/// </summary>
		private void DecoderThread()
		{
			for (; ; )
			{
				try
				{
					CacheItem request = null;
					bool quit = false;
					while (request == null)
					{
						lock (m_requestLock)
						{
							foreach (CacheItem item in m_cache)
							{
								if (!item.IsLoaded && !item.Canceled)
								{
									request = item;
									break;
								}
							}
							if (request == null && quit)
							{
								DisconnectService();
								m_running = false;
								Trace.WriteLine("DecoderThread EXIT");
								return;
							}
						}
						if (request == null && !m_sleepLock.Wait(10000))
							quit = true;
					}
					if (!request.Canceled)
					{
						try
						{
							request.IsLoading = true;
							DynamicEntity entity = request.Entity;
							if (entity != null)
							{
								// Uses bytes preloaded by LoadImage before asking the loader.
								byte[] data = request.ImageRawData;
								if (data == null && request.Loader != null)
									data = request.ImageRawData = request.Loader.Load(entity);
								// Raw-size items keep their bytes; decoded items drop them to free
								// memory.
								if (data != null && !request.Canceled && request.Width != RawSize)
								{
									request.ImageData = Platform.LoadImage(data, request.Width, request.Height);
									request.DisposeImageData = Renvaren.UI.Platform.DisposeImage;
									request.ImageRawData = null;
								}
							}
						}
						catch
						{}
						request.IsLoading = false;
						request.IsLoaded = true;
						InvokeOnUIThread(OnImageLoaded, request);
					}
				}
				catch
				{}	
			}
		}

		/// <summary>
		/// m_imageQuery holds the split query: [0] entity, [1] property, then field/value pairs
		/// from index 2.
		/// </summary>
		private abstract class ImageLoader
		{
			protected string[] m_imageQuery;

			public abstract byte[] Load(DynamicEntity entity);

			/// <summary>
			/// "{id}" gives the entity id; "{name}" gives the property name inside the braces,
			/// replaced by its Id when it is a reference. Returns false for any other text, which
			/// callers treat as a literal.
			/// </summary>
			protected static bool TryGetEntityValue(DynamicEntity entity, string valueName, out object value)
			{
				value = null;
				if (valueName == "{id}")
				{
					value = entity.Id;
					return true;
				}
				else if (valueName.StartsWith("{"))
				{
					value = entity[valueName.Substring(1, valueName.Length - 2)];
					var reference = value as IReference;
					if (reference != null)
						value = reference.Id;
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Builds its SQL once per query and binds parameters per entity in Load.
		/// </summary>
		private class DatabaseImageLoader : ImageLoader
		{
			MetaEntity m_meta;
			string m_primaryKeyName;
			string m_sql;
			bool m_includeCloudPath;

			public DatabaseImageLoader(string imageQuery)
			{
				m_imageQuery = imageQuery.Split(';');

				string entityName = m_imageQuery[0];
				string propertyName = m_imageQuery[1];
				
				bool isSharepointDoc = entityName == "renvaren_sharepointdoc";
				m_includeCloudPath = true;

				StringBuilder sb = new StringBuilder(500);

				sb.Append("SELECT ");
				m_meta = Metadata.Entities[entityName];
				// For the binary content property the primary key is selected first and the data
				// read from the blob store by that key.
				if (Metadata.BinaryContentProperty(m_meta) == propertyName || isSharepointDoc )
				{//select pk first when it is a binary content
					m_primaryKeyName = m_meta.PrimaryKeyName;
					sb.Append("[").Append(m_primaryKeyName).Append("],");
				}
				// A NULL placeholder keeps the data column index valid when the property is
				// absent.
				if (m_meta[propertyName] != null && !isSharepointDoc)
					sb.Append("[").Append(propertyName).Append("] ");
				else
					sb.Append("NULL AS C1 ");
				sb.Append("FROM [").Append(entityName).Append("]");

				int i = 2;
				// Each field/value pair adds "[field]=?"; a trailing unpaired element is ignored.
				// Example without a key column: "contact;photo;contactid;{id}" gives "SELECT
				// [photo] FROM [contact] WHERE [contactid]=?".
				for (; i < m_imageQuery.Length - 1; i += 2)
				{
					sb.Append(i == 2 ? " WHERE " : " AND ");
					sb.Append("[").Append(m_imageQuery[i]).Append("]=?");
					if (isSharepointDoc && m_imageQuery[i] == "renvaren_regardingid")
						m_includeCloudPath = false;//there is one rec per regarding+path
				}
				// These extra parameters must stay in the order Load adds them: site id, path
				// filter, then source.
				if (isSharepointDoc)
				{
					sb.Append(i == 2 ? " WHERE " : " AND ");
					sb.Append("renvaren_siteid=?");
					if (m_includeCloudPath)
						sb.Append(" AND renvaren_relativepath like ?");
					if (m_meta["renvaren_source"] != null)
						sb.Append(" AND renvaren_source=?");
				}
				m_sql = sb.ToString();
			}

			public override sealed byte[] Load(DynamicEntity entity)
			{
				string entityName = m_imageQuery[0];
				List<object> vals = new List<object>();

				//collect all conditions
				for (int i = 2; i < m_imageQuery.Length - 1; i += 2)
				{
					string fieldName = m_imageQuery[i];
					string valueName = m_imageQuery[i + 1];

					object valueObject;
					// Literal values are converted to the field's type like placeholder values.
					if (!TryGetEntityValue(entity, valueName, out valueObject))
						valueObject = valueName;

					valueObject = FetchXmlToSql.ConvertValue(m_meta[fieldName], valueObject);

					vals.Add(valueObject);
				}

				if (entityName == "renvaren_sharepointdoc")
				{
					// A sharepoint doc reads its own file from the blob store directly.
					if (entity.EntityName == "renvaren_sharepointdoc")
					{//if the entity itself is a sharepointdoc then we already have a path to a real file
						return ReadBlobFile("renvaren_sharepointdoc", entity.Id);
					}
					else
					{
						//make a sql condition
						DocumentLocation fileLocation = DocumentLocation.Find(entity);
						// Without a document location no query is run and the default image stays.
						if (fileLocation == null)
							return null;

						vals.Add(fileLocation.SiteId);
						if (m_includeCloudPath)
							vals.Add(fileLocation.PathFilter);
						if (m_meta["renvaren_source"] != null)
							vals.Add(fileLocation.Source);
					}
				}

				//return image data if it exists
				byte[] data = null;
				try
				{
					using (System.Data.IDataReader reader = Database.Instance.ExecuteReader(m_sql, vals.ToArray()))
					{
						if (reader.Read())
						{
							int c = 0;

							// Blob store first, falling back to the stored column when no blob
							// exists.
							if (m_primaryKeyName != null)
							{//data field is stored in the blob store
								Guid imgid = reader.GetGuid(0);
								data = ReadBlobFile(entityName, imgid);
								c++;
							}

							if (data == null)
							{//data fields is stored directly in db
								if (!reader.IsDBNull(c))
								{
									string b64 = reader.GetString(c);
									if (!string.IsNullOrEmpty(b64))
										data = Convert.FromBase64String(b64);
								}
							}
						}
					}
				}
				catch
				{ }
				return data;
			}
		}

		/// <summary>
		/// Turns the query into a fetch template with {0}, {1}... for brace values, in the same
		/// order Load collects them, since both test for a leading '{'. Load blocks the decoder
		/// thread until OnlineRepository runs Execute; request state lives in fields, so each Load
		/// waits for its own response before the next.
		/// </summary>
		class OnlineImageLoader : ImageLoader, IOnlineRequest, IDisposable
		{
			string m_fetchTemplate;
			string m_imageProperty;
			Func<ICrmService> m_connectService;
			object[] m_requestValues;
			byte[] m_responseBinaryData;
			Signal m_wait = new Signal(false, true);

			public OnlineImageLoader(string imageQuery, Func<ICrmService> connectService)
			{
				m_imageQuery = imageQuery.Split(';');
				m_imageProperty = m_imageQuery[1];

				m_connectService = connectService;

				string[] q = m_imageQuery;
				string entityName = q[0];

				int i = 0;
				Fetch fetch = new Fetch(entityName);
				fetch.Entity.AddAttribute(m_imageProperty, false);
				for (int j = 2; j < q.Length - 1; j += 2)
				{
					string v = q[j + 1];
					
					if (!string.IsNullOrEmpty(v) && v[0] == '{')
						v = "{" + (i++) + "}";
					
					fetch.Entity.Filter.Where(q[j], v);
				}

				m_fetchTemplate = fetch.Serialize();
			}

			public override byte[] Load(DynamicEntity entity)
			{
				List<object> vals = new List<object>();

				for (int j = 2; j < m_imageQuery.Length - 1; j += 2)
				{
					string valueName = m_imageQuery[j + 1];
					
					object valueObject;
					if (TryGetEntityValue(entity, valueName, out valueObject))
						vals.Add(valueObject);
				}
				m_requestValues = vals.ToArray();

				//return image data if it exists
				m_responseBinaryData = null;
				OnlineRepository.AddRequest(this);
				// Execute signals in its finally block, so this returns on failure too, with null
				// data.
				m_wait.Wait();
				byte[] data = m_responseBinaryData;
				m_responseBinaryData = null;
				return data;
			}

			#region IOnlineRequest Members

			public bool InProgress { get; set; }
			public bool Cancel { get; set; }
			public string CallbackName
			{
				get { return "OnlineImageLoader"; }
			}
			public bool SupportsParallelExecution
			{
				get { return true; }
			}
			public Exception Exception
			{
				get { return null; }
				set { }
			}

			public void  Completed()
			{	
			}

			public void Execute(ICrmService service)
			{
				try
				{
					// Values are formatted with the invariant culture so ids and numbers read the
					// same in any locale.
					string fetch = string.Format(CultureInfo.InvariantCulture, m_fetchTemplate, m_requestValues.ToArray());
					var p = new FetchRequestParams();
					var e = service.ExecuteFetch(fetch, p).FirstOrDefault();
					object data;
					// Only the first returned record is used.
					if (e != null && e.TryGetValue(m_imageProperty, out data))
						m_responseBinaryData = ConvertBinaryPropertyValue(data);
				}
				finally
				{
					m_wait.Notify();
				}
			}

			#endregion

			public void Dispose()
			{
			}
		}

		/// <summary>
		/// Holds weak references to every entity object showing this image, so the cache does not
		/// keep entities alive.
		/// </summary>
		private class CacheItem : IDataImageCacheItem
		{
			List<WeakReference> m_entityRef;
			/// <summary>
			/// Set by the first TryAddEntity, reset to Guid.Empty by ClearEntity.
			/// </summary>
			public Guid EntityId;

			public byte[] ImageRawData { get; set; }
			public Action<object> DisposeImageData;
			public bool IsLoaded;
			public bool IsLoading;
			public bool Canceled;
			public ImageLoader Loader;
			public int TimeStamp;


			/// <summary>
			/// The first still-live entity object, or null once all were collected.
			/// </summary>
			public DynamicEntity Entity {
				get
				{
					if (m_entityRef != null)
					{
						foreach (WeakReference item in m_entityRef)
						{
							var o = item.Target;
							if (item.IsAlive)
								return (DynamicEntity)o;
						}
					}
					return null;
				}
			}

			/// <summary>
			/// Rejects an entity with a different id. Otherwise the new object goes first, followed
			/// by the other live references; dead references are dropped.
			/// </summary>
			public bool TryAddEntity(DynamicEntity value)
			{
				if (EntityId != Guid.Empty && value.Id != EntityId)
					return false;

				if (m_entityRef != null && m_entityRef.Count == 1)
				{//fast check
					WeakReference item = m_entityRef[0];
					var o = item.Target;
					if (item.IsAlive && o == value)
						return true;
				}

				var weakRefs = new List<WeakReference>();
				weakRefs.Add(new WeakReference(value));
				
				if (m_entityRef != null)
				{//fast skip
					foreach (WeakReference item in m_entityRef)
					{
						var o = item.Target;
						if (item.IsAlive && o != value)
							weakRefs.Add(item);
					}
				}
				else
					EntityId = value.Id;

				m_entityRef = weakRefs;
				
				return true;
			}

			/// <summary>
			/// Raises "Item[]" on each live entity so indexer bindings re-read the image; returns
			/// whether any was alive.
			/// </summary>
			public bool TryNotify()
			{
				bool hit = false;

				if (m_entityRef != null)
				{
					foreach (WeakReference item in m_entityRef)
					{
						var o = item.Target;
						if (item.IsAlive)
						{
							((DynamicEntity)o).OnPropertyChanged("Item[]");
							hit = true;
						}
					}
				}
				return hit;
			}

			public bool IsAlive()
			{
				if (m_entityRef != null)
				{
					foreach (WeakReference item in m_entityRef)
					{
						if (item.IsAlive)
							return true;
					}
				}
				return false;
			}

			public void ClearEntity()
			{
				m_entityRef = null;
				EntityId = Guid.Empty;
			}

			public int Width { get; set; }

			public int Height { get; set; }

			public string ImageQuery { get; set; }

			public object ImageData { get; set; }

            public string DefaultImage { get; set; }
		}
	}
}
