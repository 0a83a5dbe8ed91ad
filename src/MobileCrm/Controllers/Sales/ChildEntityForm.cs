using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.UI;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// Form of a child record (a line of an order, a task of a work order); the parent is the
	/// target of the relationship the form was opened with.
	/// </summary>
	public class ChildEntityForm<TEntity> : DynamicEntityForm<TEntity> where TEntity : DynamicEntity
	{
		protected DynamicEntity ParentEntity
		{
			get { return Relationship != null ? Relationship.Target as DynamicEntity : null; }
		}

		/// <summary>
		/// When set, the form edits the record it was given instead of a copy.
		/// </summary>
		public bool DirectEdit { get; set; }

		/// <summary>
		/// The caller's in-memory line (held in the parent's child collection) that the form's copy
		/// is saved back to; null when the form edits a stored record or the line itself.
		/// </summary>
		protected DynamicEntity m_original;

		protected override DynamicEntity GetEntity(IReference entity, Relationship relationship, Dictionary<string, object> options)
		{
			var parent = relationship != null ? relationship.Target as IEntityWithChildren<TEntity> : null;
			// A reload after a save passes a reference to the line: the parent's line of that id is shown again.
			var line = entity as TEntity;
			if (line == null && entity != null && parent != null)
				line = parent.DetailCollection.FirstOrDefault(l => l.Id == entity.Id);
			m_original = !DirectEdit && parent != null && line != null && parent.DetailCollection.Contains(line) ? line : null;
			return DirectEdit && line != null ? line : base.GetEntity(m_original ?? entity, relationship, options);
		}

		protected override void Save(Action continueWith)
		{
			if (m_original == null)
			{
				base.Save(continueWith);
				return;
			}
			// The parent saves its lines; the edited copy only goes back into the caller's line. Copy raises no
			// property change, so the parent's lines report the line as changed (its totals and lists follow).
			m_original.Copy(EntityInstance);
			var lines = ((IEntityWithChildren<TEntity>)ParentEntity).DetailCollection;
			lines.ResetItem(lines.IndexOf((TEntity)m_original));
			RaisePostSaveAsync(0, continueWith);
		}

		/// <summary>
		/// Disables the items of the properties that the metadata lets neither create nor update.
		/// </summary>
		protected void InitializeDetailViews(MetaEntity meta)
		{
			foreach (var item in DetailViews.DetailItems)
			{
				var prop = meta.FindProperty(item.Name);
				if (prop != null && prop.Permission != PropertyPermission.None && (prop.Permission & (PropertyPermission.Create | PropertyPermission.Update)) == 0)
					item.IsEnabled = false;
			}
		}
	}
}
