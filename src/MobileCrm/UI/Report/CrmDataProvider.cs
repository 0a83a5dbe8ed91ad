/*
 * Supplies report data to the Renvaren report engine from CRM records. Fetch strings are
 * deserialized and have their macros filled in by PrepareFetch, then loaded page by page through
 * LoadRequest objects. ExecuteRequest runs each request either against the given service or
 * through the online repository queue, and waits for it to finish. Each loaded record is wrapped
 * in a data context chosen by its entity name. Images, fonts and localized constants are resolved
 * from records, the blob store or local files.
 */
using System;
using System.IO;
using Renvaren.Report;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Online;
using MobileCrm.Data.WebService;
using MobileCrm.UI.Controllers;
using Renvaren.Data;

namespace MobileCrm.UI.Report
{
	public class CrmDataProvider : DataProvider
	{
		/// <summary>
		/// When null, requests are queued on OnlineRepository instead of being executed directly.
		/// </summary>
		private ICrmService m_service;

		public CrmDataProvider(ICrmService service)
		{
			m_service = service;
		}

		public override string GetConstant(string binding)
		{
			if (!string.IsNullOrEmpty(binding) && binding[0] == '@')
				return Localization.Get(binding.Substring(1));
			return binding;
		}

		public override System.Collections.Generic.IEnumerable<DataContext> ExecuteFetch(string fetch, string alias)
		{
			Fetch fetchData = PrepareFetch(fetch);
			// A fetch without attributes gets all of them, so bindings can read any field.
			if (fetchData.Entity.Attributes == null || fetchData.Entity.Attributes.Count == 0)
			{
				fetchData.Entity.AddAttributes();
			}
			Type loadType = null;
			// Questions are materialized as Questionnaire.Question so that QuestionContext can
			// cast the entity and read its answer.
			if (fetchData.Entity.Name == "renvaren_question")
			{
				loadType = typeof(Questionnaire.Question);
			}
			var repo = new DynamicRepository(fetchData, loadType, false);
			using (var request = new LoadRequest())
			{
				request.HasMoreRecords = true;
				request.Repository = repo;
				request.PageSize = 500;
				// Distinct is computed only when the fetch is not an aggregate and does not set
				// distinct itself.
				if (!fetchData.IsAggregate && string.IsNullOrEmpty(fetchData.Distinct))
					request.IsDistinct = fetchData.CheckNeedsDistinct();

				// Count caps the total number of rows; int.Parse throws if it is not a number.
				if (!string.IsNullOrEmpty(fetchData.Count))
					request.MaxCount = int.Parse(fetchData.Count);

				// Pages of up to 500 records are loaded until the request reports no more, and
				// each page is cleared once its contexts have been yielded.
				while (request.HasMoreRecords)
				{
					ExecuteRequest(request);
					var results = request.Result;
					if (results != null)
					{
						foreach (var entity in results)
						{
							EntityDataContext context;
							if (entity.EntityName == "renvaren_questionnaire")
								context = new QuestionnaireContext(this, entity); // load all questions
							else if (entity.EntityName == "renvaren_question")
								context = new QuestionContext(entity); // handle question value
							else
								context = new EntityDataContext(entity);
							// Registers the current record under the alias so other bindings can
							// reach it while the caller handles it.
							DataContext[alias] = context;
							yield return context;
						}
						results.Clear();
					}
				}
			}
			// Runs only once the enumeration has been read to its end.
			DataContext.Remove(alias);
		}

		internal void ExecuteRequest(LoadRequest r)
		{
			// Each request inherits this provider's online flag.
			r.IsOnline = IsOnline;
			if (m_service != null)
			{
				r.Execute(m_service);
				return;
			}
			else
			{
				// Without a service, the request is queued and this thread blocks until the
				// callback signals, for at most 180000 ms (three minutes). The callback is
				// detached afterwards.
				System.Threading.Signal signal = new System.Threading.Signal(false, true);
				r.Callback = _ => signal.Notify();
				OnlineRepository.AddRequest(r, IsOnline);
				if (!signal.Wait(180000))
					throw new TimeoutException("Timeout while waiting for report data");
				r.Callback = null;
			}
			// Errors recorded by the queued request are rethrown on the caller's thread.
			if (r.Exception != null)
				throw r.Exception;
		}

		public bool IsOnline
		{
			get;
			set;
		}

		public override Stream GetFont(string name)
		{
			return GetFile(name, ".ttf");
		}

		/// <summary>
		/// The id is the fetch after macro substitution, so the same template with different macro
		/// values gives different ids.
		/// </summary>
		public override string GetImageId(string fetch)
		{
			var fetchData = PrepareFetch(fetch);
			return fetchData.Serialize();
		}

		public override Stream GetImage(string name, string fetch)
		{
			// With a fetch, the image comes from the first matching record. Online records supply
			// their base64 content; otherwise the record's blob is used, and it is downloaded
			// first if missing.
			if (!string.IsNullOrEmpty(fetch))
			{
				var fetchData = PrepareFetch(fetch);
				fetchData.Entity.Attributes = null; // empty the collection
				fetchData.Entity.AddAttributes(); // and add all attributes
				var repo = new DynamicRepository(fetchData, null, false);
				using (var request = new LoadRequest())
				{
					request.MaxCount = 1;
					request.HasMoreRecords = true;
					request.Repository = repo;
					request.PageSize = 1;
					ExecuteRequest(request);
					var results = request.Result;
					if (results != null && results.Count > 0)
					{
						var config = Configuration.Instance;
						var entity = results[0];
						if (entity.IsOnline)
						{
							var prop = Metadata.BinaryContentProperty(entity.Meta);
							if (!string.IsNullOrEmpty(prop))
							{
								string contentBase64 = entity.TryGetValue<string>(prop);
								if (!string.IsNullOrEmpty(contentBase64))
								{
									return new MemoryStream(Convert.FromBase64String(contentBase64));
								}
							}
						}
						if (!BlobStore.Exists(config, entity.EntityName, entity.Id))
						{
							using (var downloader = new AttachmentDownloader(null, entity, null, null))
								downloader.ThreadExecute();
						}
						if (BlobStore.Exists(config, entity.EntityName, entity.Id))
						{
							using (var stream = BlobStore.OpenRead(config, entity.EntityName, entity.Id))
							{
								// The blob stream closes at the end of this block, so its content
								// is copied into a temp file named "img_" plus the record id, and
								// a read stream on that file is returned.
								string path = Configuration.GetTempFilePath("img_" + entity.Id);
								using (var file = File.Open(path, FileMode.Create))
									stream.CopyTo(file);
								return File.OpenRead(path);
							}
						}
					}
				}
				// When no record or no content is found, the result is null.
				return null;
			}
			// Without a fetch, the name is a local file, with ".png" added if the plain name does
			// not exist.
			return GetFile(name, ".png");
		}

		private Fetch PrepareFetch(string fetch)
		{
			var fetchData = Fetch.Deserialize(fetch);
			// Macros in the fetch entity are resolved through this provider's GetRawValue.
			fetchData.Entity.ApplyMacros(z => GetRawValue(z));
			return fetchData;
		}

		/// <summary>
		/// Resolves the name under the HTML path. For example, "logo" is tried as given, then as
		/// "logo.png" if absent; null is returned when neither exists.
		/// </summary>
		private Stream GetFile(string name, string defaultExtension)
		{
			string path = WebController.GetHtmlPath(name);

			Configuration config = Configuration.Instance;
			if (!config.FileExists(path) && !string.IsNullOrEmpty(defaultExtension))
				path = path + defaultExtension;
			
			if (config.FileExists(path))
				return config.OpenFile(path, FileMode.Open);
			return null;
		}
	}
}
