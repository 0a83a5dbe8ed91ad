/*
 * Hosts a web-page image gallery in a new tab and answers its JavaScript callbacks against an
 * in-memory list of entities supplied by the caller. Show stores the list, the attachment model
 * and the caller's create, delete, edit and sort delegates, which the later callbacks use, so Show
 * has to run before the page asks for its config. Picked files go from the document service
 * through AddImage, which resizes images, base64-encodes the bytes, has the caller create an
 * entity and pushes it to the page. Sort and delete modes swap the form's two commands and raise
 * global page events.
 */
using MobileCrm.Data;
using Renvaren.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MobileCrm.UI.ImageGallery
{
	class ImageGalleryForm : IFrameForm
	{
		/// <summary>
		/// Compared against the upper-cased extension from IsImage, so ".png" and ".Png" both
		/// match.
		/// </summary>
		static readonly string[] ImageExtensions = new string[] { ".JPG", ".JPE", ".BMP", ".PNG" };
		/// <summary>
		/// Separator between a display name and its position, so "Photo$3" is "Photo" at index 3.
		/// </summary>
		static readonly string IMAGE_NAME_SORT_SUFFIX = "$";

		List<DynamicEntity> ImageList;
		AttachmentModel AttachmentModel;
		IDocumentService DocService;
		Func<string, string, DynamicEntity> OnCreateImageFn;
		Action<DynamicEntity> OnDeleteImageFn;
		Action<DynamicEntity, Action> OnShowEditDialogFn;
		Action OnImageSort;
		/// <summary>
		/// Bit flags that are ANDed with the platform's supported document actions when the attach
		/// menu is built.
		/// </summary>
		int AllowedDocActions;
		bool IsReadOnly;
		/// <summary>
		/// Upper bound on ImageList.Count, checked for each incoming document; the page also
		/// receives it through getConfig.
		/// </summary>
		int MaxCount; 
		int MaxImageWidth;
		int MaxImageHeight;
		/// <summary>
		/// Limit in kilobytes, compared with the file length divided by 1024, and applied only to
		/// files that are not images.
		/// </summary>
		int MaxFileSize;

		public ImageGalleryForm()
			: base("", Controllers.WebController.MakeLocalOrContentUrl("/image-gallery/index.html"), FormPlacementPolicy.NewTab, true)
		{
			m_registerCommands = true;
		}

		public void Show(List<DynamicEntity> imageList, AttachmentModel attachmentModel, Func<string, string, DynamicEntity> onCreateImage, Action<DynamicEntity> onDeleteImage, Action<DynamicEntity, Action> onShowEditDialog, Action onImageSort,
			int allowedDocActions, int maxCount, int maxImageWidth, int maxImageHeight, int maxFileSize)
		{
			ImageList = imageList;
			AttachmentModel = attachmentModel;
			OnCreateImageFn = onCreateImage;
			OnDeleteImageFn = onDeleteImage;
			OnShowEditDialogFn = onShowEditDialog;
			AllowedDocActions = allowedDocActions;
			OnImageSort = onImageSort;
			// Read-only unless allowedDocActions has a bit outside 0x088AE000; for example, 0 is
			// read-only, while 0x1 enables the Delete and Sort commands.
			IsReadOnly = (allowedDocActions & ~0x088AE000) == 0;
			MaxCount = maxCount; 
			MaxImageWidth = maxImageWidth;
			MaxImageHeight = maxImageHeight;
			MaxFileSize = maxFileSize;
			if (!IsReadOnly)
			{
				// Both commands start in their "enable" state and appear only when editing is
				// allowed.
				Form.PrimaryCommand = Command.Create(this, "Delete", f => f.OnEnableDeleteMode(true));
				Form.SecondaryCommand = Command.Create(this, "Sort", f => f.OnEnableSortMode(true));
			}
			Show();
		}

		protected override void OnFormClosed(object sender, EventArgs e)
		{
			// Drops the references to the caller's list, model and delegates once the form closes.
			ImageList = null;
			AttachmentModel = null;
			OnCreateImageFn = null;
			OnDeleteImageFn = null;
			OnShowEditDialogFn = null;
			Form.SecondaryCommand = null;
			base.OnFormClosed(sender, e);
		}

		[JavascriptCallback("getConfig")]
		void GetConfig(string request, Action<string> successCallback, Action<string> failureCallback)
		{
			// The page gets property names rather than values, so it reads the binary content,
			// MIME type and file name from each serialized entity itself.
			var options = new Dictionary<string, object>
			{
				{ "imageList", ImageList },
				{ "binaryContentPropertyName", AttachmentModel.BinaryContentPropertyName },
				{ "mimeTypePropertyName", AttachmentModel.MimeTypePropertyName },
				{ "fileNamePropertyName", AttachmentModel.FileNamePropertyName },
				{ "isReadOnly", IsReadOnly },
				{ "maxCount", MaxCount }
			};
			successCallback(Json.Stringify(options));
		}

		[JavascriptCallback("createImage")]
		void OnCreateImage(string request, Action<string> successCallback, Action<string> failureCallback)
		{
			// An action is offered only when its bit is set in both the platform mask and
			// AllowedDocActions; for example, platform 0b0110 and allowed 0b0011 leave only
			// 0b0010.
			DocumentAction allActions = Platform.Instance.QueryDocumentActions;
			var actions = new List<DocumentAction>();
			for (int bit = 0; bit < 32; bit++)
			{
				int flag = 1 << bit;
				if (((int)allActions & flag) != 0 && (AllowedDocActions & flag) != 0)
					actions.Add((DocumentAction)flag);
			}

			if (actions.Count > 0)
			{
				// Cancel is appended after the action labels, so button indexes 0..n-1 map
				// directly onto the actions list.
				var buttons = actions.Select(a => Localization.Get("Cmd", a.ToString())).ToList();
				var cancel = Localization.Get("Cmd.Cancel");
				buttons.Add(cancel);
				Form.MessageBox(index =>
				{
					// Cancel still reports success with an empty result, so the page's request
					// completes.
					if (index == buttons.IndexOf(cancel))
					{
						successCallback(string.Empty);
						return;
					}
					DocumentAction docAction = actions[index];
					// The service is fetched on first use and kept for the form's lifetime;
					// multiple selection is switched on at that point.
					if (DocService == null)
					{
						DocService = Platform.GetService<IDocumentService>();
						if (DocService != null)
						{
							DocService.AllowMultipleFiles = true;
							DocService.Form = Form;
						}
					}
					if (DocService != null)
					{
						IDisposable wait = null;
						bool maxNumberExceeded = false;
						EventHandler<DocumentReadyEventArgs> docReadyHandler = null;
						// Runs once per selected file. The wait indicator appears with the first
						// file that is added, and it goes away on the last file or once the count
						// limit is hit.
						docReadyHandler = (s, e) =>
						{
							// Once MaxCount is reached, this call only sets the flag; the handler
							// then unsubscribes below and the user is told.
							if (ImageList.Count() < MaxCount)
							{
								if (wait == null)
									wait = m_web.View.Form.ShowLocalizedWait("Msg.Loading");
								AddImage(e.FilePath);
							}
							else
							{
								maxNumberExceeded = true;
							}

							if (maxNumberExceeded || !e.HasMoreFiles)
							{
								if (wait != null)
								{ 
									wait.Dispose();
									wait = null;
								}
								// Unsubscribing here stops a later attach from also running this
								// handler, which holds the older wait and flag.
								DocService.DocumentReady -= new EventHandler<DocumentReadyEventArgs>(docReadyHandler);
								if (maxNumberExceeded)
								{
									Form.SayLocalizedText("MaxCountExceeded");
								}
							}

						};
						DocService.DocumentReady += new EventHandler<Renvaren.UI.DocumentReadyEventArgs>(docReadyHandler);
						// Success is reported as soon as the action starts; the images reach the
						// page later through addImage.
						DocService.ExecuteAction(docAction);
						successCallback(string.Empty);
					}
					else
						failureCallback("Document service not available.");
				}, Localization.Get("Cmd.Attach"), false, cancel, buttons.ToArray());
			}
			else
				failureCallback("No document action available.");
		}

		void AddImage(string filePath)
		{
			if (!string.IsNullOrEmpty(filePath))
			{
				bool isImage = IsImage(filePath);
				if (isImage)
				{
					// A limit of zero or less means no bound on that side; for example, width 800
					// and height 0 resize with 800 x int.MaxValue, so only the width constrains.
					if (MaxImageWidth > 0 || MaxImageHeight > 0)
					{
						int maxW = MaxImageWidth > 0 ? MaxImageWidth : int.MaxValue;
						int maxH = MaxImageHeight > 0 ? MaxImageHeight : int.MaxValue;
						DocService.ResizeImage(filePath, maxW, maxH, 0.9f);
					}
				}
				using (var fs = Configuration.Instance.OpenFile(filePath, FileMode.Open))
				{
					// Images are never rejected by size. A 3000-byte file counts as 2 KB under
					// integer division, so with MaxFileSize 2 it passes.
					if (!isImage && MaxFileSize > 0 && fs.Length/1024 > MaxFileSize)
					{
						Form.SayLocalizedText("MaxFileSizeExceeded");
						return;
					}

					// The whole file is read into memory; the same base64 string goes to the
					// create delegate and into the binary content property.
					byte[] body = new byte[fs.Length];
					fs.Read(body, 0, body.Length);
					string content = Convert.ToBase64String(body);
					string fileName = Path.GetFileName(filePath);
					DynamicEntity image = OnCreateImageFn?.Invoke(fileName, content);
					image.TrySetValue(AttachmentModel.BinaryContentPropertyName, content);
					ImageList.Add(image);
					// Pushes the new entity to the page, so it appears without the config being
					// reloaded.
					var bridge = m_web.View.CreateJavascriptBridge();
					bridge.InvokeScript($"addImage({Json.Stringify(image)})");
				}
			}
		}
		/// <summary>
		/// Decides by the extension only, not by the file contents.
		/// </summary>
		static bool IsImage(string filePath)
		{
			string ext = Path.GetExtension(filePath).ToUpperInvariant();
			return ImageExtensions.Contains(ext);
		}

		[JavascriptCallback("editImage")]
		void OnEditImage(string request, Action<string> successCallback, Action<string> failureCallback)
		{
			// The wait is disposed right after the dialog is invoked. Success reaches the page
			// only when the dialog calls the action passed to it, and an unparsable or unknown id
			// calls neither callback.
			IDisposable wait = m_web.View.Form.ShowLocalizedWait("Msg.Loading");
			Guid imageId;
			if (Guid.TryParse(request, out imageId))
			{
				var image = ImageList.FirstOrDefault(i => i.Id.Equals(imageId));
				if (image != null)
				{
					try
					{
						OnShowEditDialogFn?.Invoke(image, () => successCallback(Json.Stringify(image)));
					}
					catch (Exception ex)
					{
						failureCallback(ex.Message);
					}
				}
			}
			wait.Dispose();
		}

		[JavascriptCallback("changeImageIndex")]
		void OnChangeImageIndex(string request, Action<string> successCallback, Action<string> failureCallback)
		{
			try
			{
				var reqJson = System.Json.JsonValue.Parse(request);
				// The request is JSON with oldIndex and newIndex. The entry is removed and then
				// inserted, so moving index 0 to 2 in [A,B,C] gives [B,C,A].
				var image = ImageList[(int)reqJson["oldIndex"]];
				ImageList.RemoveAt((int)reqJson["oldIndex"]);
				ImageList.Insert((int)reqJson["newIndex"], image);
				// Every display name is renumbered to its new position; for example, "Roof$0" at
				// position 2 becomes "Roof$2", and a name without a suffix gains one.
				for (int i = 0; i < ImageList.Count; i++)
				{ 
					var img = ImageList[i];
					if (img.TryGetValue(AttachmentModel.DisplayName, out var o))
					{
						if (o is string imgName)
						{
							imgName = StripImageNameSortSuffix(imgName, out var index);
							var imageName = CreateImageNameSortSuffix(imgName, i);
							img.TrySetValue(AttachmentModel.DisplayName, imageName);
						}
					}
				}
				// The caller is notified only after the whole list has been renamed.
				OnImageSort();
				successCallback(string.Empty);
			}
			catch (Exception ex)
			{
				failureCallback(ex.Message);
			}
		}

		/// <summary>
		/// Splits at the last "$" and strips only when the rest parses as an integer: "a$b$4" gives
		/// "a$b" and 4, while "a$x", null and empty come back unchanged with index -1.
		/// </summary>
		internal static string StripImageNameSortSuffix(string imageName, out int index)
		{
			if (!string.IsNullOrEmpty(imageName))
			{
				var i = imageName.LastIndexOf(IMAGE_NAME_SORT_SUFFIX);
				if(i!= -1)
				{
					if (int.TryParse(imageName.Substring(i + 1), out index))
					{
						return imageName.Substring(0, i);
					}
				}
			}
			index = -1;
			return imageName;
		}

		/// <summary>
		/// With the defaults this returns "$0".
		/// </summary>
		internal static string CreateImageNameSortSuffix(string imageName = "", int index = 0)
		{
			return $"{imageName}{IMAGE_NAME_SORT_SUFFIX}{index}"; 
		}

		/// <summary>
		/// Sort and delete modes exclude each other: each one turns the other off in the page and
		/// resets the other's command to its "enable" state.
		/// </summary>
		void OnEnableSortMode(bool enable)
		{
			var js = m_web.View.CreateJavascriptBridge();
			var enableSort = enable ? "true" : "false";
			Controllers.WebController.RaiseGlobalEvent("enableSortMode", enableSort);
			Controllers.WebController.RaiseGlobalEvent("enableDeleteMode", "false");
			if (enable)
			{
				Form.SecondaryCommand = Command.Create(this, "Done", f => f.OnEnableSortMode(false));
			}
			else
			{
				Form.SecondaryCommand = Command.Create(this, "Sort", f => f.OnEnableSortMode(true));
			}
			Form.PrimaryCommand = Command.Create(this, "Delete", f => f.OnEnableDeleteMode(true));
		}
		void OnEnableDeleteMode(bool enable)
		{
			var js = m_web.View.CreateJavascriptBridge();
			var enableDelete = enable ? "true" : "false";
			Controllers.WebController.RaiseGlobalEvent("enableDeleteMode", enableDelete);
			Controllers.WebController.RaiseGlobalEvent("enableSortMode", "false");
			if (enable)
			{
				Form.PrimaryCommand = Command.Create(this, "Done", f => f.OnEnableDeleteMode(false));
			}
			else
			{
				Form.PrimaryCommand = Command.Create(this, "Delete", f => f.OnEnableDeleteMode(true));
			}
			Form.SecondaryCommand = Command.Create(this, "Sort", f => f.OnEnableSortMode(true));
		}

		[JavascriptCallback("deleteImage")]
		void OnDeleteImage(string request, Action<string> successCallback, Action<string> failureCallback)
		{
			// The caller's delete delegate runs first; if it throws, the entity stays in ImageList
			// and the exception message goes to failureCallback.
			IDisposable wait = m_web.View.Form.ShowLocalizedWait("Msg.Removing");
			Guid imageId;
			if (Guid.TryParse(request, out imageId))
			{
				var image = ImageList.FirstOrDefault(i => i.Id.Equals(imageId));
				if (image != null)
				{
					try
					{
						OnDeleteImageFn?.Invoke(image);
						ImageList.Remove(image);
						successCallback(string.Empty);
					}
					catch (Exception ex)
					{
						failureCallback(ex.Message);
					}
				}
			}
			wait.Dispose();
		}

		[JavascriptCallback("loadImage")]
		void OnLoadImage(string request, Action<string> successCallback, Action<string> failureCallback)
		{
			try
			{
				var config = Configuration.Instance;
				Guid imageId;
				// A bad id or a missing blob under the attachment entity name returns an empty
				// success rather than a failure.
				if (Guid.TryParse(request, out imageId) && BlobStore.Exists(config, AttachmentModel.EntityName, imageId))
				{
					using (var stream = BlobStore.OpenRead(config, AttachmentModel.EntityName, imageId))
					{
						var buffer = new MemoryStream();
						stream.CopyTo(buffer);
						var base64 = Convert.ToBase64String(buffer.ToArray());
						// The base64 text is JSON-stringified, so the page receives a quoted
						// string.
						successCallback(Json.Stringify(base64));
					}
				}
				else
					successCallback(string.Empty);
			}
			catch (Exception ex)
			{
				failureCallback(ex.Message);
			}
		}
	}
}
