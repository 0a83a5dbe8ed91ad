
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Renvaren.UI;
using GML = MobileCrm.Data.FetchXml;
using System.Globalization;
using MobileCrm.Data;
using System.Collections;
using MobileCrm.Data.Online;
using MobileCrm.Data.WebService;

namespace MobileCrm.UI.Controllers
{
	public class WallController : ViewController<IDocumentView>
	{
		private const string defaultImage = @"images/avatar.gif";

		IJavascriptBridge m_bridge;
		IForm m_form;
		IReference m_regardingObject;
		WallInfoLoader _InfoLoader;

		bool m_pageLoaded;
		bool m_dataLoaded;

		List<DynamicEntity> m_posts;
		List<DynamicEntity> m_comments;
		Exception m_exception;

		List<MobileCrm.Data.Online.IOnlineRequest> m_runningRequests = new List<MobileCrm.Data.Online.IOnlineRequest>();

		public IJavascriptBridge Bridge { get { return m_bridge; } }

		public WallInfoLoader InfoLoader
		{
			get { return _InfoLoader ?? (_InfoLoader = new WallInfoLoader(m_form)); }
			set { _InfoLoader = value; }
		}

		public static event Action<WallController, MobileCrm.Data.DynamicEntity> FeedPosted;
		public static event Action<WallController, IReference> FeedDeleted;

		public override IView CreateView(IForm form, string name, string label)
		{
			var res = base.CreateView(form, name, label);
			m_form = form;
			m_form.FormClosed += OnFormClosed;
			return res;
		}

		public void CloseForms()
		{
			if (m_form != null)
			{
				FormManager.Instance.CloseOwnedForms(m_form);
				m_form = null;
			}
		}

		void OnFormClosed(object sender, EventArgs e)
		{
			CloseForms();

			if (_InfoLoader != null)
				_InfoLoader.InfoLoaded -= OnInfoLoaded;

			foreach (var onlineRequest in m_runningRequests)
				onlineRequest.Dispose();
			m_runningRequests.Clear();
		}

		void LoadContent()
		{
			var view = View;
			m_bridge = view.CreateJavascriptBridge();
			var url = m_bridge.MakeContentUrl("www/ActivityFeeds/index.htm");
			view.Load(url, "text/html", null);
			m_bridge.DocumentLoaded += OnDocumentLoaded;
			m_bridge.RegisterCommandsForObject(this);
		}


		protected override void Load(DynamicEntity entity)
		{
			if (entity != null)
				LoadWallData(entity);
		}

		public void LoadWallData(IReference regardingObj)
		{
			if (m_bridge == null)
				LoadContent();
			m_regardingObject = regardingObj;
			PrimaryCommand = Command.Create(m_form, "Post", OnSubmitPost);
			OnCommandChanged();
			LoadPosts();
			LoadComments();
		}

		void InitiateInfoLoader()
		{
			if (InfoLoader.RegardingObject == null)
			{
				_InfoLoader.InfoLoaded += OnInfoLoaded;
				m_bridge.RegisterCallback("Follow", _InfoLoader.OnFollow);
				m_bridge.RegisterCallback("Unfollow", _InfoLoader.OnUnfollow);
			}
			if (!m_regardingObject.Equals(_InfoLoader.RegardingObject))
				_InfoLoader.StartLoading(m_regardingObject);
		}

		[JavascriptCallback("onInfoPanelVisibilityChanged")]
		void OnInfoPanelVisibilityChanged(string command, Action<string> successCallback, Action<string> failureCallback)
		{
			m_infoVisible = String.Compare(command, "False", StringComparison.OrdinalIgnoreCase) != 0;
			SecondaryCommand = m_infoVisible ? null : Command.Create(m_form, "Info", OnMoreInfo);
			OnCommandChanged();
			if (m_infoVisible)
				InitiateInfoLoader();
			successCallback("null");
		}

		private bool m_infoVisible = true;

		void OnInfoLoaded(object sender, EventArgs args)
		{
			var json = Json.Stringify(_InfoLoader.Params);
			var script = string.Format("initWallInfo({0})", json);
			m_bridge.InvokeScript(script);
		}

		#region Online

		void StartOnlineRequest(MobileCrm.Data.Online.IOnlineRequest r)
		{
			m_runningRequests.Add(r);
			MobileCrm.Data.Online.OnlineRepository.AddRequest(r);
		}

		void FinishOnlineRequest(MobileCrm.Data.Online.IOnlineRequest r)
		{
			m_runningRequests.Remove(r);
			r.Dispose();
		}

		void AddRoleLinkEntity(GML.Entity entity)
		{
			var role = entity.AddLink("postrole", "postid", "postid", "inner");
			if (m_regardingObject.EntityName == "systemuser")
			{
				role.AddLink("postfollow", "regardingobjectid", "regardingobjectid", "inner").Filter.Where("ownerid", m_regardingObject.Id);
			}
			else
				role.Filter.Where("regardingobjectid", m_regardingObject.Id);
		}

		void LoadPosts()
		{
			// build query
			var entity = new GML.Entity() { Name = "post" };
			entity.AddAttributes();
			AddRoleLinkEntity(entity);
			entity.OrderBy("modifiedon", true);
			var fetch = new GML.Fetch() { Entity = entity };

			var repo = MobileCrm.Data.DynamicRepository.GetInstance("post", typeof(MobileCrm.Data.DynamicEntity));
			StartOnlineRequest(new MobileCrm.Data.Online.LoadRequest()
			{
				Repository = repo,
				Fetch = fetch,
				Page = 1,
				IsDistinct = true,
				PageSize = 100,
				Callback = OnPostsLoaded
			});
		}

		void OnPostsLoaded(object o)
		{
			var request = o as MobileCrm.Data.Online.LoadRequest;
			if (request != null)
			{
				if (m_exception == null)
					m_exception = request.Exception;
				m_posts = request.Result;
				RefreshData();
				FinishOnlineRequest(request);
			}
		}

		void LoadComments()
		{
			var entity = new GML.Entity() { Name = "postcomment" };
			entity.AddAttributes();
			AddRoleLinkEntity(entity);
			entity.OrderBy("createdon", false);
			var fetch = new GML.Fetch() { Entity = entity };

			var repo = MobileCrm.Data.DynamicRepository.GetInstance("postcomment", typeof(MobileCrm.Data.DynamicEntity));
			StartOnlineRequest(new MobileCrm.Data.Online.LoadRequest()
			{
				Repository = repo,
				Fetch = fetch,
				IsDistinct = true,
				Page = 1,
				PageSize = 100,
				Callback = OnCommentsLoaded
			});
		}

		void OnCommentsLoaded(object o)
		{
			var request = o as MobileCrm.Data.Online.LoadRequest;
			if (request != null)
			{
				if (m_exception == null)
					m_exception = request.Exception;
				m_comments = request.Result;
				RefreshData();
				FinishOnlineRequest(request);
			}
		}

		void RefreshData()
		{
			if (!m_pageLoaded)
				return;
			if (m_exception != null)
			{
				m_bridge.InvokeScript("setStatus('" + NormalizeString(m_exception.Message) + "')");
			}
			else if (m_posts != null && m_comments != null)
			{
				if (m_posts.Count == 0)
					m_bridge.InvokeScript("setStatus('" + Localization.Get("Chart.NoData") + "')");
				else
					OnDataLoaded();
			}
		}
		#endregion

		internal static IDictionary<int, string[]> GetEntityList()
		{
			var result = new Dictionary<int, string[]>();
			foreach (var entity in Metadata.Entities.Values)
				result[entity.ObjectTypeCode] = new string[] { Localization.Get(entity.Name), Localization.GetPlural(entity.Name) };
			if (!Metadata.Entities.ContainsKey("systemuser"))
				result[8] = new string []{ "User", "Users" };
			return result;
		}

		void OnDataLoaded()
		{
			var userImagesToLoad = new List<Guid>();

			GetImageUrlAndClass(Metadata.SystemUserId, out var image, out var imageClass, userImagesToLoad);

			var entityList = Json.Stringify(GetEntityList());

			m_bridge.InvokeScript(string.Format("initialize('{0}','{1}','{2}',{3})", Localization.LangId, image, imageClass, entityList));
			m_dataLoaded = true;
			if (m_regardingObject == Metadata.SystemUserId)
				PrepareUserImage(m_regardingObject.Id, userImagesToLoad);

			foreach (var item in m_posts)
				AddPost(item, false, userImagesToLoad);
			m_posts = null;
			foreach (var item in m_comments)
				AddPostComment(item, userImagesToLoad);
			m_comments = null;
			m_exception = null;

			if (userImagesToLoad.Count > 0)
				LoadUserImages(userImagesToLoad);

			m_bridge.InvokeScript("setStatus('')");
		}

		string NormalizeString(string st)
		{
			return st != null ? st.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r\n", "<br/>").Replace("\n", "<br/>") : string.Empty;
		}

		private string EscapeScriptString(string st)
		{
			return st != null ? st.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029") : string.Empty;
		}

		void GetImageUrlAndClass(IReference regarding, out string image, out string imageClass, List<Guid> userImagesToLoad)
		{
			imageClass = "valid-image";
			if (regarding.EntityName == "systemuser")
			{
				image = PrepareUserImage(regarding.Id, userImagesToLoad);
				if (image == null)
				{
					image = defaultImage;
					imageClass = "refresh-img-" + regarding.Id;
				}
			}
			else
			{
				image = "appimage:Home." + regarding.EntityName + ".png";
			}
		}

		void RefreshImages(Guid id, string url)
		{
			var idString = "refresh-img-" + id;
			var script = "$('img." + idString + "').removeClass('" + idString + "').addClass('valid-image').attr('src','" + url + "')";
			m_bridge.InvokeScript(script);
		}

		// refresh images after load is completed
		void LoadUserImages(List<Guid> loadList)
		{
			var r = new MobileCrm.Data.Online.LoadRequest();
			var metaUser = Metadata.TryGetEntity("systemuser");
			if (metaUser != null && metaUser["entityimage"] != null)
			{
				//load from entity
				var entity = new GML.Entity() { Name = metaUser.Name };
				entity.AddAttribute(metaUser.PrimaryKeyName);
				entity.AddAttribute("entityimage");
				entity.Filter.In(metaUser.PrimaryKeyName, loadList, false);
				r.Fetch = new GML.Fetch() { Entity = entity };
				r.Repository = MobileCrm.Data.DynamicRepository.GetInstance(metaUser.Name, typeof(MobileCrm.Data.DynamicEntity));
				r.Callback = o =>
				{
					if (r.Result != null)
						foreach (var item in r.Result)
							ProcessImage(item.Id, (byte[])item["entityimage"]);
					FinishOnlineRequest((MobileCrm.Data.Online.IOnlineRequest)o);
				};
			}
			else
			{
				//load feedphoto
				var entity = new GML.Entity() { Name = "annotation" };
				entity.AddAttribute("ownerid");
				entity.AddAttribute("documentbody");
				entity.Filter.Where("mimetype", "like", "image%");
				entity.AddLink("msdyn_postalbum", "msdyn_postalbumid", "objectid", "inner").Filter.In("ownerid", loadList, false);
				r.Fetch = new GML.Fetch() { Entity = entity };
				r.Repository = MobileCrm.Data.DynamicRepository.GetInstance("annotation", typeof(MobileCrm.Data.DynamicEntity));
				r.Callback = o =>
				{
					if (r.Result != null)
						foreach (var item in r.Result)
						{
							var owner = (IReference)item["ownerid"];
							ProcessImage(owner.Id, (string)item["documentbody"]);
						}
					FinishOnlineRequest((MobileCrm.Data.Online.IOnlineRequest)o);
				};
			}

			r.Page = 1;
			r.PageSize = 100;
			StartOnlineRequest(r);
		}

		void ProcessImage(Guid id, string imgBase64)
		{
			var data = System.Convert.FromBase64String(imgBase64);
			if (SaveImageData(data, id.ToString(), ".jpg", out var url))
				RefreshImages(id, url);
		}

		void ProcessImage(Guid id, byte[] imgData)
		{
			if (SaveImageData(imgData, id.ToString(), ".jpg", out var url))
				RefreshImages(id, url);
		}


		static string TempFolder
		{
			get
			{
				return Path.Combine(Path.GetTempPath(), "$MobileCrm");
			}
		}

		const string UrlPrefix = "file://";

		string PrepareUserImage(Guid id, List<Guid> loadList)
		{
			// load saved user's image from temp
			string filePath = GetUserImgFilePath(id.ToString(), ".jpg");
			if (File.Exists(filePath))
				return UrlPrefix + filePath.Replace('\\', '/');
			else if (loadList != null && !loadList.Contains(id))
				loadList.Add(id);
			return null;
		}

		string GetUserImgFilePath(string id, string extension)
		{
			String folder = TempFolder;
			if (!Directory.Exists(folder))
				Directory.CreateDirectory(folder);
			return Path.Combine(folder, id + extension);
		}

		bool SaveImageData(byte[] imgData, string name, string extension, out string url)
		{
			try
			{
				string filePath = GetUserImgFilePath(name, extension);
				// save image data to temp
				using (var fs = File.Create(filePath))
					fs.Write(imgData, 0, imgData.Length);
				url = UrlPrefix + filePath.Replace('\\', '/');
				return true;
			}
			catch
			{
				url = null;
				return false;
			}
		}


		void OnDocumentLoaded(object sender, EventArgs args)
		{
			m_pageLoaded = true;
			RefreshData();
		}

		[JavascriptCallback("openEntity")]
		void OnOpenEntity(string command, Action<string> successCallback, Action<string> failureCallback)
		{
			var vals = command.Split(':');
			if (vals.Length == 2)
			{
				try
				{
					int objectTypeCode = Int32.Parse(vals[0], NumberFormatInfo.InvariantInfo);
					var entityName = Metadata.Entities.FirstOrDefault(me => me.Value.ObjectTypeCode == objectTypeCode).Value;
					if (entityName != null)
					{
						var entity = new Reference(new Guid(vals[1]), entityName.Name, null);
						FormManager.Instance.TryShowDetailDialog(entity, m_form);
						successCallback("null");
					}
				}
				catch (FormatException)
				{
					// Invalid entity identification number. Ignore.
				}
				catch (OverflowException)
				{
					// Invalid entity identification number. Ignore.
				}
				catch (Exception ex)
				{
					failureCallback(ex.Message);
				}
			}
		}

		void OnMoreInfo(IForm form)
		{
			InitiateInfoLoader();

			var userImgData = m_regardingObject == Metadata.SystemUserId ? PrepareUserImage(Metadata.SystemUserId.Id, null) : null;
			var myForm = new WallInfo(_InfoLoader, userImgData);
			myForm.ShowModal(form);
		}

		void OnSubmitPost(IForm form)
		{
			var myForm = new WallEditor(m_regardingObject, (entity) =>
				{
					if (!m_dataLoaded && m_posts != null && m_comments != null)
						OnDataLoaded();

					AddPost(entity, true, null);
					if (FeedPosted != null)
						FeedPosted(this, entity);
				});
			myForm.ShowModal(form);
		}

		public void AddPost(DynamicEntity entity, bool prepend, List<Guid> userImagesToLoad)
		{
			var postId = (Guid)entity["postid"];
			var source = (int)entity["source"];
			object v;
			string text = string.Empty;
			if (entity.TryGetValue("text", out v))
				text = v as string;
			var createdBy = (IReference)entity["createdby"];
			var regarding = (IReference)entity["regardingobjectid"];
			if (source != 1 && !regarding.Id.Equals(createdBy.Id) && regarding.IsEntityEnabled())
			{
				text = text + "<br/>On @[" + regarding.Meta.ObjectTypeCode.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + regarding.Id + ",\"" + regarding.PrimaryName.Replace("\"", "\\\"") + "\"]'s wall";
				regarding = createdBy;
			}
			string regardingName = Metadata.IsEntityEnabled(regarding.EntityName) ?
				"@[" + regarding.Meta.ObjectTypeCode.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + regarding.Id + ",\"" + regarding.PrimaryName + "\"]" : regarding.PrimaryName;
			string modifiedOn = (entity["createdon"] ?? DateTime.Now).ToString();
			string image, imageClass;
			GetImageUrlAndClass(regarding, out image, out imageClass, userImagesToLoad);
			if (text == null || !text.StartsWith("<?xml"))
				text = NormalizeString(text);
			else
				text = EscapeScriptString(text);
			var script = "addPost('" + postId.ToString() + "','" + modifiedOn + "','" + NormalizeString(regardingName) + "','" + text + "','" + image + "','" + imageClass + "'," + (prepend ? "true" : "false") + ")";
			m_bridge.InvokeScript(script);
		}

		[JavascriptCallback("commentPost")]
		void OnCommentPost(string command, Action<string> successCallback, Action<string> failureCallback)
		{
			var myForm = new WallEditor(new Guid(command), (entity) =>
				{
					AddPostComment(entity, null);
					if (FeedPosted != null)
						FeedPosted(this, entity);
				});
			myForm.ShowModal(m_form);
			successCallback("null");
		}

		public void AddPostComment(DynamicEntity entity, List<Guid> userImagesToLoad)
		{
			var commentId = (Guid)entity["postcommentid"];
			var postId = (IReference)entity["postid"];
			string modifiedOn = (entity["createdon"] ?? DateTime.Now).ToString();
			var createdBy = (IReference)entity["createdby"];
			var comment = (string)entity["text"];
			string image, imageClass;
			GetImageUrlAndClass(createdBy, out image, out imageClass, userImagesToLoad);
			var script = "addPostComment('" + commentId.ToString() + "','" + postId.Id.ToString() + "','" + modifiedOn + "','" + NormalizeString(createdBy.PrimaryName) + "', '" + NormalizeString(comment) + "', '" + image + "','" + imageClass + "')";
			m_bridge.InvokeScript(script);
		}

		[JavascriptCallback("delete")]
		void OnDelete(string command, Action<string> successCallback, Action<string> failureCallback)
		{
			var vals = command.Split(':');
			if (vals.Length == 2)
			{
				m_form.MessageBox(req =>
				{
					var entityReference = new Reference(new Guid(vals[1]), vals[0], null);
					StartOnlineRequest(new MobileCrm.Data.Online.DeleteRequest()
					{
						Callback = o =>
							{
								var savedReq = (MobileCrm.Data.Online.DeleteRequest)o;
								if (savedReq.Exception != null)
								{
									failureCallback(savedReq.Exception.Message);
								}
								else
								{
									try
									{
										successCallback("null");
									}
									catch (Exception e)
									{
										failureCallback(e.Message);
									}
									if (FeedDeleted != null)
										FeedDeleted(this, savedReq.Entity);
								}
								FinishOnlineRequest(savedReq);
							},
						Entity = entityReference,
						WaitWindow = m_form.ShowLocalizedWait("Msg.Submitting")
					});
				}
				, Localization.Get(vals[0]), "Cmd.Cancel", "Cmd.Delete");
			}
		}

		public void DeletePost(IReference post)
		{
			m_bridge.InvokeScript("onPostDeleted('" + post.Id.ToString() + "')");
		}

		public void DeleteComment(IReference comment)
		{
			m_bridge.InvokeScript("onCommentDeleted('" + comment.Id.ToString() + "')");
		}
	}

	public class WallInfoLoader
	{
		IReference m_regardingObject;
		IForm m_form;

		public IReference RegardingObject { get { return m_regardingObject; } }

		public Dictionary<string, object> Params { get { return _Params; } }

		Dictionary<string, object> _Params = new Dictionary<string, object>();

		public WallInfoLoader(IForm form)
		{
			m_form = form;
		}

		public virtual void StartLoading(IReference regardingObj)
		{
			LoadFinished = false;
			m_regardingObject = regardingObj;
			var entity = new GML.Entity() { Name = "postfollow" };
			entity.AddAttribute("ownerid");
			entity.AddAttribute("regardingobjectid");
			entity.Filter.Where("regardingobjectid", m_regardingObject.Id);
			var fetch = new GML.Fetch() { Entity = entity };

			var repo = MobileCrm.Data.DynamicRepository.GetInstance("postfollow", typeof(MobileCrm.Data.DynamicEntity));
			MobileCrm.Data.Online.OnlineRepository.AddRequest(new MobileCrm.Data.Online.LoadRequest()
			{
				Repository = repo,
				Fetch = fetch,
				Page = 1,
				PageSize = 2000,
				Callback = new Action<object>(OnFollowersLoaded)
			});
		}

		protected virtual void OnInfoLoaded()
		{
			LoadFinished = true;
			if (InfoLoaded != null)
				InfoLoaded(this, EventArgs.Empty);
		}

		public event EventHandler InfoLoaded;

		public bool LoadFinished { get; protected set; }


		void OnFollowersLoaded(object o)
		{
			var r = o as MobileCrm.Data.Online.LoadRequest;
			if (r != null && r.Result != null)
			{
				var users = new List<string>();
				Guid userId = Metadata.SystemUserId.Id;
				if (m_regardingObject == Metadata.SystemUserId)
				{
					foreach (var item in r.Result)
					{
						var owner = (IReference)item["ownerid"];
						if (!owner.Id.Equals(userId))
							users.Add(owner.PrimaryName);
					}
				}
				else
				{
					foreach (var item in r.Result)
					{
						var owner = (IReference)item["ownerid"];
						if (owner.Id.Equals(userId))
							_Params["followId"] = item.Id.ToString();
						users.Add(owner.PrimaryName);
					}
				}
				_Params["followers"] = users;
			}
			OnInfoLoaded();
		}

		public void OnFollow(string command, Action<string> successCallback, Action<string> failureCallback)
		{
			var newFollower = new MobileCrm.Data.DynamicEntity("postfollow");
			newFollower.InitializeNewEntity();
			newFollower["regardingobjectid"] = m_regardingObject;
			MobileCrm.Data.Online.OnlineRepository.AddRequest(new MobileCrm.Data.Online.SaveRequest()
			{
				Callback = r1 =>
				{
					var save = (MobileCrm.Data.Online.SaveRequest)r1;
					if (save.Exception != null)
					{
						m_form.SayText("Follow request failed:\n" + save.Exception.Message);
						failureCallback("null");
					}
					else
					{
						((List<string>)_Params["followers"]).Add(Metadata.SystemUserId.PrimaryName);
						_Params["followId"] = save.Entity.Id;
						try
						{
							successCallback(Json.Stringify(_Params));
						}
						catch (Exception e)
						{
							failureCallback(e.Message);
						}
					}
				},
				Entity = newFollower
			});
		}

		public void OnUnfollow(string command, Action<string> successCallback, Action<string> failureCallback)
		{
			if (_Params.TryGetValue("followId", out var val))
			{
				var entity = new Reference(new Guid(val.ToString()), "postfollow", null);
				MobileCrm.Data.Online.OnlineRepository.AddRequest(new MobileCrm.Data.Online.DeleteRequest()
				{
					Callback = r1 =>
					{
						var save = (MobileCrm.Data.Online.SaveRequest)r1;
						if (save.Exception != null)
							failureCallback(save.Exception.Message);
						else
						{
							((List<string>)_Params["followers"]).Remove(Metadata.SystemUserId.PrimaryName);
							_Params.Remove("followId");
							try
							{
								successCallback(Json.Stringify(_Params));
							}
							catch (Exception e)
							{
								failureCallback(e.Message);
							}
						}
					},
					Entity = entity
				});
			}
		}
	}
}
