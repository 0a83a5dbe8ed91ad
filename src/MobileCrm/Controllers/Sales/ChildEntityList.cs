using System;
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.Data.FetchXml;
using MobileCrm.UI;
using Renvaren.UI;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// List of the child records of the relationship's target (for example the lines of an order);
	/// when the parent holds its children in memory the list shows that collection.
	/// </summary>
	public class ChildEntityList<TEntity> : DynamicEntityList<TEntity>, IChildEntityList where TEntity : DynamicEntity
	{
		/// <summary>
		/// The parent record, or null when the list has no parent.
		/// </summary>
		protected DynamicEntity Entity
		{
			get { return Relationship != null ? Relationship.Target as DynamicEntity : null; }
		}

		/// <summary>
		/// The parent's child collection shown by the list, null when the list reads the database.
		/// </summary>
		protected DynamicEntityCollection InternalListSource { get; private set; }

		protected virtual DynamicEntityCollection GetListSource()
		{
			var parent = Entity as IEntityWithChildren<TEntity>;
			return parent != null ? parent.DetailCollection : null;
		}

		protected override object LoadDataSource(IFilterListView view)
		{
			InternalListSource = GetListSource();
			if (InternalListSource != null)
				return InternalListSource;
			return base.LoadDataSource(view);
		}

		/// <summary>
		/// Links a new child to the parent through the relationship's lookup.
		/// </summary>
		protected virtual void InitializeNewEntity(DynamicEntity childEntity)
		{
			var parent = Entity;
			if (parent != null && Relationship.SourceProperty != null)
				childEntity.TrySetValue(Relationship.SourceProperty, parent);
		}

		protected override void OnCommand()
		{
			if (InternalListSource == null)
			{
				base.OnCommand();
				return;
			}
			var childEntity = InternalListSource.CreateNew();
			InitializeNewEntity(childEntity);
			ShowEntityDialog(childEntity, Relationship);
		}

		/// <summary>
		/// The form that edits a line of the in-memory collection.
		/// </summary>
		protected virtual BaseEntityForm CreateDetailForm()
		{
			return ControllerFactory.Instance.CreateEntityForm(EntityName, false);
		}

		protected override void ShowEntityDialog(IReference entity, Relationship relationship = null)
		{
			if (InternalListSource == null)
			{
				base.ShowEntityDialog(entity, relationship);
				return;
			}
			var form = CreateDetailForm();
			if (form == null)
				return;
			FormManager.Instance.RegisterRunningEditor(form, ListView.Form);
			form.ShowEditDialog(entity, relationship ?? Relationship, null);
		}

		/// <summary>
		/// Repository of the parent's children in the database.
		/// </summary>
		public DynamicRepository LoadChildrenRepository()
		{
			var fetch = new Fetch(EntityName);
			var parent = Entity;
			if (parent != null)
				fetch.Entity.Filter.Where(Relationship.SourceProperty, parent.Id);
			return new DynamicRepository(fetch, typeof(TEntity), false);
		}
	}
}
