/*
 * Binds one form item to a single attachment record of the form's entity, edits it through a
 * DocumentController and saves it together with the parent. Initialize parses the configuration,
 * picks the attachment model and builds m_document, so it must run before any other member that
 * touches m_document. Loading goes through OnLoadCompleted and LoadDocument, which creates a fresh
 * attachment record when none was found. Validate checks required statuses and the size limit, and
 * ValidateAsync flushes pending view edits. Save either writes a SharePoint document record
 * directly or places the record in a private child collection of the parent, which is saved with
 * it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.WebService;
using MobileCrm.Data.SharePoint;

namespace MobileCrm.UI.Controllers
{
	public class SignatureController : ViewController<IDocumentView>
	{
		#region Fields

		/// <summary>
		/// Null means no explicit override, so IsEditable falls back to the value held by
		/// m_document.
		/// </summary>
		private bool? m_isEditable;
		/// <summary>
		/// Default subject, replaced in Initialize by a non-empty second segment; used as the
		/// display-name value of new records and as the base of file names in Save and
		/// UpdateSharePointDocument.
		/// </summary>
		private string m_noteSubject = "mobilecrm_signature";
		private string m_viewLabel;

		/// <summary>
		/// Disposed by Clear when set; OnLoadCompleted resets it to null.
		/// </summary>
		private IDisposable m_handle;

		private DocumentController m_document;
		private AttachmentModel m_attachmentModel;
		/// <summary>
		/// The type name plus a fresh GUID makes the key unique per instance, so two such
		/// controllers on one parent entity keep separate child collections.
		/// </summary>
		private string ChildCollectionKey = "Private-" + typeof(SignatureController) + Guid.NewGuid();
		private string m_loadFetch;
		private bool m_saved = false;
		/// <summary>
		/// Set by a Save that stored an empty attachment, so the next Save re-initializes the
		/// record as new; LoadDocument clears it.
		/// </summary>
		private bool m_deleted = false;

		#endregion  //Fields

		#region Properties

		/// <summary>
		/// Parent status values for which an empty attachment fails Validate; stays null when the
		/// first configuration segment is empty.
		/// </summary>
		public List<int> RequiredStatusValues { get; set; }

		#endregion  //Properties

		#region Methods

		#region Configuration

		public override void Initialize(string configuration)
		{
			// Used when there is no configuration or its third segment is empty.
			DocumentAction cmdMask = DocumentAction.CapturePhoto;

			string noteSubject;
			// Configuration is "statuses|subject|commandMask|attachmentEntity"; missing segments
			// come back null from ElementAtOrDefault, e.g. "3;5|Approval" gives statuses 3 and 5,
			// subject "Approval", the default mask and a null entity name.
			if (!string.IsNullOrEmpty(configuration))
			{
				// Important: parameters retrieval order is relevant - don't change it!
				var parameters = configuration.Split('|');
				// Only the status segment is kept, so base.Initialize and the status parse below
				// never see the other segments.
				configuration = parameters[0];
				noteSubject = parameters.ElementAtOrDefault(1);
				string enableCmds = parameters.ElementAtOrDefault(2);
				string attachmentEntityName = parameters.ElementAtOrDefault(3);
				m_attachmentModel = Metadata.Models.GetAttachmentModel(attachmentEntityName, true);
				if (m_attachmentModel == null)
					throw new InvalidOperationException("Attachment entity " + attachmentEntityName + " is not enabled or no permission.");
				if (!string.IsNullOrEmpty(enableCmds))
					cmdMask = (DocumentAction)int.Parse(enableCmds);
			}
			else
			{
				noteSubject = null;
				m_attachmentModel = Metadata.Models.GetAttachmentModel(null, true);
			}
			if (!string.IsNullOrEmpty(noteSubject))
				m_noteSubject = noteSubject;

			base.Initialize(configuration);

			if (!string.IsNullOrEmpty(configuration))
			{
				// Statuses are semicolon-separated invariant integers, so "3;5" gives [3, 5] and a
				// trailing ";" throws FormatException; DelayLoad is switched off only when
				// statuses are configured.
				RequiredStatusValues = configuration.Split(';')
					.Select(x => int.Parse(x, System.Globalization.NumberFormatInfo.InvariantInfo)).ToList();
				DelayLoad = false;
			}
			m_loadFetch = string.Empty;

			// With an empty configuration m_attachmentModel is the default attachment model.
			m_document = new DocumentController(m_attachmentModel.BinaryContentPropertyName,
				m_attachmentModel.FileNamePropertyName, m_attachmentModel.FileSizePropertyName, m_attachmentModel.MimeTypePropertyName, View);
			// The handler is attached before the mask is assigned, so any CommandsChanged raised
			// by that assignment already reaches it.
			m_document.CommandsChanged += Document_CommandsChanged;
			m_document.CommandsMask = cmdMask;
		}

		public override IView CreateView(IForm form, string name, string label)
		{
			// Kept for the "field not empty" message built in Validate.
			m_viewLabel = label;
			return base.CreateView(form, name, label);
		}

		/// <summary>
		/// Rebuilds the form's primary command from the document's current command list, or removes
		/// it when the list is null or empty, then notifies listeners.
		/// </summary>
		private void Document_CommandsChanged(object sender, EventArgs e)
		{
			var cmds = m_document.DocumentCommands;
			if (cmds != null && cmds.Count > 0)
				PrimaryCommand = new FormCommandAdapter(Form, OnExecuteCommand, cmds.ToArray());
			else
				PrimaryCommand = null;
			OnCommandChanged();
		}

		public override bool IsDirty
		{
			get { return m_document.IsAttachmentDirty; }
			set { m_document.IsAttachmentDirty = value; }
		}

		public bool IsEditable
		{
			get { return m_isEditable ?? m_document.IsEditable; }
			set
			{
				// Comparing with the nullable field means the first assignment always applies, and
				// later repeats of the same value do nothing; commands are refreshed only once a
				// record is loaded.
				if (m_isEditable != value)
				{
					m_isEditable = value;
					m_document.IsEditable = value;
					if (m_document.Entity != null)
						m_document.SafeUpdateDocumentCommand();
				}
			}
		}

		public int CommandsMask
		{
			get { return (int) m_document.CommandsMask; }
			set
			{
				m_document.CommandsMask = (DocumentAction) value;
				if (m_document.Entity != null)
					m_document.SafeUpdateDocumentCommand();
			}
		}

		[JsonProperty]
		public string NoteSubject
		{
			get { return m_noteSubject; }
			set { m_noteSubject = value; }
		}

		[JsonProperty]
		public bool IsEmpty
		{
			get { return m_document.IsAttachmentEmpty; }
		}

		#endregion //Configuration

		#region ViewController Implementation

		/// <summary>
		/// On a load error the message is shown and entity stays null, so LoadDocument still builds
		/// a new empty record; when several records come back only the first is used.
		/// </summary>
		private bool OnLoadCompleted(List<DynamicEntity> entities, Exception loadException, bool completed)
		{
			DynamicEntity entity = null;
			if (loadException != null)
				View.Form.SayError(loadException);
			else if (entities != null && entities.Count > 0)
				entity = entities[0];
			LoadDocument(entity);
			m_handle = null;
			return true;
		}

		/// <summary>
		/// A null entity means no attachment exists yet: a new record is created under the parent,
		/// and for the SharePoint document entity it is only marked offline, while other entities
		/// get the parent link, the subject and the parent's entity name in objecttypecode.
		/// </summary>
		private void LoadDocument(DynamicEntity entity)
		{
			if (entity == null)
			{
				string entityName = Entity.EntityName;
				entity = m_attachmentModel.CreateNew(Entity, null, Entity.IsOnline);
				if (m_attachmentModel.EntityName == "renvaren_sharepointdoc")
					entity.IsOnline = false;
				else
				{
					m_attachmentModel.EnsureParentProperty(entity, Entity);
					string propSubject = m_attachmentModel.DisplayName;
					if (!string.IsNullOrEmpty(propSubject))
						entity.TrySetValue(propSubject, m_noteSubject);
					entity.TrySetValue("objecttypecode", entityName);
				}
			}
			// Parent and record must be assigned before Load, which works on them.
			m_document.ParentEntity = Entity;
			m_document.Entity = entity;
			m_document.Load();
			m_deleted = false;
		}

		/// <summary>
		/// Size example: with a 5000000 limit and a 6200000 file the message reads "6200KB allowed:
		/// 5000KB"; the division is by 1000 and truncates.
		/// </summary>
		public override string Validate(DynamicEntity entity)
		{
			if (RequiredStatusValues != null)
			{
				int status = entity.StatusValue;
				if (RequiredStatusValues.Contains(status) && m_document.IsAttachmentEmpty)
					return Localization.Format("Alert.FmtFieldNotEmpty", m_viewLabel);
			}
			if (!m_document.IsAttachmentEmpty)
			{
				int maxSize = Configuration.Instance.Settings.MaxUploadAttachmentSize;
				DocumentInfo info = View.DocumentInfo;
				if (info != null && info.FileSize > maxSize)
					return String.Format("The attachment is too large: {0}KB allowed: {1}KB", info.FileSize / 1000, maxSize / 1000);
			}
			return ValidateResultOK;
		}

		/// <summary>
		/// A view without async support, or a flush that finishes at once, yields OK; otherwise
		/// null tells the caller the result arrives later through validationError.
		/// </summary>
		public override string ValidateAsync(DynamicEntity entity, Action<string> validationError)
		{
			IDocumentViewAsync documentView = View as IDocumentViewAsync;
			if (documentView == null || documentView.FlushChangesAsync(validationError))
				return ValidateResultOK;
			return null; // async
		}

		public override void Save()
		{
			if (Entity == null || m_document.Entity == null)
				return;

			var attachmentEntity = m_document.Entity;
			bool emptyAttachment = m_document.IsAttachmentEmpty;
			// A record that is new and still empty has nothing to store, so the parent is left
			// untouched.
			if (emptyAttachment && attachmentEntity.IsNew)
				return; // was empty before and still is empty

			// A previous Save stored an empty attachment, so the record is re-initialized as new
			// before the new content is written; m_deleted then records whether this Save empties
			// it.
			if (m_deleted)
				attachmentEntity.InitializeNewEntity();
			m_deleted = emptyAttachment;

			m_saved = true;
			m_document.Save();

			// Runs after m_document.Save, and only for the default file names; subject "Approval"
			// with SaveSignatureAsImage on becomes "Approval.png", while "Approval.svg" is used as
			// is.
			var fileName = m_document.Entity_FileName;
			if ( !string.IsNullOrEmpty(m_noteSubject) && Configuration.Instance.Settings.IsConnectedToSalesforce &&
				(fileName == "Signature.svg" || fileName == "Signature.png"))
				m_document.Entity.TrySetValue(Metadata.GetFileNameProperty(m_document.Entity.Meta), m_noteSubject.EndsWith(".svg") || m_noteSubject.EndsWith(".png") ?
					m_noteSubject : m_noteSubject + (Configuration.Instance.Settings.SaveSignatureAsImage ? ".png" : ".svg"));

			// update the sharepoint document
			if (m_attachmentModel.EntityName == "renvaren_sharepointdoc")
			{
				if (emptyAttachment)
					DocumentSync.SetDeleteMark(attachmentEntity);
				else
					UpdateSharePointDocument(attachmentEntity);

				// The SharePoint record is deleted or deep-saved here directly, and the return
				// skips the child-collection handling below.
				if (Entity.IsOnline) // parent did not save the record (we received event)
				{
					if (emptyAttachment)
						attachmentEntity.Delete();
					else
						attachmentEntity.DeepSave();
					base.Save();
					return;
				}
			}

			// make sure the document is added to the child collection
			var docCollection = GetChildrenCollection();
			// The collection is marked dirty on each save; the Contains check keeps the record
			// from being added twice.
			docCollection.IsDirty = true;
			if (!docCollection.Contains(attachmentEntity))
				docCollection.Add(attachmentEntity);

			if (emptyAttachment)
				m_attachmentModel.RemoveEntityFromCollection(docCollection, attachmentEntity);
			// are we supposed to create a new version on save?
			else if (!m_document.IsAttachmentEmpty && m_document.IsAttachmentDirty && m_attachmentModel.IsNewVersionNeededForSave(m_document.Entity))
			{
				// we have to set the parent ... save does not do this automatically
				m_attachmentModel.EnsureParentProperty(attachmentEntity, Entity);

				// create new version
				var docNew = m_attachmentModel.CreateNewVersionInCollection(docCollection, attachmentEntity.Id);
				// Content of the new version is copied from the old record when it is empty or
				// equals the literal compared here.
				var content = docNew.TryGetValue<string>(m_attachmentModel.BinaryContentPropertyName);
				if (string.IsNullOrEmpty(content) || content == "UkVTQ082NA==")
					docNew.TrySetValue(m_attachmentModel.BinaryContentPropertyName, attachmentEntity.LoadBinaryContent());
				// Reloading makes m_document track the new version before it is saved.
				LoadDocument(docNew);
				m_document.Save();
			}
			base.Save();
		}

		/// <summary>
		/// Creates the private collection on first use and registers it on the parent under the
		/// per-instance key, typed with the attachment entity name.
		/// </summary>
		private DynamicEntityCollection GetChildrenCollection()
		{
			DynamicEntityCollection ret = Entity.GetChildrenCollection(ChildCollectionKey);
			if (ret == null)
			{
				ret = new DynamicEntityCollection();
				Entity.SetChildrenCollection(ret, ChildCollectionKey, m_attachmentModel.EntityName);
			}
			return ret;
		}

		private void UpdateSharePointDocument(DynamicEntity documentRecord)
		{
			string newName = m_noteSubject;
			// A subject without a dot takes the extension of the view's file name: "Approval" with
			// "sig.png" gives "Approval.png"; a name like ".png" has its dot at index 0 and adds
			// nothing.
			if (newName.IndexOf('.') < 0)
			{
				string currentName = View.FileName;
				if (!string.IsNullOrEmpty(currentName))
				{
					int i = currentName.LastIndexOf('.');
					if (i > 0)
						newName += currentName.Substring(i);
				}
			}
			documentRecord["renvaren_filename"] = newName;

			// add doc into to sync collection
			var syncLink = DocumentLocation.Find(Entity);
			// A sync link is created only for new records; if creation fails the error is logged
			// and the document is not added, and existing records without a link are skipped.
			if (syncLink == null) // sync link does not exists?
			{
				if (documentRecord.IsNew) // new signature: create sync link. Otherwise do not create new link
				{
					try
					{
						syncLink = DocumentLocation.Create(Entity);
					}
					catch (Exception ex)
					{
						ex.Log(); // report and hope that sync link will be ok at next sync
					}
					if (syncLink == null)
						return;
				}
				else
					return; // delete: no online mark
			}
			syncLink.AddDocument(documentRecord);
		}

		/// <summary>
		/// A still-pending handle is disposed before the document and base state are cleared.
		/// </summary>
		protected override void Clear()
		{
			if (m_handle != null)
			{
				m_handle.Dispose();
				m_handle = null;
			}
			m_document.Clear();
			base.Clear();
		}

		private void OnExecuteCommand(FormCommand command)
		{
			m_document.ExecuteCommand(command);
		}

		#endregion  //ViewController Implementation

		private IForm Form => View.Form;

		#endregion  //Methods
	}
}
