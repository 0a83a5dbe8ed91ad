using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Salesforce.Common.Model;
using MobileCrm.Salesforce.Sales.Model;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using Renvaren.UI;

namespace MobileCrm.Salesforce.Common.Controllers
{
	/// <summary>
	/// Base edit form of a Salesforce record: record type handling, Salesforce validation, form
	/// business rules (reapplied after load and after dynamic field changes) and the entity manager.
	/// </summary>
	public class SalesforceEntityForm<TEntity> : DynamicEntityForm<TEntity>, ISalesforceEntityForm, IDetailViewSupport, IEntityManagerSupport
		where TEntity : SalesforceEntity
	{
		const string InitializeOption = "@initialize";

		private readonly object _entityManagerLock = new object();
		private EntityManager _entityManager;

		/// <summary>
		/// Subclasses set their field rules here (enabled, required, lookup filters).
		/// </summary>
		protected virtual void ApplyFormBusinessRules()
		{
		}

		protected override void InitializeCommand(string configuration)
		{
			base.InitializeCommand(configuration);
			InitializeRecordTypeCommand(this, m_statusCommand);
		}

		protected override void Load(Dictionary<string, object> options)
		{
			base.Load(options);
			RecordTypeController.HandleFormLoadAsync(this, options);
			ApplyFormBusinessRules();
		}

		protected override void Validate(Action<bool> continueWith)
		{
			if (SalesforceEntity.ValidateAndShowError(Form, Entity))
			{
				base.Validate(continueWith);
				return;
			}
			continueWith(false);
		}

		protected override void OnDetailViewItemChanged(IDetailItem item)
		{
			RecordTypeController.HandleFormChangeAsync(item, this, () =>
			{
				base.OnDetailViewItemChanged(item);
				if (IsLoaded && DetailViewController.IsDynamicItem(item))
					ApplyFormBusinessRules();
			});
		}

		/// <summary>
		/// Commands carrying their own state (IActiveCommand) decide and run themselves.
		/// </summary>
		protected override bool CanExecuteCommand(FormCommand command)
		{
			var activeCommand = command as IActiveCommand;
			return activeCommand != null ? activeCommand.CanExecute : base.CanExecuteCommand(command);
		}

		protected override void OnExecuteCommand(FormCommand command)
		{
			var activeCommand = command as IActiveCommand;
			if (activeCommand != null)
				activeCommand.Execute();
			else
				base.OnExecuteCommand(command);
		}

		protected override void Clear()
		{
			DisposeEntityManager();
			base.Clear();
		}

		/// <summary>
		/// Copies the form entity's property sourceProperty into options under targetProperty (the
		/// same name when null).
		/// </summary>
		protected void AddPropertyToOptions(Dictionary<string, object> options, string sourceProperty, string targetProperty)
		{
			options[targetProperty ?? sourceProperty] = Entity.TryGetValue<object>(sourceProperty);
		}

		/// <summary>
		/// Loads the record that property propertyName of owner (the form's entity when null) points
		/// to and sets it on the property (see EntityManager.LoadReferencePropertyAsync); a missing
		/// record is an error.
		/// </summary>
		protected void LoadReferencePropertyAsync<TTarget>(string propertyName, SalesforceEntity owner, Action<EntityManager.Result> onCompleted,
			Action<TTarget> onSuccess, bool stopOnFail = false, bool dialogOwner = false)
			where TTarget : DynamicEntity
		{
			EntityManager.LoadReferencePropertyAsync<TTarget>(this, propertyName, owner ?? Entity, onCompleted, onSuccess, null, true);
		}

		/// <summary>
		/// As LoadReferencePropertyAsync, but a missing record is an error only with stopOnFail.
		/// </summary>
		protected void TryLoadReferencePropertyAsync<TTarget>(string propertyName, SalesforceEntity owner, Action<EntityManager.Result> onCompleted,
			Action<TTarget> onSuccess, Action<EntityManager.Result> onError = null, bool reuseExistingValue = true, bool stopOnFail = false, bool dialogOwner = false)
			where TTarget : DynamicEntity
		{
			EntityManager.LoadReferencePropertyAsync<TTarget>(this, propertyName, owner ?? Entity, onCompleted, onSuccess, onError, stopOnFail, reuseExistingValue);
		}

		/// <summary>
		/// The value that options initialize property propertyName with, or defaultValue.
		/// </summary>
		protected static T GetInitProperty<T>(Dictionary<string, object> options, string propertyName, T defaultValue)
		{
			object init, value;
			if (options != null && options.TryGetValue(InitializeOption, out init) && init is Dictionary<string, object> dict
				&& dict.TryGetValue(propertyName, out value) && value is T)
				return (T)value;
			return defaultValue;
		}

		#region Static helpers

		/// <summary>
		/// Puts the change-record-type command (where configured) in the form's status commands; it
		/// can run where the user may set the record type of the form's entity.
		/// </summary>
		public static void InitializeRecordTypeCommand(ISalesforceEntityForm form, List<FormCommand> statusCommands)
		{
			statusCommands.ReplaceCommand(new FlexibleCommand(RecordTypeController.ChangeRecordTypeCommand,
				() => RecordTypeController.ChangeRecordTypeAsync(form),
				() => form.HasRecordTypeField && MobileCrm.Data.WebService.Salesforce.SalesforceMetadata.CanUserSetRecordType(form.EntityName)));
		}

		/// <summary>
		/// True when options initialize the property propertyName of the new record.
		/// </summary>
		public static bool HasInitPropertyInOptions(Dictionary<string, object> options, string propertyName)
		{
			object init;
			return options != null && options.TryGetValue(InitializeOption, out init)
				&& init is Dictionary<string, object> dict && dict.ContainsKey(propertyName);
		}

		/// <summary>
		/// Options (options, or new ones) whose "@initialize" entry sets the given properties of a new record.
		/// </summary>
		public static Dictionary<string, object> CreateOptionsToInitProperties(Dictionary<string, object> properties, Dictionary<string, object> options = null)
		{
			if (options == null)
				options = new Dictionary<string, object>();
			object init;
			var dict = options.TryGetValue(InitializeOption, out init) ? init as Dictionary<string, object> : null;
			if (dict == null)
				options[InitializeOption] = dict = new Dictionary<string, object>();
			foreach (var kvp in properties)
				dict[kvp.Key] = kvp.Value;
			return options;
		}

		/// <summary>
		/// Opens the new-record dialog of entityName whose property sourceProperty points to target.
		/// </summary>
		public static void ShowNewRelatedEntityDialog(IReference target, string entityName, string sourceProperty, Dictionary<string, object> options)
		{
			var relationship = target != null ? new Relationship(sourceProperty) { Target = target } : null;
			var owner = FormManager.Instance.FindTopForm()?.Form;
			RecordTypeController.AskForRecordTypeAsync(entityName, options, owner, false,
				opts => FormManager.Instance.ShowNewDialog(entityName, relationship, opts, owner));
		}

		#endregion

		#region ISalesforceEntityForm

		IForm ISalesforceEntityForm.Form
		{
			get { return Form; }
		}

		bool ISalesforceEntityForm.IsLoaded
		{
			get { return IsLoaded; }
		}

		void ISalesforceEntityForm.ReloadFormIfNameChangedAsync(string formName, Dictionary<string, object> options)
		{
			ReloadFormIfNameChangedAsync(formName, options);
		}

		bool IEntityManagerSupport.IsDirty
		{
			get { return IsDirty; }
			set { IsDirty = value; }
		}

		public EntityManager EntityManager
		{
			get
			{
				if (_entityManager == null)
				{
					lock (_entityManagerLock)
					{
						if (_entityManager == null)
							_entityManager = new EntityManager(Form);
					}
				}
				return _entityManager;
			}
		}

		private void DisposeEntityManager()
		{
			if (_entityManager != null)
			{
				lock (_entityManagerLock)
				{
					if (_entityManager != null)
					{
						_entityManager.Dispose();
						_entityManager = null;
					}
				}
			}
		}

		public new DetailViewCollection DetailViews
		{
			get { return base.DetailViews; }
		}

		public IList<IView> AssociatedListViews
		{
			get
			{
				return Controllers.OfType<FlipController>().Select(fc => (IView)fc.View)
					.Union(AssociatedViews.Select(av => (IView)av.ListView)).ToList();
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

		private bool? _hasRecordTypeField;
		public bool HasRecordTypeField
		{
			get
			{
				if (_hasRecordTypeField == null)
					_hasRecordTypeField = this.HasField("recordtypeid");
				return _hasRecordTypeField.Value;
			}
		}

		#endregion

		bool _inSaveTransaction;

		/// <summary>
		/// Starts a save that spans several requests; false while another one runs.
		/// </summary>
		protected bool TryEnterSaveTransaction()
		{
			if (_inSaveTransaction)
				return false;
			_inSaveTransaction = true;
			return true;
		}

		/// <summary>
		/// Ends the save started by TryEnterSaveTransaction.
		/// </summary>
		protected void LeaveUiTransaction()
		{
			_inSaveTransaction = false;
		}
	}
}
