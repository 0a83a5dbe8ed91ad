/*
 * Edits a SharePoint document record whose content is kept only in the attachment blob store, and
 * formats document rows for lists. Loading captures an optional document location. When a new
 * document is saved, its file name is normalised, names starting with image. or signature. get a
 * timestamp, and the record is added to that location. Saving with an empty attachment discards a
 * new record or deletes an existing one, and each delete first sets the document sync delete mark.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Renvaren.Controls.AdvancedList;
using MobileCrm.Controllers.Common;
using MobileCrm.Data;
using MobileCrm.Data.SharePoint;
using MobileCrm.UI;

namespace MobileCrm.Controllers.SharePoint
{
	public class DocumentForm : AttchmentForm<DynamicEntity>
	{
		private const string FallbackConfig = "V2\r\nQ;\r\nX;renvaren_sharepointdoc\r\n";
		private DocumentLocation m_documentLocation;

		protected override TextReader OpenConfiguration()
		{
			// The built-in configuration is used only when external configuration exists and no
			// config path is set.
			if(!string.IsNullOrEmpty(Configuration.Instance.ExternalConfiguration) && string.IsNullOrEmpty(ConfigPath))
				return new StringReader(FallbackConfig);

			return base.OpenConfiguration();
		}

		protected override void InitializeCommand(string configuration)
		{
			if(configuration == null)
				configuration = "Delete||";
			
			base.InitializeCommand(configuration);
		}

		protected override DynamicEntity GetEntity(IReference entity, Relationship relationship, Dictionary<string, object> options)
		{
			DynamicEntity resultEnt = null;
			if(entity == null)
			{
				// New records get the parent reference through the relationship's source property.
				resultEnt = m_repository.CreateNewInstance();
				if(relationship != null && relationship.Target != null)
					resultEnt.TrySetValue(relationship.SourceProperty, relationship.Target); // set the parent entity
			}
			else
			{
				resultEnt = m_repository.TryCopy(entity); // try from prefilled entity

				// Falls back to loading by id when no prefilled copy exists; an unknown id raises
				// InvalidEntityException.
				if(resultEnt == null) // load by id
				{
					resultEnt = m_repository.LoadInstanceById(entity.Id);
					if(resultEnt == null)
						throw new InvalidEntityException();
				}
			}

			SetupDirectEdit(entity, relationship, options);
			// Having a children collection forces direct editing, whatever SetupDirectEdit
			// decided.
			if(GetChildrenCollection(resultEnt) != null)
				IsDirectEdit = true;
			return resultEnt;
		}

		protected override void TrySave(bool willClose, Action continueWith)
		{
			if(m_controller.IsAttachmentEmpty)
			{
				// An empty attachment is never saved: a new record goes through
				// SaveAndClose(false) and an existing one is deleted.
				if(Entity.IsNew)
					SaveAndClose(false);
				else
					Delete();
				return;
			}

			base.TrySave(willClose, continueWith);
		}

		protected override void OnExecuteCommand(FormCommand command)
		{
			// The clear action is routed to Delete only when that command can run; otherwise the
			// base class handles it.
			if(command.Name == "DocAction.Clear" && CanExecuteCommandByName("Delete"))
			{
				ExecuteCommandByName("Delete");
				return;
			}

			base.OnExecuteCommand(command);
		}

		protected override void Delete()
		{
			DocumentSync.SetDeleteMark(Entity);
			base.Delete();
		}

		protected override void Load(Dictionary<string, object> options)
		{
			m_controller.ShowActionsInEmptyView = true;
			m_controller.UseBlobStoreOnly = true;
			m_documentLocation = GetOption<DocumentLocation>(options, "DocumentLocation", null);
			base.Load(options);
		}

		protected override void OnDocumentSaved()
		{
			if(Entity.IsNew && m_documentLocation != null)
			{
				string name = DocumentSync.NormalizeName(m_documentView.FileName);
				if(name != null)
				{
					// pos is the index of the dot after the prefix, so image.jpg becomes
					// image_yyyyMMdd_HHmmss.jpg in local time.
					int pos = -1;
					if(name.StartsWith("image.", StringComparison.OrdinalIgnoreCase))
						pos = 5;
					else if(name.StartsWith("signature.", StringComparison.OrdinalIgnoreCase))
						pos = 9;
					if(pos >= 0)
						name = name.Insert(pos, DateTime.Now.ToString("_yyyyMMdd_HHmmss"));
				}

				Entity["renvaren_filename"] = name;
				m_documentLocation.AddDocument(Entity);
			}
		}
	}

	public class DocumentListItem : DynamicEntity
	{
		public DocumentListItem()
			: base("renvaren_sharepointdoc")
		{}

		public string SourceName
		{
			// A missing source value is treated as 0.
			get { return DocumentLocation.GetSourceName(TryGetValue<int?>("renvaren_source") ?? 0); }
		}

		public string FileSize
		{
			get
			{
				var size = TryGetValue<int?>("renvaren_filesize");
				// A missing size yields an empty string rather than a formatted size.
				if(size != null)
					return NumberParser.PrintPrettySize(size.Value);
				return string.Empty;
			}
		}
	}
}
