/*
 * Drives an attachment edit form for Salesforce records, built on the generic email attachment
 * form. Commands that carry their own state run themselves, and the rest go to the base form.
 * Saving, validation and detail-item changes add Salesforce steps before the base behaviour. A
 * per-form entity manager is created on first use and disposed when the form is cleared. Views of
 * attached controllers are exposed for detail-view support.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Salesforce.Common.Model;
using MobileCrm.Salesforce.Sales.Model;
using MobileCrm.Controllers.Common;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using Renvaren.UI;

namespace MobileCrm.Salesforce.Common.Controllers
{
	public abstract class BaseAttachmentForm<TAttachmentEntity> : EmailAttachmentForm<TAttachmentEntity, EmailMessage>, ISalesforceEntityForm, IDetailViewSupport, IEntityForm, IEntityManagerSupport
		where TAttachmentEntity : SalesforceEntity
	{
		private readonly object _entityManagerLock = new object();
		/// <summary>
		/// Returned by GetFallbackConfig below.
		/// </summary>
		private const string FallbackConfig = "V2\r\nQ;" +
											  "\r\nX;sf_attachment";
		private MobileCrm.Salesforce.Sales.Model.EntityManager _entityManager;
		private bool? _hasRecordTypeField;

		protected override string GetFallbackConfig() => FallbackConfig;

		/// <summary>
		/// A command implementing IActiveCommand decides its own enabled state; any other command
		/// falls back to the base rules.
		/// </summary>
		protected override bool CanExecuteCommand(FormCommand command)
		{
			var activeCommand = command as IActiveCommand;
			if (activeCommand == null)
				return base.CanExecuteCommand(command);

			return activeCommand.CanExecute;
		}

		protected override void OnExecuteCommand(FormCommand command)
		{
			var activeCommand = command as IActiveCommand;
			if (activeCommand != null)
			{
				activeCommand.Execute();
			}
			else
			{
				base.OnExecuteCommand(command);
			}
		}

		protected override void InitializeCommand(string configuration)
		{
			base.InitializeCommand(configuration);
			// Adds the shared record-type setup to the status command once the base has processed
			// the configuration.
			SalesforceEntityForm<SalesforceEntity>.InitializeRecordTypeCommand(this, m_statusCommand);
		}

		protected override void ExecuteSaveCommand()
		{
			// A direct edit saves through the base path; otherwise the form saves only if NeedSave
			// reports changes, then closes.
			if (IsDirectEdit)
			{
				base.ExecuteSaveCommand();
			}
			else
			{
				SaveAndClose(NeedSave(true));
			}
		}

		protected override void Clear()
		{
			// The manager is disposed before the base clears the form, and the field is nulled, so
			// the next access builds a new one.
			DisposeEntityManager();
			base.Clear();
		}

		protected override void OnDetailViewItemChanged(IDetailItem item)
		{
			// Business rules run only once the form is loaded, so item changes made during loading
			// don't trigger them.
			if (IsLoaded)
			{
				ApplyFormBusinessRules();
			}
			base.OnDetailViewItemChanged(item);
		}

		protected virtual void ApplyFormBusinessRules()
		{
			// Do nothing. Dynamically changes value of associated entity fields depending on changes made to entity within the form. 
		}

		#region Validation

		protected override void Validate(Action<bool> continueWith)
		{
			// If the Salesforce check fails, base validation is skipped and continueWith receives
			// false.
			if (SalesforceEntity.ValidateAndShowError(Form, Entity))
			{
				base.Validate(continueWith);
			}
			else
			{
				continueWith(false);
			}
		}

		#endregion

		#region IEntityManagerSupport

		bool IEntityManagerSupport.IsDirty
		{
			get => IsDirty;
			set => IsDirty = value;
		}

		public EntityManager EntityManager
		{
			get
			{
				// Double-checked locking: the lock is taken only while no manager exists, and the
				// inner check stops two threads from each creating one.
				if (_entityManager == null)
				{
					lock (_entityManagerLock)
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

		private void DisposeEntityManager()
		{
			if (_entityManager != null)
			{
				// Uses the same lock as creation, so disposal and lazy creation cannot interleave.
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

		#endregion

		#region DetailViewSupport

		[JsonProperty("detailViews", new[] { typeof(IDetailView) })]
		public DetailViewCollection DetailViews => base.DetailViews;

		/// <summary>
		/// Combines flip-controller views with associated list views; Union drops duplicates.
		/// </summary>
		public IList<IView> AssociatedListViews => base.Controllers.OfType<FlipController>().Select(fc => (IView)fc.View).Union(AssociatedViews.Select(av => av.ListView)).ToList();
		public IList<IView> AssociatedMapViews => base.Controllers.OfType<SimpleMapController>().Select(fc => (IView)fc.View).ToList();
		public IList<IView> AssociatedMediaTabs => base.Controllers.OfType<SignatureController>().Select(fc => (IView)fc.View).ToList();

		public bool HasRecordTypeField
		{
			get
			{
				// The "recordtypeid" lookup is made once and cached; Clear does not reset it.
				if (!_hasRecordTypeField.HasValue)
				{
					_hasRecordTypeField = this.HasField("recordtypeid");
				}
				return _hasRecordTypeField.Value;
			}
		}

		#endregion

		IForm ISalesforceEntityForm.Form => Form;

		bool ISalesforceEntityForm.IsLoaded => IsLoaded;

		void ISalesforceEntityForm.ReloadFormIfNameChangedAsync(string formName, Dictionary<string, object> options) => ReloadFormIfNameChangedAsync(formName, options);
	}
}
