/*
 * Displays and edits one file column of a record through a temporary in-memory attachment entity,
 * so the standard attachment edit dialog can serve as the file viewer and editor. A click loads
 * the content from memory, the local blob cache or the server, puts it into that child entity and
 * opens the dialog. When the dialog clears, or when SetNewValue is called, the changes are copied
 * into the parent's file id and file name fields. The upload or delete is stored in
 * PostSaveHandler, and HandlePostSaveActionsAsync runs it after the parent record is saved.
 * UI-thread marshalling, busy indicators, messages and logging all go through the delegates passed
 * to the constructor.
 */
using Renvaren.Common;
using Renvaren.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MobileCrm.Data;
using MobileCrm.Data.WebService;

namespace MobileCrm.UI
{
	public class FileTypeLinkItemHandler : IDetailViewItemDelegate
	{
		private readonly Action<string> _sayTextDelegate;
		private readonly Action<string> _logDelegate;
		private readonly Func<MobileCrm.Data.DynamicEntity> _getEntityDelegate;
		private readonly Action<Action<object>> _invokeOnUiThreadDelegate;
		private readonly Func<string, IDisposable> _showPleaseWaitDelegate;
		private readonly Configuration _config;

		private readonly string _fileIdField;
		private readonly string _fileNameField;
		/// <summary>
		/// Id of the in-memory attachment child created by GetFakeAttachmentEntity; it is used to
		/// find that same child again in the parent's children collection on later clicks and when
		/// the dialog clears.
		/// </summary>
		private Guid _fakeAttachmentEntityId;

		/// <summary>
		/// Deferred upload or delete work set by HandleUpdatedFakeAttachmentEntity;
		/// HandlePostSaveActionsAsync collects it, resets it to null and runs it once the parent
		/// record has been saved.
		/// </summary>
		internal Func<Task> PostSaveHandler;

		public FileTypeLinkItemHandler(string fileId, Configuration config,
			Func<MobileCrm.Data.DynamicEntity> getEntityDelegate, Action<string> sayTextDelegate, Action<string> logDelegate,
			Func<string, IDisposable> showPleaseWaitDelegate, Action<Action<object>> invokeOnUiThreadDelegate)
		{
			_fileIdField = fileId;
			_fileNameField = MobileCrm.Data.Metadata.GetDynamicsFileNameField(fileId);
			_getEntityDelegate = getEntityDelegate;
			_sayTextDelegate = sayTextDelegate;
			_logDelegate = logDelegate;
			_showPleaseWaitDelegate = showPleaseWaitDelegate;
			_invokeOnUiThreadDelegate = invokeOnUiThreadDelegate;
			_config = config;
		}

		public string FormatValue(object value)
		{
			var parentRecord = _getEntityDelegate?.Invoke();
			if (parentRecord == null)
				return "";

			if (!IsFileEmpty(parentRecord))
			{
				string fileName = GetFileName(parentRecord);
				if (string.IsNullOrEmpty(fileName))
				{
					// Fallback order: stored file name, then the displayed value, then the file id
					// as text; for example, with no name and a null value this shows the Guid.
					fileName = value?.ToString() ?? GetFileId(parentRecord)?.ToString();
				}
				return !string.IsNullOrEmpty(fileName) ? fileName : Localization.Get("Msg.Unknown");
			}
			else
				return Localization.Get(CanModifyFileContent(parentRecord) ? "Link.ClickToSelect" : "Msg.Empty");
		}

		public void OnClick(object value, bool textClick)
		{
			DynamicEntity parentRecord = null;
			try
			{
				// Reports MISSING_ATT_MODEL or MISSING_PARENT to the user itself, so the caller
				// only needs to stop.
				if (!GetParentRecordAndAttachmentModel(out var attModel, out parentRecord))
					return;

				// Created even for an empty file, so the dialog always has a child entity to edit
				// and the Cleared handler can find it again by _fakeAttachmentEntityId.
				var fakeAttachmentEntity = GetFakeAttachmentEntity(attModel, parentRecord, createNewIfMissing: true);

				if (IsFileEmpty(parentRecord))  // --> parentRecord.GetValue<Guid?>(_fileIdField) == null
				{
					if (CanModifyFileContent(parentRecord))
						ShowAttachmentForm(fakeAttachmentEntity, attModel, parentRecord, Array.Empty<byte>());
				}
				else
				{
					if (!IsFileNameEnabled(parentRecord))
					{
						_sayTextDelegate.Invoke("Cannot open file because the field '" + _fileNameField + "' is not enabled in the app project.");
						return;
					}

					if (!string.IsNullOrEmpty(fakeAttachmentEntity.TryGetValue<string>(attModel.BinaryContentPropertyName))) // --> file content alaready downloaded in fake entity (we are holding it in memory).
					{
						ShowAttachmentForm(fakeAttachmentEntity, attModel, parentRecord);
						return;
					}

					// Offline records read and write the blob cache; online records always
					// download and never touch the cache here.
					bool useLocalCache = !parentRecord.IsOnline;
					if (useLocalCache)
					{
						// Handle the offline scenario where the record is intended to be processed in offline mode (created in offline mode or downloaded for offline usage).
						byte[] binaryContent = TryLoadContentFromCache(parentRecord); // --> try to read binary content from local cache (BlobStore).
						if (binaryContent != null)
						{
							ShowAttachmentForm(fakeAttachmentEntity, attModel, parentRecord, binaryContent);
							return;
						}
					}

					// Need to download the content from the server.
					var pleaseWaitHandle = _showPleaseWaitDelegate.Invoke("Downloading");
					// The download runs off the UI thread; the continuation marshals back through
					// the UI delegate before it disposes the busy indicator or opens the dialog,
					// because both touch UI objects.
					Task.Run(() => DownloadContentFromServer(_config, parentRecord))
						.ContinueWith(task =>
						{
							_invokeOnUiThreadDelegate.Invoke(_ =>
							{
								try
								{
									pleaseWaitHandle?.Dispose();
									if (task.IsFaulted)
									{
										OnClickError(task.Exception, parentRecord);
										return;
									}
									byte[] binaryContent = task.Result;
									// Caches the downloaded content only for offline records, so
									// the next click is served by TryLoadContentFromCache without
									// another download.
									if (useLocalCache)
										SaveContentToCache(parentRecord, binaryContent);
									ShowAttachmentForm(fakeAttachmentEntity, attModel, parentRecord, binaryContent);
								}
								catch (Exception ex)
								{
									OnClickError(ex, parentRecord);
								}
							});
						});
				}
			}
			catch (Exception ex)
			{
				OnClickError(ex, parentRecord);
			}
		}

		private void OnClickError(Exception ex, DynamicEntity parent)
		{
			// Uses the innermost exception so that an AggregateException from the task yields the
			// server exception's own message and Data.
			var exceptionToHandle = ex.GetBaseException();
			// FormatValue(null) supplies the file name, or the unknown text, for the user message.
			exceptionToHandle.Data["RenvarenUserMessage"] = Localization.Format("Alert.FileType.DownloadFailed", FormatValue(null));
			ShowAndLogError(GetUserErrorMessageFromServerException(exceptionToHandle), exceptionToHandle);
		}

		private bool GetParentRecordAndAttachmentModel(out AttachmentModel attModel, out DynamicEntity parentRecord)
		{
			attModel = GetFakeAttachmentModel();
			parentRecord = _getEntityDelegate?.Invoke();
			string errorMessage = string.Empty;
			if (attModel == null)
				errorMessage = "MISSING_ATT_MODEL";
			else if (parentRecord == null)
				errorMessage = "MISSING_PARENT";

			if (!string.IsNullOrEmpty(errorMessage))
			{
				ShowAndLogError(Localization.Format("Alert.FileType.OperationFailed", errorMessage), null);
				return false;
			}
			return true;
		}

		private void ShowAttachmentForm(DynamicEntity fakeAttachmentEntity, AttachmentModel attModel, DynamicEntity parentRecord, byte[] newBinaryContent = null)
		{
			// Content loaded from the server, from the cache, or as an empty array for a new file
			// is not a user edit, so IsDirty is reset; only dialog changes then mark the entity
			// dirty for HandleUpdatedFakeAttachmentEntity.
			if (newBinaryContent != null)
			{
				fakeAttachmentEntity.TrySetValue(attModel.BinaryContentPropertyName, Convert.ToBase64String(newBinaryContent));
				fakeAttachmentEntity.IsDirty = false;
			}

			var formParams = new Dictionary<string, object>
			{
				{ "DirectEditParent", attModel.ParentPropertyName },
				{ "DirectEditShowDetails", false },
				{ "DisableEdit", !CanModifyFileContent(parentRecord) },
				{ "DirectUsingBlobStoreOnly", false},
				{ "CommandsMask", DocumentAction.Export | DocumentAction.SaveNew | DocumentAction.DetailClose }
			};

			var form = FormManager.Instance.ShowEditDialog(fakeAttachmentEntity, null, formParams);
			// The handler unsubscribes itself when it runs, so each dialog triggers the update
			// logic once.
			form.Cleared += OnAttachmentFormCleared;
		}

		private void OnAttachmentFormCleared(object sender, EventArgs e)
		{
			try
			{
				((BaseEntityForm)sender).Cleared -= OnAttachmentFormCleared;

				// The attachment is looked up without creating it; a null result means the user
				// deleted it in the dialog.
				if (!GetParentRecordAndAttachmentModel(out var attModel, out var parentRecord))
					return;

				var fakeAttachmentEntity = GetFakeAttachmentEntity(attModel, parentRecord, createNewIfMissing: false);
				HandleUpdatedFakeAttachmentEntity(fakeAttachmentEntity, parentRecord, attModel);
			}
			catch (Exception ex)
			{
				ShowAndLogError(Localization.Format("Alert.FileType.OperationFailed", ex.Message), ex);
			}
		}

		private bool HandleUpdatedFakeAttachmentEntity(DynamicEntity fakeAttachmentEntity, DynamicEntity parentRecord, AttachmentModel attModel)
		{
			if (fakeAttachmentEntity == null)
			{
				// File attachment was deleted --> Clear the content from parentEntity.
				var fileId = GetFileIdOrFail(parentRecord);
				// The file id is read before the fields are cleared below; after that,
				// GetFileIdOrFail would throw because the id field is empty.
				PostSaveHandler = () => Task.Run(() => DeleteContent(parentRecord, fileId));
				parentRecord.TrySetValue(_fileNameField, null);
				parentRecord.TrySetValue(_fileIdField, null);
				return true;
			}
			else if (fakeAttachmentEntity.IsDirty)
			{
				bool invalidContent = false;
				string content = null;

				int fileSize = fakeAttachmentEntity.TryGetValue<int>(attModel.FileSizePropertyName);  // -1 when never set or loaded from DB
				// The column maximum is scaled by 1000 and compared with the byte size; with no
				// maximum set, 32768 * 1000 = 32,768,000 bytes is the limit.
				double maxContentSize = parentRecord.Meta.FindProperty(_fileIdField).Maximum.GetValueOrDefault(32768) * 1000;
				if (fileSize > maxContentSize)
				{
					invalidContent = true; // size is in bytes but column length in characters
					_sayTextDelegate.Invoke(Localization.Get("Alert.MaxFileSizeExceeded"));
				}
				else
				{
					content = fakeAttachmentEntity.TryGetValue<string>(attModel.BinaryContentPropertyName);
					if (string.IsNullOrEmpty(content))
					{ 
						invalidContent = true; 
					}
				}

				if (invalidContent)
				{
					//rollback changes in pending entity
					fakeAttachmentEntity.TrySetValue(attModel.BinaryContentPropertyName, null);
					fakeAttachmentEntity.TrySetValue(attModel.FileNamePropertyName, null);
					return false;
				}

				// Returns false when the dialog made no change (not dirty), or when the content is
				// too large or empty; true means the parent fields were updated and an upload is
				// queued.
				string newFileName = fakeAttachmentEntity.TryGetValue<string>(attModel.FileNamePropertyName);
				// A fresh Guid is placed in the id field, which marks the field non-empty so that
				// IsFileEmpty and FormatValue treat a file as present before the upload runs.
				var newFileId = Guid.NewGuid();

				parentRecord.TrySetValue(_fileNameField, newFileName);
				parentRecord.TrySetValue(_fileIdField, newFileId);

				// Content stays base64 until the deferred save decodes it; the parent must be
				// saved first, and HandlePostSaveActionsAsync runs this work.
				PostSaveHandler = () => Task.Run(() => SaveContent(parentRecord, content, newFileName));
				// Cleared after the changes are copied, so a second Cleared event or a second call
				// does not queue the same upload again.
				fakeAttachmentEntity.IsDirty = false;
				return true;
			}
			return false;
		}

		private void SaveContent(DynamicEntity parentRecord, string content, string newFileName)
		{
			if (parentRecord.IsOnline)
			{
				UploadContentToServer(_config, parentRecord, newFileName, Convert.FromBase64String(content));
			}
			else
			{
				SaveContentToCache(parentRecord, Convert.FromBase64String(content));
			}
		}

		private void DeleteContent(DynamicEntity parentRecord, Guid fileId)
		{
			// The server delete depends on IsOnline, but the local blob is removed in both cases.
			if (parentRecord.IsOnline)
			{
				DeleteContentFromServer(_config, fileId);
			}
			DeleteContentFromCache(parentRecord);
		}

		public bool SetNewValue(string fileName, byte[] fileBinaryContent)
		{
			if (string.IsNullOrEmpty(fileName))
				throw new ArgumentException("The filename cannot be null or empty string.", nameof(fileName));
			if (fileBinaryContent == null)
				throw new ArgumentNullException(nameof(fileBinaryContent));

			if (!GetParentRecordAndAttachmentModel(out var attModel, out var parentRecord))
				return false;
			if (!IsFileNameEnabled(parentRecord))
			{
				throw new InvalidOperationException("Cannot set the new file '" + fileName + "' to field '" + _fileIdField + "' because the field '" + _fileNameField + "' is not enabled in the app project.");
			}

			// Fills the same in-memory attachment the dialog uses, so a dialog opened later shows
			// the new file without a download.
			var fakeAttachmentEntity = GetFakeAttachmentEntity(attModel, parentRecord, createNewIfMissing: true);
			fakeAttachmentEntity.TrySetValue(attModel.BinaryContentPropertyName, Convert.ToBase64String(fileBinaryContent));
			fakeAttachmentEntity.TrySetValue(attModel.FileNamePropertyName, fileName);
			fakeAttachmentEntity.TrySetValue(attModel.FileSizePropertyName, fileBinaryContent.Length);
			
			// Relies on the entity being dirty after the three TrySetValue calls; otherwise
			// nothing is applied and the result is false.
			return HandleUpdatedFakeAttachmentEntity(fakeAttachmentEntity, parentRecord, attModel);
		}

		public bool CanModifyFileContent(DynamicEntity parent)
		{
			if (!IsFileNameEnabled(parent))
				return false;

			var fileIdProp = parent?.Meta?.FindProperty(_fileIdField);
			// The file name field must be readable, and the file id field must allow create on a
			// new record or update on an existing one.
			return (fileIdProp != null && ((parent.IsNew && fileIdProp.CanCreate()) || (!parent.IsNew && fileIdProp.CanUpdate())));
		}

		#region Model bound methods

		private static AttachmentModel GetFakeAttachmentModel()
		{
			var defAttEntityMeta = Metadata.GetDefaultAttachmentEntity();
			if (defAttEntityMeta != null)
			{
				return new AttachmentModel(defAttEntityMeta);
			}
			return null;
		}

		// For create (new attachment) or update (continue editing of existing)
		private DynamicEntity GetFakeAttachmentEntity(AttachmentModel attModel, DynamicEntity parentRecord, bool createNewIfMissing)
		{
			string attChildRelation = attModel.ParentRelationship;
			var attChildren = parentRecord.GetChildrenCollection(attChildRelation);

			// Only the child whose id matches _fakeAttachmentEntityId counts; other attachments in
			// the relationship are ignored.
			var retVal = attChildren?.FirstOrDefault(x => x.Id == _fakeAttachmentEntityId);
			if (retVal != null
				|| !createNewIfMissing)
			{
				return retVal;
			}

			if (attChildren == null)
			{
				attChildren = new DynamicEntityCollection();
				parentRecord.SetChildrenCollection(attChildren, attChildRelation, attModel.EntityName);
			}

			// The new child is linked to the parent and prefilled with the current file name so
			// that the dialog shows it.
			retVal = attModel.CreateNew(parentRecord, attChildren, true);
			retVal.TrySetValue(attModel.ParentPropertyName, parentRecord);

			var fileName = GetFileName(parentRecord);
			if (!string.IsNullOrEmpty(fileName))
			{
				retVal.TrySetValue(attModel.FileNamePropertyName, fileName);
			}

			// IsDirty and IsTracked are turned off so that this helper entity does not count as a
			// user change and, by its flags, is not handled like a normal tracked attachment.
			retVal.IsDirty = false;
			retVal.IsTracked = false;
			attChildren.Add(retVal);
			_fakeAttachmentEntityId = retVal.Id;

			return retVal;
		}

		#endregion

		private void ShowAndLogError(string userMessage, Exception sourceException)
		{
			if (sourceException != null)
				_logDelegate.Invoke(userMessage + "\n" + sourceException.ExceptionToString());
			else
				_logDelegate.Invoke(userMessage);
			_sayTextDelegate.Invoke(userMessage);
		}

		internal static bool HandlePostSaveActionsAsync(IEnumerable<IDetailItem> detailItems, 
			Func<string, IDisposable> showPleaseWaitDelegate, Action<Action<object>> invokeOnUiThreadDelegate,
			Action<string> sayTextDelegate, Action continueWith)
		{
			// Only link items whose handler is a FileTypeLinkItemHandler with pending work are
			// included; each handler's action is copied and then cleared, so a later save does not
			// run it twice.
			var pendingHandlers = detailItems.OfType<IDetailItemLink>().Select(i => i.Handler)
				.OfType<FileTypeLinkItemHandler>().Where(h => h.PostSaveHandler != null).ToArray();
			var postSaveActions = pendingHandlers.Select(h => h.PostSaveHandler).ToArray();
			foreach (var h in pendingHandlers)
				h.PostSaveHandler = null;

			// Returns false when there is nothing to run; in that case continueWith is not invoked
			// here, so the caller continues itself.
			if (postSaveActions.Length > 0)
			{
				var pleaseWait = showPleaseWaitDelegate.Invoke("Uploading");

				Task.Run(() =>
				{
					List<Task> tasks = new List<Task>(postSaveActions.Length);
					List<Exception> exceptions = new List<Exception>();
					try
					{
						foreach (var action in postSaveActions)
							tasks.Add(action.Invoke());
						// WaitAll collects every task failure into one AggregateException, whose
						// inner exceptions are reported one by one.
						Task.WaitAll(tasks.ToArray());
					}
					catch (AggregateException x)
					{
						exceptions.AddRange(x.InnerExceptions);
						return;
					}
					catch (Exception ex)
					{
						exceptions.Add(ex); // log it and show
						return;
					}
					finally
					{
						// The finally block runs after success as well as after either catch and
						// its return, so the busy indicator is always disposed and continueWith
						// always runs on the UI thread.
						invokeOnUiThreadDelegate.Invoke(_ =>
						{
							pleaseWait?.Dispose();
							foreach (var ex in exceptions)
							{
								var errorMessage = GetUserErrorMessageFromServerException(ex);

								FormExtensions.Log(errorMessage + "\n" + ex.ExceptionToString());
								sayTextDelegate.Invoke(errorMessage);
							}
							continueWith.Invoke();
						});
					}
				});
				return true;
			}
			return false;
		}

		private static string GetUserErrorMessageFromServerException(Exception ex)
		{
			// Uses the message stored under "RenvarenUserMessage" by upload, delete or download
			// failures, or an empty string.
			var messageFirstPart = ex.Data.Contains("RenvarenUserMessage") ? ex.Data["RenvarenUserMessage"] : "";
			if (ex is System.Net.HttpException httpEx)
			{
				try
				{
					Dictionary<string, object> rawResult = JsonParser.ParseAsDictionary(httpEx.ResponseText);
					object errorRaw = null;
					// Expects a JSON body of the form {"error":{"message":"..."}}; any parse
					// failure falls through to the exception's own message.
					if (rawResult.TryGetValue("error", out errorRaw) && errorRaw is Dictionary<string, object> errorDict &&
						errorDict.TryGetValue("message", out object errorMessageRaw) && errorMessageRaw is string errorMessage &&
						!string.IsNullOrEmpty(errorMessage))
					{
						return string.Format("{0}{1}(Server error:'{2}')", messageFirstPart, Environment.NewLine, errorMessage);
					}
				}
				catch {}
			}
			// Example: Data holds "Upload failed" and the message is "Timeout", so the result is
			// "Upload failed", then a newline, then "(Timeout)".
			return string.Format("{0}{1}({2})", messageFirstPart, Environment.NewLine, ex.Message);
		}

		#region Attachment model utilities

		private Guid? GetFileId(DynamicEntity parentRecord) => parentRecord.TryGetValue<Guid?>(_fileIdField);

		private Guid GetFileIdOrFail(DynamicEntity parentRecord)
		{
			if (!(GetFileId(parentRecord) is Guid attErpId))
				throw new InvalidOperationException("File field must not be empty to perform the operation.");
			return attErpId;
		}

		private bool IsFileEmpty(DynamicEntity parentRecord) => GetFileId(parentRecord) == null;

		private string GetFileName(DynamicEntity parentRecord) => parentRecord.TryGetValue<string>(_fileNameField);

		/// <summary>
		/// A file name field that is missing from the metadata counts as not enabled.
		/// </summary>
		private bool IsFileNameEnabled(DynamicEntity parentRecord) => parentRecord.Meta.FindProperty(_fileNameField)?.CanRead() ?? false;

		protected virtual byte[] TryLoadContentFromCache(DynamicEntity parentRecord)
		{
			return BlobStore.ReadFileBlob(_config, parentRecord.EntityName, _fileIdField, parentRecord.Id);
		}

		protected virtual void SaveContentToCache(DynamicEntity parentRecord, byte[] binaryContent)
		{
			BlobStore.CreateFileBlob(_config, parentRecord.EntityName, _fileIdField, parentRecord.Id, binaryContent);
		}

		protected virtual void DeleteContentFromCache(DynamicEntity parentRecord)
		{
			BlobStore.DeleteFileBlob(_config, parentRecord.EntityName, _fileIdField, parentRecord.Id);
		}

		protected virtual byte[] DownloadContentFromServer(Configuration config, IReference parentRecord)
		{
			using (var crmService = ConnectCrmService(config))
			{
				return crmService.DownloadFileColumnContent(parentRecord, _fileIdField);
			}
		}

		protected virtual void UploadContentToServer(Configuration config, IReference parentRecord, string fileName, byte[] binaryContent)
		{
			using (var crmService = ConnectCrmService(config))
			{
				try
				{
					crmService.UploadFileColumnContent(parentRecord, _fileIdField, fileName, binaryContent);
				}
				catch (Exception ex)
				{
					ex.Data["RenvarenUserMessage"] = Localization.Format("Alert.FileType.UploadFailed", fileName);
					throw;
				}
			}
		}

		protected virtual void DeleteContentFromServer(Configuration config, Guid fileId)
		{
			using (var crmService = ConnectCrmService(config))
			{
				try
				{
					crmService.DeleteFileColumnContent(fileId);
				}
				catch (Exception ex)
				{
					ex.Data["RenvarenUserMessage"] = Localization.Format("Alert.FileType.DeleteFailed", fileId.ToString());
					throw;
				}
			}
		}

		private ICrmService3 ConnectCrmService(Configuration config)
		{
			return (ICrmService3)CrmServiceFactory.Connect(config.Settings, (message, param) =>
			{
				// The log callback formats the message with the parameter only when one is given.
				_logDelegate.Invoke(param == null ? message : string.Format(message, param));
			});
		}

		#endregion
	}
}
