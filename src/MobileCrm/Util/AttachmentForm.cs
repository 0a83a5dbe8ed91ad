/*
 * Extends the dynamic entity form with a document view and a DocumentController that together
 * manage an entity's binary attachment. Initialize creates both, so the other members depend on it
 * having run first. Load hands the entity and its parent reference to the controller, then may run
 * a start-up document action on the UI thread. Dirty state, editability, validation, saving,
 * clearing and closing each consult the controller alongside the base form. The controller's
 * CommandsChanged event rebuilds the document commands in the status command list.
 */
using MobileCrm.Data;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using Renvaren.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MobileCrm.Util
{
	public class AttachmentForm<TEntity> : DynamicEntityForm<TEntity> where TEntity : DynamicEntity
	{
		protected IDocumentView m_documentView;

		protected MobileCrm.UI.Controllers.DocumentController m_controller;
		/// <summary>
		/// The form is dirty when either the base form or the controller's attachment has changes;
		/// setting writes the same value to both, so clearing it also resets the attachment flag.
		/// </summary>
		protected override bool IsDirty
		{
			get
			{
				return base.IsDirty || m_controller.IsAttachmentDirty;
			}
			set
			{
				m_controller.IsAttachmentDirty = value;
				base.IsDirty = value;
			}
		}

		protected override void Initialize()
		{
			base.Initialize();

			var meta = Metadata.Entities[EntityName];
			BodyProperty = Metadata.BinaryContentProperty(meta);

			m_documentView = (IDocumentView)Form.CreateView(typeof(IDocumentView), "file", "File");
			AddViewToForm(m_documentView, new FlexiViewLayout(m_documentView, false, 0));

			m_documentView.InkTitle = Localization.Get("attachment");
			m_documentView.IsReadOnly = true;

			string sizeProp = string.Empty;
			string fileProp = string.Empty;
			string typeProp = string.Empty;

			// Takes the first property whose name ends with filename, filesize or mimetype; when
			// one is missing, its name stays empty for the controller.
			var fileNameProp = meta.Properties.FirstOrDefault((p) => p.Name.EndsWith("filename")); if (fileNameProp != null) fileProp = fileNameProp.Name;
			var fileSizeProp = meta.Properties.FirstOrDefault((p) => p.Name.EndsWith("filesize")); if (fileSizeProp != null) sizeProp = fileSizeProp.Name;
			var fileTypeProp = meta.Properties.FirstOrDefault((p) => p.Name.EndsWith("mimetype")); if (fileTypeProp != null) typeProp = fileTypeProp.Name;

			m_controller = new DocumentController(BodyProperty, fileProp, sizeProp, typeProp, m_documentView);
			m_controller.CommandsChanged += DocumentController_CommandsChanged;
		}

		private void DocumentController_CommandsChanged(object sender, EventArgs e)
		{
			// Earlier document commands are removed before the current ones are inserted, so
			// repeated events don't duplicate them. A missing isdocument value converts to false,
			// which leaves no document commands.
			if(m_statusCommand == null)
			{
				m_statusCommand = new List<FormCommand>();
			}
			else
			{
				m_statusCommand.RemoveAll((c) => DocumentController.IsDocCommand(c));
			}

			object val;
			Entity.TryGetValue("isdocument", out val);
			if (Convert.ToBoolean(val))
				m_statusCommand.InsertRange(0, m_controller.DocumentCommands);
			else
				m_statusCommand.RemoveAll(DocumentController.IsDocCommand);

			OnCanExecuteChanged();
			OnSelectedViewChanged();
		}

		protected override void Load(Dictionary<string, object> options)
		{
			// A mask of -1 means the option was not given, so the controller keeps its current
			// mask.
			var mask = GetOption(options, "CommandsMask", (DocumentAction)(-1));
			if (mask != (DocumentAction)(-1))
				m_controller.CommandsMask = mask;

			// A new record copies the parent reference's entity name into objecttypecode.
			var parent = Entity.TryGetValue<IReference>("objectid");
			if (Entity.IsNew && parent != null)
				Entity.TrySetValue("objecttypecode", parent.EntityName);

			// The controller receives the entity and parent before base.Load runs, and loads its
			// own state only afterwards.
			m_controller.Entity = Entity;
			m_controller.ParentEntity = parent;
			base.Load(options);
			m_controller.Load();

			var initAction = GetOption(options, "Command", DocumentAction.None);
			if (initAction != DocumentAction.None)
			{
				// if form does not require any (initAction) command, do nothing
				if (m_statusCommand != null && !m_statusCommand.Any(cmd => DocumentController.IsDocCommand(cmd) && cmd.IsEnabled && cmd.Param == (int)initAction))
					return;

				// The action runs through the form's UI-thread invoke, first switching to the
				// second view when the form has more than one.
				int timeout = 0;
				Form.InvokeOnUIThread((o) =>
				{
					IForm f = o as IForm;

					if (f.ViewCount > 1)
						f.SelectedViewIndex = 1;
					m_documentView.ExecuteAction(initAction);
				}, Form, timeout);
			}
		}

		protected override void OnEntityStateChanged()
		{
			base.OnEntityStateChanged();

			m_controller.IsEditable = CanEdit();

			// When the controller reports the attachment as not editable, the view is forced
			// read-only and the document commands are refreshed to match.
			if (!m_controller.IsAttachmentEditable)
			{
				m_documentView.IsReadOnly = true;
				m_controller.UpdateDocumentCommand();
			}
		}

		/// <summary>
		/// Editing is refused when subject equals adhoc. It is also refused when an existing
		/// record's objectid is a servicecall, a task, or a Reference whose meta name isn't
		/// additionalwork. Otherwise the base decision applies, including when subject is absent.
		/// Example: an existing record linked to a task returns false.
		/// </summary>
		protected override bool CanEdit()
		{
			object subject = string.Empty;
			object objectId = null;
			if (Entity.TryGetValue("subject", out subject))
			{
				Entity.TryGetValue("objectid", out objectId);
				if (subject != null && subject.ToString() == "adhoc")
				{
					return false;
				}
				// An existing record without an objectid value has no link to check.
				if(!Entity.IsNew && objectId != null)
				{
					if(objectId.GetType() == typeof(Model.servicecall) || objectId.GetType() == typeof(Model.task) || (objectId.GetType() == typeof(Reference) && ((Reference)objectId).Meta.Name != "additionalwork"))
					{
						return false;
					}
					return base.CanEdit();
				}
				else
				{
					return base.CanEdit();
				}
			}
			else
			{
				return base.CanEdit();
			}
		}

		public override bool CanClose()
		{
			// The form cannot close while a download is in progress.
			return !m_controller.IsDownloadInProgress && base.CanClose();
		}

		protected override void Clear()
		{
			m_controller.Clear();
			base.Clear();
		}

		// At this moment, we have attachment body saved in temporary store -> set Entity.Body to attachment body
		protected override void Save(System.Action continueWith)
		{
			m_controller.Save();

			OnDocumentSaved();
			base.Save(continueWith);
		}

		protected override void Validate(System.Action<bool> continueWith)
		{
			// For a document record with an empty attachment, this shows an alert and returns
			// without calling continueWith, so the save chain stops there.
			if (IsDocument && m_controller.IsAttachmentEmpty)
			{
				Form.SayText(Localization.Format("Alert.FmtFieldNotEmpty", Localization.Get("attachment")));
				return;
			}
			base.Validate(continueWith);
		}

		protected virtual void OnDocumentSaved()
		{ }

		protected override void OnExecuteCommand(FormCommand command)
		{
			// Commands the controller handles stop here; all others go to the base form.
			if (!m_controller.ExecuteCommand(command))
				base.OnExecuteCommand(command);
		}

		protected override bool CanExecuteCommand(FormCommand command)
		{
			// Document commands always report as executable here, and the controller decides what
			// they do when run.
			if (DocumentController.IsDocCommand(command))
				return true;
			else
				return base.CanExecuteCommand(command);
		}

		protected override void ExecuteSaveCommand()
		{
			SaveAndClose(NeedSave(true));
		}



		protected void OnDeleteCompleted()
		{
			// For offline entities whose blobs are kept outside the database, the stored blob is
			// deleted before the form closes without saving.
			if (!Entity.IsOnline)
			{
				var config = Configuration.Instance;
				if (!config.Settings.UseDatabaseBlobStore)
					BlobStore.Delete(config, Entity.EntityName, Entity.Id);
			}

			SaveAndClose(false);
		}

		protected override void OnSelectedViewChanged()
		{
			base.OnSelectedViewChanged();

			var command = PrimaryCommand;
			// On any view other than the document view, the primary command is hidden when the
			// document view has content or the entity is new.
			if (Form.SelectedView != m_documentView)
				if (!m_documentView.IsEmpty || Entity.IsNew)
					command = null;
			Form.PrimaryCommand = command;
		}

		protected bool IsDocument
		{
			get { return Entity != null && Entity.TryGetValue<bool>("isdocument"); }
		}

		/// <summary>
		/// This is the default body property name; Initialize replaces it with the binary content
		/// property from metadata.
		/// </summary>
		protected string BodyProperty = "documentbody";
	}
}
