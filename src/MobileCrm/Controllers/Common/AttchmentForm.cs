using System;
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Util;

namespace MobileCrm.Controllers.Common
{
	/// <summary>
	/// Attachment form (notes, e-mail attachments, documents) that can also edit an attachment
	/// held in its parent's children collection ("direct edit"): such an attachment is saved into
	/// that collection and stored together with the parent.
	/// </summary>
	public class AttchmentForm<TEntity> : AttachmentForm<TEntity> where TEntity : DynamicEntity
	{
		/// <summary>
		/// True when the attachment is edited inside its parent's children collection.
		/// </summary>
		protected bool IsDirectEdit { get; set; }

		/// <summary>
		/// Lookup from the attachment to its parent; with the attachment's entity name it keys the
		/// parent's children collection.
		/// </summary>
		protected string ParentLookupName { get; set; }

		protected virtual void SetupDirectEdit(IReference entity, Relationship relationship, Dictionary<string, object> options)
		{
			ParentLookupName = relationship != null ? relationship.SourceProperty : null;
		}

		protected DynamicEntity GetParentEntity(Relationship relationship)
		{
			relationship = relationship ?? Relationship;
			return relationship != null ? relationship.Target as DynamicEntity : null;
		}

		/// <summary>
		/// The parent's collection that holds the attachment, or null when it is stored on its own.
		/// </summary>
		protected DynamicEntityCollection GetChildrenCollection(DynamicEntity entity)
		{
			var parent = GetParentEntity(null);
			if (parent == null || string.IsNullOrEmpty(ParentLookupName))
				return null;
			return parent.GetChildrenCollection(entity.EntityName + "." + ParentLookupName);
		}

		protected override DynamicEntity GetEntity(IReference entity, Relationship relationship, Dictionary<string, object> options)
		{
			var result = base.GetEntity(entity, relationship, options);
			SetupDirectEdit(entity, relationship, options);
			if (GetChildrenCollection(result) != null)
				IsDirectEdit = true;
			return result;
		}

		protected override void Save(Action continueWith)
		{
			if (!IsDirectEdit)
			{
				base.Save(continueWith);
				return;
			}
			m_controller.Save();
			OnDocumentSaved();
			DirectSave();
			if (continueWith != null)
				continueWith();
		}

		/// <summary>
		/// Puts the edited attachment into the parent's children collection.
		/// </summary>
		protected virtual void DirectSave()
		{
			var entity = EntityInstance;
			var children = GetChildrenCollection(entity);
			if (children != null && !children.Contains(entity))
				children.Add(entity);
		}
	}
}
