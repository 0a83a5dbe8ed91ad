using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Offline;
using MobileCrm.Data.WebService;

namespace MobileCrm.Data.Online
{
	/// <summary>
	/// Loads a page of the repository's entities (or of Fetch) on the online or offline request queue.
	/// Each execution loads the next page; Result holds the entities of the last page.
	/// </summary>
	public class LoadRequest : FetchRequestParams, IOnlineRequest
	{
		private volatile bool m_cancel;
		private TaskCompletionSource<List<DynamicEntity>> _taskCompletionSource;
		private Fetch m_fetch;

		public DynamicRepository Repository { get; set; }

		public Fetch Fetch
		{
			get { return m_fetch ?? Repository?.Fetch; }
			set { m_fetch = value; }
		}

		public object Tag { get; set; }
		public bool IsOnline { get; set; }
		public Action<object> Callback { get; set; }
		public IDisposable WaitWindow { get; set; }
		public List<DynamicEntity> Result { get; set; }

		/// <summary>
		/// Caller data carried with the request.
		/// </summary>
		public object Options { get; set; }

		/// <summary>
		/// Child records loaded with each entity: by the relationship "childentity.lookup" that points to the entity, the child repository.
		/// </summary>
		public Dictionary<string, DynamicRepository> Children { get; set; }

		/// <summary>
		/// Changes the fetch of the children before it runs.
		/// </summary>
		public Action<Fetch> UpdateChildrenFetch { get; set; }

		public bool InProgress { get; set; }
		public Exception Exception { get; set; }

		public bool Cancel
		{
			get { return m_cancel; }
			set { m_cancel = value; }
		}

		public string CallbackName
		{
			get { return GetCallbackName(Callback); }
		}

		public bool SupportsParallelExecution
		{
			get { return true; }
		}

		/// <summary>
		/// "Type.Method" of the callback, for logs.
		/// </summary>
		public static string GetCallbackName(Delegate callback)
		{
			if (callback == null)
				return null;
			var m = callback.Method;
			return (m.DeclaringType != null ? m.DeclaringType.Name + "." : "") + m.Name;
		}

		public static string GetCallbackName<T>(Delegate callback)
		{
			return callback == null ? typeof(T).Name : GetCallbackName(callback);
		}

		public virtual void Execute(ICrmService service)
		{
			var repository = Repository;
			var fetch = Fetch;
			IEnumerable<ServerEntity> rows;
			var database = service as DatabaseService;
			if (database != null)
			{
				FindProperty = repository.Properties.FindProperty;
				rows = database.ExecuteDynamicEntitiesFetch(fetch, this);
			}
			else
			{
				FindProperty = repository.Properties.FindProperty;
				rows = service.ExecuteFetch(fetch, this).ToList();
			}

			var result = new List<DynamicEntity>();
			foreach (var row in rows)
			{
				var entity = repository.CreateEntityInstance();
				entity.LoadFrom(row);
				entity.IsOnline = IsOnline;
				result.Add(entity);
			}
			if (Children != null)
			{
				foreach (var entity in result)
					LoadChildren(service, entity);
			}
			Result = result;
		}

		void LoadChildren(ICrmService service, DynamicEntity entity)
		{
			foreach (var child in Children)
			{
				var childRepository = child.Value;
				var fetch = childRepository.Fetch.Clone();
				fetch.Entity.Filter = new Filter(child.Key.Substring(child.Key.IndexOf('.') + 1), entity.Id, "eq");
				UpdateChildrenFetch?.Invoke(fetch);
				var request = new LoadRequest { Repository = childRepository, Fetch = fetch, IsOnline = IsOnline };
				request.Execute(service);
				var collection = new DynamicEntityCollection();
				foreach (var e in request.Result)
					collection.Add(e);
				collection.IsDirty = false;
				entity.SetChildrenCollection(collection, child.Key, childRepository.EntityName);
			}
		}

		/// <summary>
		/// The entity of the repository made from a row the online service returned.
		/// </summary>
		public static DynamicEntity LoadOnline(ICrmService service, DynamicRepository repository, ServerEntity row)
		{
			var entity = repository.CreateEntityInstance();
			entity.LoadFrom(row);
			entity.IsOnline = true;
			return entity;
		}

		public virtual void Completed()
		{
			InProgress = false;
			if (WaitWindow != null)
			{
				WaitWindow.Dispose();
				WaitWindow = null;
			}

			var callback = Callback;
			if (callback != null)
				callback(this);

			var tcs = _taskCompletionSource;
			if (tcs != null)
			{
				_taskCompletionSource = null;
				if (Exception != null)
					tcs.SetException(Exception);
				else if (Cancel)
					tcs.SetCanceled();
				else
					tcs.SetResult(Result ?? new List<DynamicEntity>());
			}
		}

		/// <summary>
		/// Queues the request; the task gives the loaded entities.
		/// </summary>
		public Task<List<DynamicEntity>> ExecuteAsync(bool online)
		{
			IsOnline = online;
			_taskCompletionSource = new TaskCompletionSource<List<DynamicEntity>>();
			var task = _taskCompletionSource.Task;
			OnlineRepository.AddRequest(this, online);
			return task;
		}

		public virtual void Dispose()
		{
			Cancel = true;
			Callback = null;
			if (WaitWindow != null)
			{
				WaitWindow.Dispose();
				WaitWindow = null;
			}
		}
	}
}
