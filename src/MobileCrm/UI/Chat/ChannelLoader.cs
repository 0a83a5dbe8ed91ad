/*
 * Loads one topic's chat posts from the online service in pages, then for each batch fetches their
 * reactions and then their annotation attachments, attaches both to PostObject instances and
 * queues the raw entities for caching before calling back. FetchNextPage pages through posts
 * ordered by renvaren_modifiedon, while FetchNewPosts polls for posts whose modifiedon is later
 * than a remembered cut-off, which a reset first page and each poll move forward. Loaded
 * annotations are kept by id so that attachments can later be looked up, downloaded and turned
 * into data URLs. Outstanding requests are tracked so that Dispose can release them.
 */
using Renvaren.Data;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Online;
using MobileCrm.UI.Controllers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MobileCrm.UI.Chat
{
	public class ChannelLoader : Disposable
	{
		/// <summary>
		/// Height bound given to Platform.LoadImage when shrinking large image attachments; the
		/// width bound is 1024.
		/// </summary>
		private const int AttachmentThumbnailLoadHeight = 120;
		private DynamicEntity _chatTopic;
		private LoadRequest _loadRequest;
		private LoadRequest _newPostsRequest;
		private int _pageSize;
		/// <summary>
		/// Cut-off for FetchNewPosts, which requests only posts whose modifiedon is later than
		/// this; it starts ten seconds before construction.
		/// </summary>
		private DateTime _lastFetchTime;
		/// <summary>
		/// Reaction and note requests started by FetchOnline; each one removes itself in its
		/// callback, and Dispose disposes whatever is left.
		/// </summary>
		private List<IOnlineRequest> _runningRequests = new List<IOnlineRequest>();
		/// <summary>
		/// Annotation entities seen so far, keyed by id; a reset clears it, ProcessPosts and
		/// AddNewNote fill it, and the attachment lookups read it.
		/// </summary>
		private Dictionary<Guid, DynamicEntity> _loadedNotes = new Dictionary<Guid, DynamicEntity>();

		#region lifecycle
		public ChannelLoader(DynamicEntity topic, int pageSize)
		{
			this._chatTopic = topic;
			this._pageSize = pageSize;
			this._lastFetchTime = DateTime.Now.AddSeconds(-10);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.DisposeRequest();
				if (this._newPostsRequest != null)
				{
					this._newPostsRequest.Dispose();
					this._newPostsRequest = null;
				}
				foreach (IOnlineRequest request in this._runningRequests)
				{
					request.Dispose();
				}
				_runningRequests.Clear();
			}
			base.Dispose(disposing);
		}

		private void DisposeRequest()
		{
			if (this._loadRequest != null)
			{
				// The callback is detached before disposing, so the request no longer holds the
				// caller's closure.
				this._loadRequest.Callback = null;
				this._loadRequest.Dispose();
				this._loadRequest = null;
			}
		}
		#endregion

		#region public interface
		internal void FetchNextPage(bool reset, Action<PostObject[], Exception> callback)
		{
			// A reset discards the paging request so that a fresh one is built, and forgets the
			// notes already loaded.
			if (reset)
			{         // reset request
				this.DisposeRequest();
				_loadedNotes.Clear();
			}
			// Without a reset the existing request is reused; only its previous Result is cleared
			// before it is queued again.
			if (this._loadRequest == null)
				this._loadRequest = this.CreateRequest(this._pageSize);
			else // use existing request
				this._loadRequest.Result = null;
			// Taken before queuing, so the fallback cut-off reflects when the fetch started.
			var fetchStart = DateTime.Now;
			this._loadRequest.Callback = (r) =>
			{
				var request = (LoadRequest) r;

				if (request.Exception != null) // error                                                        
				{
					callback(null, request.Exception);
					return;
				}

				var result = request.Result;

				// On a reset the cut-off becomes the newest modifiedon in the first page; if no
				// row has one, for example on an empty page, it falls back to ten seconds before
				// fetchStart.
				if (reset)          // reset fetch time for the first slice
				{
					_lastFetchTime = DateTime.MinValue;

					if (request.Exception == null &&
						result != null && result.Count > 0)
						MoveFetchTime(ref _lastFetchTime, result);

					if (_lastFetchTime == DateTime.MinValue)
						_lastFetchTime = fetchStart.AddSeconds(-10);
				}

				// Errors return early above; ProcessPosts reports a null or empty result as (null,
				// null).
				ProcessPosts(result, callback);
			};

			OnlineRepository.AddRequest(this._loadRequest, true);
		}

		internal void FetchNewPosts(Action<PostObject[], Exception> callback)
		{
			// Only one poll is kept: an unfinished previous poll is disposed and replaced.
			if (this._newPostsRequest != null)
				this._newPostsRequest.Dispose();

			// 500 caps how many changed posts a single poll returns.
			this._newPostsRequest = this.CreateRequest(500);
			// The filter uses the modifiedon column, the same column MoveFetchTime reads, with a
			// strictly greater comparison.
			this._newPostsRequest.Fetch.Entity.Filter.Where("modifiedon", "gt", this._lastFetchTime);

			this._newPostsRequest.Callback = (r) =>
			{
				var request = (LoadRequest) r;
				// The field is cleared only if no newer poll has replaced this request in the
				// meantime.
				if (request == this._newPostsRequest)
					this._newPostsRequest = null;

				var result = request.Result;
				if (request.Exception == null &&
					result != null && result.Count > 0)
					MoveFetchTime(ref _lastFetchTime, result);

				this.ProcessPosts(request.Result, callback);
			};
			OnlineRepository.AddRequest(this._newPostsRequest, true);
		}

		/// <summary>
		/// Raises time to the largest non-null modifiedon and never lowers it; for example, with
		/// time 10:00 and the values 09:59, 10:05 and null, the result is 10:05.
		/// </summary>
		private static void MoveFetchTime(ref DateTime time, IEnumerable<DynamicEntity> entities)
		{
			foreach (var p in entities)
			{
				// set last fetch time to last loded comment modifiedon column
				// this time is used to load all newer comment than was
				var m = p["modifiedon"];
				if (m != null)
				{
					var d = (DateTime) m;
					if (d > time)
						time = d;
				}
			}
		}

		/// <summary>
		/// Builds a fetch of the current topic's posts with fixed columns, limited to pageSize
		/// rows; Count is a string, so the number is formatted in the invariant culture.
		/// </summary>
		private LoadRequest CreateRequest(int pageSize)
		{
			var meta = Metadata.Entities["renvaren_chatpost"];
			var fetch = new Fetch(meta);
			var entity = fetch.Entity;
			entity.AddAttribute(meta.PrimaryKeyName, false);
			entity.AddAttribute("renvaren_chatuserid", false);
			entity.AddAttribute("renvaren_createdon", false);
			entity.AddAttribute("renvaren_modifiedon", false);
			entity.AddAttribute("renvaren_chattopicid", false);
			entity.AddAttribute("modifiedon", false);
			entity.AddAttribute("renvaren_text", false);
			entity.Filter.Where("renvaren_chattopicid", this._chatTopic.Id);
			entity.OrderBy("renvaren_modifiedon", true);
			fetch.Count = pageSize.ToString(CultureInfo.InvariantCulture);

			return new LoadRequest
			{
				Fetch = fetch,
				Repository = new DynamicRepository(fetch),
				IsOnline = true,
			};
		}

		/// <summary>
		/// Reactions are fetched first and notes inside that callback, so both results are in hand
		/// before the posts are completed; the posts are delivered even if either fetch failed.
		/// </summary>
		private void ProcessPosts(List<DynamicEntity> postEntities, Action<PostObject[], Exception> callback)
		{
			if (postEntities == null || postEntities.Count == 0)
			{
				callback(null, null); // no result
				return;
			}
			// Posts that came from the server are never pending.
			var posts = postEntities.Select((e) => new PostObject(e) { IsPending = false }).ToArray();
			var loadedPostIds = posts.Select(p => p.Id).ToList();
			this.FetchOnlineReactions(loadedPostIds, (commentEntities, reactExc) =>
			{
				this.FetchOnlinePostNotes(loadedPostIds, (noteEntities, noteExc) =>
				{

					List<PostAttachment> notes = null;
					if (noteEntities != null)
					{
						notes = new List<PostAttachment>();
						foreach (var e in noteEntities)
						{
							// Indexer assignment overwrites a note already seen with the same id
							// instead of throwing.
							this._loadedNotes[e.Id] = e;
							notes.Add(new PostAttachment(e, GetNoteImage(e)));
						}

					}
					PostComment[] comments = commentEntities == null ? null : commentEntities.Select(c => new PostComment(c)).ToArray();

					// A null list leaves the posts' notes or comments untouched, while an empty
					// list still calls SetNotes or SetComments with nothing.
					if (notes != null || comments != null)
					{
						foreach (var post in posts)
						{
							if (notes != null)
							{
								var postNotes = notes.Where((n) => n.PostId.Equals(post.Id));
								post.SetNotes(postNotes);
							}
							if (comments != null)
							{
								var postComments = comments.Where((n) => n.PostId.Equals(post.Id));
								post.SetComments(postComments);
							}
						}
					}

					// Posts, notes and comments all go to CacheEntityRequest, which keeps only
					// those that have no local row yet.
					var saveRequest = new CacheEntityRequest { Entities = postEntities };
					if (noteEntities != null)
					{
						saveRequest.Entities = saveRequest.Entities.Union(noteEntities);
					}
					if (commentEntities != null)
					{
						saveRequest.Entities = saveRequest.Entities.Union(commentEntities);
					}
					OnlineRepository.AddRequest(saveRequest, false);

					// The reaction error takes precedence over the note error.
					callback(posts, reactExc ?? noteExc);
				});
			});
		}

		private void FetchOnlinePostNotes(List<Guid> postIds, Action<List<DynamicEntity>, Exception> callback)
		{
			// An empty id list returns (null, null) without a server call.
			if (postIds.Count == 0)
			{
				callback(null, null);
				return;
			}
			var fetch = new Fetch("annotation");
			fetch.Entity.AddAttribute(fetch.Entity.Meta.PrimaryKeyName, false);
			fetch.Entity.AddAttribute("objectid", true);
			fetch.Entity.AddAttribute("subject", false);
			fetch.Entity.AddAttribute("mimetype", false);
			fetch.Entity.AddAttribute("filename", false);
			fetch.Entity.AddAttribute("filesize", false);
			fetch.Entity.AddAttribute("modifiedon", false);
			fetch.Entity.OrderBy("modifiedon", true);
			// The In filter brings back the notes for every post in the page in one request.
			fetch.Entity.Filter.In("objectid", postIds);

			this.FetchOnline(fetch, false, callback);
		}

		private void FetchOnlineReactions(List<Guid> postIds, Action<List<DynamicEntity>, Exception> callback)
		{
			if (postIds.Count == 0)
			{
				callback(null, null); // no posts
				return;
			}
			var fetch = new Fetch("renvaren_chatcomment");
			fetch.Entity.AddAttribute(fetch.Entity.Meta.PrimaryKeyName, false);
			fetch.Entity.AddAttribute("renvaren_chatpostid", true);
			fetch.Entity.AddAttribute("renvaren_chatuserid", true);
			fetch.Entity.AddAttribute("renvaren_createdon", false);
			fetch.Entity.AddAttribute("renvaren_text", false);
			fetch.Entity.AddAttribute("modifiedon", false);
			// Sorting by post and then by creation time keeps each post's reactions in
			// chronological order after ProcessPosts groups them by PostId.
			fetch.Entity.OrderBy("renvaren_chatpostid", true);
			fetch.Entity.OrderBy("renvaren_createdon", true); // show reacts sorted by date
			fetch.Entity.Filter.In("renvaren_chatpostid", postIds);

			this.FetchOnline(fetch, false, callback);
		}

		/// <summary>
		/// The request stays in _runningRequests until its callback runs, so that Dispose can reach
		/// it while it is outstanding.
		/// </summary>
		private LoadRequest FetchOnline(Fetch fetch, bool showWait, Action<List<DynamicEntity>, Exception> callback)
		{
			var rep = new DynamicRepository(fetch, typeof(DynamicEntity));
			var req = new LoadRequest
			{
				IsOnline = true,
				Fetch = fetch,
				Repository = rep,
				Callback = (ctx) =>
				{
					var request = (LoadRequest) ctx;
					this._runningRequests.Remove(request);
					callback(request.Result != null ? request.Result : null, request.Exception);
				}
			};
			this._runningRequests.Add(req);
			OnlineRepository.AddRequest(req, true);
			return req;
		}

		/// <summary>
		/// Image notes become a data URL of their content, or null if no content is available;
		/// other types get the paperclip image path.
		/// </summary>
		public string GetNoteImage(DynamicEntity note)
		{
			string mimetype = note.TryGetValue<string>("mimetype");
			if (mimetype != null && mimetype.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
				return GetDocumentBodyAsBase64(note);
			return "images/paperclip.png";
		}

		/// <summary>
		/// Finds only notes already loaded or added; returns false for any other id.
		/// </summary>
		public bool GetAttachmentEntity(Guid id, out DynamicEntity note)
		{
			return _loadedNotes.TryGetValue(id, out note);
		}

		internal void AddNewNote(DynamicEntity note)
		{
			// An existing entry is kept rather than replaced, unlike in ProcessPosts.
			if (!_loadedNotes.ContainsKey(note.Id))
			{
				_loadedNotes[note.Id] = note;
			}
		}

		public void DownloadAttachment(Guid id, IForm form, Action<string> callback)
		{
			DynamicEntity note;
			// For an unknown id nothing happens and the callback never runs.
			if (this._loadedNotes.TryGetValue(id, out note))
			{
				var downloader = new AttachmentDownloader(form, note,
					(o) =>
					{
						var d = (AttachmentDownloader) o;
						// After a download error the callback is skipped; the downloader is
						// disposed either way.
						if (string.IsNullOrEmpty(d.ErrorMessage))
						{
							var image = this.GetNoteImage(note);
							callback(image);
						}
						d.Dispose();
					}, null);
				downloader.Execute();
			}
		}

		/// <summary>
		/// Prefers the stored blob; without one, falls back to the documentbody attribute, which is
		/// used as base64 text as it is. Any exception yields null.
		/// </summary>
		private static string GetDocumentBodyAsBase64(DynamicEntity note)
		{
			try
			{
				var config = Configuration.Instance;
				if (BlobStore.Exists(config, note.EntityName, note.Id))
				{
					using (var stream = new MemoryStream(64 * 1024))
					{
						using (var data = BlobStore.OpenRead(config, note.EntityName, note.Id))
							data.CopyTo(stream);

						byte[] bits = null;
						int length = 0;
						string contentType = (string) note["mimetype"];

						// Blobs over 32 KB are shrunk to 1024 by 120 when both image hooks exist;
						// JPEG stays JPEG, any other type is re-encoded as PNG, and if resizing
						// throws the original bytes are used.
						if (stream.Length > 32 * 1024 &&
							Platform.LoadImage != null &&
							Platform.SaveImage != null)
						{
							try
							{
								var img = Platform.LoadImage(stream.ToArray(), 1024, AttachmentThumbnailLoadHeight);
								bool toPNG = string.Compare(contentType, "image/jpeg", StringComparison.OrdinalIgnoreCase) != 0;
								bits = Platform.SaveImage(img, toPNG);
								length = bits.Length;
								if (toPNG)
									contentType = "image/png";

								stream.Dispose();

							    if (Platform.DisposeImage != null)
							        Platform.DisposeImage(img);
							}
							catch
							{
							}
						}
						if (bits == null)
						{
							// GetBuffer can return an array longer than the data, so length limits
							// encoding to stream.Length bytes.
							bits = stream.GetBuffer();
							length = (int)stream.Length;
						}
						// Capacity estimate: base64 grows data by 4/3, plus room for the prefix;
						// for example, 3000 bytes reserve 4000 + 128 characters.
						var dataUrl = new StringBuilder(length * 4 / 3 + 128);
						dataUrl.Append("data:");
						dataUrl.Append(contentType);
						dataUrl.Append(";base64,");
						dataUrl.Append(Convert.ToBase64String(bits, 0, length));

						return dataUrl.ToString();
					}
				}

				object objectBody;
				if (note.TryGetValue("documentbody", out objectBody) && objectBody != null)
					return "data:" + note["mimetype"] + ";base64," + ((string)objectBody);
			}
			catch
			{
			}
			return null;
		}
		#endregion
	}
}
