/*
 * Serves as the base form for editing one line item of a sales master record. On load, record-type
 * handling goes to RecordTypeController, and the subclass's ApplyFormBusinessRules runs. It runs
 * again after edits to dynamic items. Validation runs the SalesforceEntity checks before the base
 * validation. An EntityManager is built on first access and disposed on Clear. Clear also drops a
 * new item that was never saved into memory from its parent's detail collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Controllers.Sales;
using MobileCrm.Data;
using MobileCrm.Salesforce.Common.Controllers;
using MobileCrm.Salesforce.Common.Model;
using MobileCrm.Salesforce.Sales.Model;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using Renvaren.UI;

namespace MobileCrm.Salesforce.Sales.Controllers
{
	public abstract class SalesDetailEntityForm<TDetailEntity> : ChildEntityForm<TDetailEntity>, IEntityManagerSupport, ISalesforceEntityForm, IDetailViewSupport
		where TDetailEntity : SalesDetailEntity, new()
	{
		#region Fields

		private readonly object _entityLoaderLock = new object();
		private EntityManager _entityManager;

		#endregion

		#region Protected methods

		protected abstract void ApplyFormBusinessRules();

		#endregion
		
		#region Entity

		public new TDetailEntity Entity
		{
			get { return base.Entity; }
			set { base.Entity = value; }
		}

		IForm ISalesforceEntityForm.Form
		{
			get { return Form; }
		}

		void ISalesforceEntityForm.ReloadFormIfNameChangedAsync(string formName, Dictionary<string, object> options)
		{
			base.ReloadFormIfNameChangedAsync(formName, options);
		}
		#endregion

		#region Creation & Initialization

		protected override void Initialize()
		{
			SetCommandsVisibleForNew(false, false);
			base.Initialize();
			this.InitializeDetailViews(Metadata.FindEntity(EntityName, true));
		}

		protected override void InitializeCommand(string configuration)
		{
			base.InitializeCommand(configuration);

			// Reuses the static record-type command setup on SalesforceEntityForm, applied to this
			// form's m_statusCommand.
			SalesforceEntityForm<SalesforceEntity>.InitializeRecordTypeCommand(this, m_statusCommand);
		}

		protected override void Load(Dictionary<string, object> options)
		{
			base.Load(options);
			RecordTypeController.HandleFormLoadAsync(this, options);

			// Business rules run only after the base load has filled the entity.
			ApplyFormBusinessRules();
		}

		#endregion

		#region Commands

		protected override void OnExecuteCommand(FormCommand command)
		{
			if ((command.Name == "UpdateGPS") || (command.Name == "UpdateAddress"))
			{
				// Both location-update commands get Param 2 before the base handles them; every
				// other command passes through unchanged.
				command.Param = 2;
			}

			base.OnExecuteCommand(command);
		}

		#endregion

		#region Validate

		protected override void Validate(Action<bool> continueWith)
		{
			// On failure continueWith(false) is called here and base validation is skipped; on
			// success base.Validate owns the callback.
			if (SalesforceEntity.ValidateAndShowError(Form, Entity))
			{
				base.Validate(continueWith);
				return;
			}
			continueWith(false);
		}
		#endregion

		#region Dynamic detail views

		protected override void OnDetailViewItemChanged(IDetailItem item)
		{
			RecordTypeController.HandleFormChangeAsync(item, this, () =>
			{
				// This runs only when RecordTypeController invokes the callback; rules are
				// reapplied only for dynamic items on a loaded form, not during load.
				base.OnDetailViewItemChanged(item);
				if (IsLoaded && DetailViewController.IsDynamicItem(item))
				{
					ApplyFormBusinessRules();
				}
			});
		}

		#endregion

		#region Events

		protected override void OnSaveCompleted()
		{
			// Setting the flag on both copies keeps Clear from removing a saved item from the
			// parent collection.
			Entity.IsSavedInMemory = true;
			if (m_original != null)
			{
				((SalesDetailEntity)m_original).IsSavedInMemory = true;
			}
			base.OnSaveCompleted();
		}

		protected override void Clear()
		{
			// The cast yields null for parents of another type, so such parents are left
			// untouched.
			if (Entity != null && Entity.IsNew && !Entity.IsSavedInMemory)
			{
				var parent = ParentEntity as SalesMasterEntity<TDetailEntity>;
				if (parent != null)
				{
					parent.DetailCollection.Remove(Entity);
				}
			}

			DisposeEntityLoader();
			base.Clear();
		}

		protected override DynamicEntity GetEntity(IReference entity, Relationship relationship, Dictionary<string, object> options)
		{
			// A DynamicEntity of another type is reduced to an id and entity name before the base
			// lookup.
			if ((entity is DynamicEntity) && !(entity is TDetailEntity))
			{
				entity = new Reference(entity.Id, entity.EntityName);
			}

			return base.GetEntity(entity, relationship, options);
		}

		#endregion

		#region IEntityManagerSupport implementation

		bool IEntityManagerSupport.IsDirty
		{
			get { return IsDirty; }
			set { IsDirty = value; }
		}

		public EntityManager EntityManager
		{
			get
			{
				// Double-checked locking shares its lock with DisposeEntityLoader; the inner check
				// stops two threads from each creating a manager.
				if (_entityManager == null)
				{
					lock (_entityLoaderLock)
					{
						if (_entityManager == null)
						{
							_entityManager = new EntityManager(Form);
						}
					}
				}

				return _entityManager;
			}
		}

		private void DisposeEntityLoader()
		{
			if (_entityManager != null)
			{
				lock (_entityLoaderLock)
				{
					if (_entityManager != null)
					{
						_entityManager.Dispose();
						// Nulling the field lets the getter build a fresh manager if the form is
						// reused after Clear.
						_entityManager = null;
					}
				}
			}
		}

		#endregion

		#region IDetailViewSupport implementation

		[JsonProperty("detailViews", typeof(IDetailView))]
		public new DetailViewCollection DetailViews
		{
			get { return base.DetailViews; }
		}

		public IList<IView> AssociatedListViews
		{
			get
			{
				// Union drops duplicates, so a view found through both sources is listed once.
				return
					Controllers
						.OfType<FlipController>()
						.Select(fc => (IView)fc.View)
						.Union(
							AssociatedViews
								.Select(av => av.ListView))
						.ToList();
			}
		}

		public IList<IView> AssociatedMapViews
		{
			get { return Controllers.OfType<SimpleMapController>().Select(fc => (IView)fc.View).ToList(); }
		}

		public IList<IView> AssociatedMediaTabs
		{
			get { return Controllers.OfType<SignatureController>().Select(fc => (IView)fc.View).ToList(); }
		}

		private bool? _hasRecordTypeField = null;
		public bool HasRecordTypeField
		{
			get
			{
				// The field lookup runs once; later calls return the cached answer.
				if (_hasRecordTypeField == null)
				{
					_hasRecordTypeField = this.HasField("recordtypeid");
				}
				return _hasRecordTypeField.Value;
			}
		}

		#endregion

		bool ISalesforceEntityForm.IsLoaded
		{
			get { return IsLoaded; }
		}
	}
}
