/*
 * Provides two attachment forms: a note form that gives new notes a default subject, and an email
 * attachment form. The email attachment form can use a built-in configuration instead of a file
 * and defaults its commands to Delete. In direct edit it limits its controller to the blob store.
 * On save it decides whether the attachment stays local or is flagged for the server.
 */
using MobileCrm.Data;
using MobileCrm.Data.Integration;
using MobileCrm.Model;
using Renvaren.UI;
using System;
using System.Collections.Generic;
using System.IO;

namespace MobileCrm.Controllers.Common
{
	public class NoteForm : AttchmentForm<Annotation>
	{
		protected override void Load(Dictionary<string, object> options)
		{
			// Only new notes opened outside direct edit get the default subject, set before base
			// loading runs; format "g" is the short date and short time of the current culture.
			if (EntityInstance.IsNew && !this.IsDirectEdit)
			{
				var format = "g";
				EntityInstance.TrySetValue("subject", "Note created on " + DateTime.Now.ToString(format));
			}
			base.Load(options);
		}

		public void HideInfo()
		{
			this.DetailViews[0].SetVisible(false);
		}
	}

	public class EmailAttachmentForm : EmailAttachmentForm<DynamicEntity, Email>
	{
	}

	public class EmailAttachmentForm<TEntity, TEmailEntity> : AttchmentForm<TEntity> where TEntity : DynamicEntity where TEmailEntity : DynamicEntity, IEmailEntity
	{
		private const string FallbackConfig =
			"V2\r\n" +      //version
			"Q;\r\n" + //Query
			"X;activitymimeattachment\r\n";

		protected override TextReader OpenConfiguration()
		{
			// The built-in configuration is used only when a customization directory is set and
			// the form has no configuration path.
			if (!String.IsNullOrEmpty(Configuration.Instance.CustomizationDirectory) && String.IsNullOrEmpty(this.ConfigPath))
				return new StringReader(GetFallbackConfig());
			else
				return base.OpenConfiguration();
		}

		protected override DynamicEntity GetEntity(IReference entity, Relationship relationship, Dictionary<string, object> options)
		{
			var res = base.GetEntity(entity, relationship, options);

			m_controller.UseBlobStoreOnly = IsDirectEdit;

			return res;
		}

		protected override void SetupDirectEdit(IReference entity, Relationship relationship, Dictionary<string, object> options)
		{
			ParentLookupName = null;
			if (entity is DynamicEntity parent)
				ParentLookupName = Metadata.GetAttachmentParentProperty(parent.Meta);
		}

		protected override void InitializeCommand(string configuration)
		{
			// With no configuration given, the form offers just a Delete command.
			if (configuration == null)
				configuration = "Delete||";
			base.InitializeCommand(configuration);
		}

		protected override void Initialize()
		{
			base.Initialize();

			m_controller.ShowActionsInEmptyView = true;
			this.MaximizeView("Attachment", true);
		}

		protected virtual string GetFallbackConfig()
		{
			return FallbackConfig;
		}
		/// <summary>
		/// Perform save actions required for email backend sync
		/// </summary>
		protected override void DirectSave()
		{
			var entity = EntityInstance;
			var parent = GetParentEntity(null) as IEmailEntity;
			// The attachment is left untracked if it exists only on the mail server and has no
			// local blob, or if its parent email is local only; otherwise it is marked dirty and
			// new for the server.
			if ((EmailService.IsAttachmentOnMailServerOnly(entity)
				&& !BlobStore.Exists(Configuration.Instance, entity.EntityName, entity.Id))
				|| (parent != null && parent.IsLocalEmailOnly))
				entity.IsTracked = false;
			else
			{
				entity.IsDirty = true;
				entity.IsNewForServer = true;
			}
			base.DirectSave();
		}
	}

}
