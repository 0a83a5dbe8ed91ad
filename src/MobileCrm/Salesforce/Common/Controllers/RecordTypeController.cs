using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.WebService.Salesforce;
using MobileCrm.Salesforce.Common.Model;
using MobileCrm.Salesforce.Sales.Model;
using Renvaren.UI;
using Order = MobileCrm.Data.FetchXml.Order;

namespace MobileCrm.Salesforce.Common.Controllers
{
	/// <summary>
	/// Salesforce record types: asks which record type a new record gets, and reopens a form with
	/// the layout of the record type chosen on it.
	/// </summary>
	public static class RecordTypeController
	{
		public const string ChangeRecordTypeCommand = "ChangeRecordType";
		const string RecordTypeProperty = "recordtypeid";

		/// <summary>
		/// Passes options on to continueWith; where the user may set the record type of entityName
		/// and more than one is active, the user picks one first (always when ask is set, else only
		/// when the options don't set it yet) and the options initialize recordtypeid with it.
		/// Nothing is continued when the user cancels (onCancel runs).
		/// </summary>
		public static void AskForRecordTypeAsync(string entityName, Dictionary<string, object> options, IForm form, bool ask,
			Action<Dictionary<string, object>> continueWith, Action onCancel = null)
		{
			var sfEntity = SalesforceMetadata.GetEntityByRenvarenName(entityName);
			if (sfEntity == null || !SalesforceMetadata.CanUserSetRecordType(entityName) ||
				(!ask && SalesforceEntityForm<SalesforceEntity>.HasInitPropertyInOptions(options, RecordTypeProperty)))
			{
				continueWith?.Invoke(options);
				return;
			}

			var fetch = new Fetch(SalesforceSchema.RecordType.Name)
			{
				Entity =
				{
					Attributes = new List<MobileCrm.Data.FetchXml.Attribute>
					{
						new MobileCrm.Data.FetchXml.Attribute { Name = SalesforceSchema.RecordType.Properties.Name },
					},
					Filter = new Filter(SalesforceSchema.RecordType.Properties.SObjectType, sfEntity.SalesforceName, "eq"),
					Orders = new List<Order> { new Order { Attribute = SalesforceSchema.RecordType.Properties.Name } },
				}
			};
			fetch.Entity.Filter.Conditions.Add(new Condition { Attribute = SalesforceSchema.RecordType.Properties.IsActive, Operator = "eq", Value = "1" });

			var manager = new EntityManager(form);
			manager.LoadReferencedEntityAsync<SalesforceEntity>(Configuration.Instance.IsOnline, fetch, result =>
			{
				manager.Dispose();
				if (!result.CheckSuccess())
					return;
				var types = result.Values;
				if (types.Count <= 1)
				{
					continueWith?.Invoke(types.Count == 1 ? WithRecordType(options, types[0]) : options);
					return;
				}
				var labels = types.Select(t => t.PrimaryName ?? t.Id.ToString()).ToArray();
				form.InvokeOnUIThread(_ => form.MessageBox(index =>
				{
					if (index >= 0 && index < types.Count)
						continueWith?.Invoke(WithRecordType(options, types[index]));
					else
						onCancel?.Invoke();
				}, Localization.Get(SalesforceSchema.RecordType.Name), false, Localization.Get("Cmd.Cancel"), labels), null, 0);
			});
		}

		static Dictionary<string, object> WithRecordType(Dictionary<string, object> options, DynamicEntity recordType)
		{
			return SalesforceEntityForm<SalesforceEntity>.CreateOptionsToInitProperties(
				new Dictionary<string, object> { [RecordTypeProperty] = new Reference(recordType.Id, recordType.EntityName, recordType.PrimaryName) },
				options);
		}

		/// <summary>
		/// After a form loaded: reopens it with the layout of its record's record type.
		/// </summary>
		public static void HandleFormLoadAsync(ISalesforceEntityForm form, Dictionary<string, object> options)
		{
			ReloadWithRecordTypeLayout(form, options);
		}

		/// <summary>
		/// A changed record type reopens the form with its layout; every change then goes on to continueWith.
		/// </summary>
		public static void HandleFormChangeAsync(IDetailItem item, ISalesforceEntityForm form, Action continueWith)
		{
			if (item != null && item.Name == RecordTypeProperty && form.IsLoaded)
				ReloadWithRecordTypeLayout(form, null);
			continueWith?.Invoke();
		}

		/// <summary>
		/// The change-record-type command: the user picks another record type for the form's record.
		/// </summary>
		public static void ChangeRecordTypeAsync(ISalesforceEntityForm form)
		{
			AskForRecordTypeAsync(form.EntityName, null, form.Form, true, opts =>
			{
				object init;
				if (opts != null && opts.TryGetValue("@initialize", out init) && ((Dictionary<string, object>)init).TryGetValue(RecordTypeProperty, out var rt))
				{
					form.EntityInstance.TrySetValue(RecordTypeProperty, rt);
					form.IsDirty = true;
					ReloadWithRecordTypeLayout(form, null);
				}
			});
		}

		static void ReloadWithRecordTypeLayout(ISalesforceEntityForm form, Dictionary<string, object> options)
		{
			var entity = form.EntityInstance;
			var sfEntity = entity != null ? SalesforceMetadata.GetEntityByRenvarenName(entity.EntityName) : null;
			if (sfEntity == null || !form.HasRecordTypeField)
				return;
			var recordType = entity.TryGetValue<IReference>(RecordTypeProperty);
			string layoutId = recordType != null ? sfEntity.GetUserLayoutId(recordType.Id) : sfEntity.GetUserLayoutId();
			if (!string.IsNullOrEmpty(layoutId))
				form.ReloadFormIfNameChangedAsync(layoutId, options);
		}
	}
}
