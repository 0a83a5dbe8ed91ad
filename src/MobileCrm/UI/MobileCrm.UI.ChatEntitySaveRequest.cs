/*
 * Queues a chat entity save with the online repository and, when run against a service, attaches
 * an optional file, optionally encrypts chat posts and sends the entity. An online save is then
 * repeated into the local database, and any failure in that step is swallowed so that it cannot
 * fail the request.
 */
using System;
using System.IO;
using MobileCrm.Data;
using MobileCrm.Data.Online;
using MobileCrm.Data.Offline;
using MobileCrm.Data.WebService;
using MobileCrm.UI.Controllers;

namespace MobileCrm.UI
{
	internal class ChatEntitySaveRequest : SaveRequest
	{
		public string AttachmentFile { get; set; }
		public bool EncryptText { get; set; }
		public Relationship AttachmentRelationship { get; set; }

		/// <summary>
		/// The wrapped callback reads this request's Exception property at the time the base
		/// request invokes Callback, not at construction.
		/// </summary>
		public ChatEntitySaveRequest(DynamicEntity entity, Action<Exception> callback, bool online = true)
		{
			if (online)
				entity.IsOnline = true;
			Entity = entity;
			if (callback != null)
				Callback = (r) => { callback(Exception); };
		}

		public void Execute()
		{
			OnlineRepository.AddRequest(this, true);
		}

		public override void Execute(ICrmService service)
		{
			if (Configuration.IsDataReadOnly)
				throw new Exception(Localization.Get("Alert.CantChatWhileSync"));

			var entity = (DynamicEntity)Entity;
			var isNew = entity.IsNew;
			if (!string.IsNullOrEmpty(AttachmentFile))
			{
				if (entity.IsOnline)
				{
					// Online entities carry the file inline as Base64 along with its byte length,
					// while offline ones store it through the document controller.
					using (var stream = File.OpenRead(AttachmentFile))
					{
						var buffer = new byte[stream.Length];
						stream.Read(buffer, 0, buffer.Length);
						entity[Metadata.BinaryContentProperty(entity.Meta)] = Convert.ToBase64String(buffer);
						entity[Metadata.GetFileSizeProperty(entity.Meta)] = buffer.Length;
					}
				}
				else
				{
					DocumentController.SaveDocumentBody(entity, AttachmentFile, !Configuration.Instance.Settings.UseDatabaseBlobStore, AttachmentRelationship);
				}
			}
			// Only renvaren_chatpost entities are encrypted, and only after the attachment is
			// attached.
			if (EncryptText && entity.EntityName == "renvaren_chatpost")
				ChatService.EncryptPost(entity);
			SendEntity(service, entity, false);
			// The flags are reset before the local save, and IsNew is restored from before the
			// server send, so the local copy is written as a dirty, untracked record.
			if (entity.IsOnline)
			{
				entity.IsNew = isNew;
				entity.IsLoaded = !isNew;
				entity.IsOnline = false;
				entity.IsTracked = false;
				entity.IsDirty = true;
				try
				{
					if (!string.IsNullOrEmpty(AttachmentFile))
					{
						DocumentController.SaveDocumentBody(entity, AttachmentFile, !Configuration.Instance.Settings.UseDatabaseBlobStore, AttachmentRelationship);
					}
					using (var service2 = new DatabaseService())
						SendEntity(service2, entity, false);
				}
				catch
				{
				}
			}
			m_operation = null;
		}
	}
}
