/*
 * Edit form for a pricebook that adds a Clone command, offered only when creating pricebooks is
 * allowed. The command loads this pricebook's entries and builds a copy of the pricebook with a
 * new key. It also builds copies of only the active entries and points them at the copy. The
 * pricebook is saved first and the entries second; after both succeed, the copy opens and this
 * form closes.
 */
using Renvaren.UI;
using MobileCrm.Data.WebService.Salesforce;
using MobileCrm.Salesforce.Common.Controllers;
using MobileCrm.Salesforce.Sales.Model;
using MobileCrm.UI;

namespace MobileCrm.Salesforce.Sales.Controllers
{
	using Data;

	public class PricebookForm : SalesforceEntityForm
	{
		protected override void InitializeCommand(string configuration)
		{
			base.InitializeCommand(configuration);

			m_statusCommand.ReplaceCommand(new FlexibleCommand("Clone", () => {
				var isOnline = Entity.IsOnline;
				var fetch = new Data.FetchXml.Fetch("sf_pricebookentry");
				fetch.Entity.Filter = new Data.FetchXml.Filter("pricebook2id", Entity.Id);
				EntityManager.LoadReferencedEntityAsync<PricebookEntry>(isOnline, fetch, result => {
					if (result.CheckSuccessWithValue(false, false)) {
						var newPricebook = Entity.Repository.CreateNewInstance();
						newPricebook.Copy(Entity);
						newPricebook.IsNew = true;
						// A fresh key, plus a cleared "id2", makes the copy a separate record, not
						// an overwrite of the source.
						newPricebook.TrySetValue(newPricebook.Meta.PrimaryKeyName, System.Guid.NewGuid());
						newPricebook.TrySetValue("id2", null);
						newPricebook.TrySetValue("isstandard", false);
						newPricebook.TrySetValue("ownerid2", SalesforceMetadata.CurrentUserId);
						// For example, "Retail" becomes "Retail - Copy".
						newPricebook.TrySetValue(newPricebook.Meta.PrimaryFieldName, Entity.TryGetValue<string>(newPricebook.Meta.PrimaryFieldName) + " - Copy");
						var newEntries = new System.Collections.Generic.List<PricebookEntry>();
						foreach (var entry in result.Values) {
							// Entries whose isactive is false or null are skipped.
							if (entry.TryGetValue<bool?>("isactive") == true) {
								var newPricebookEntry = (PricebookEntry)entry.Repository.CreateNewInstance();
								newPricebookEntry.Copy(entry);
								newPricebookEntry.IsNew = true;
								newPricebookEntry.TrySetValue(newPricebookEntry.Meta.PrimaryKeyName, System.Guid.NewGuid());
								newPricebookEntry.TrySetValue("id2", null);
								newPricebookEntry.TrySetValue("pricebook2id", newPricebook);
								newEntries.Add(newPricebookEntry);
							}
						}
						// If no save transaction can be entered, nothing is saved.
						if (TryEnterSaveTransaction()) {
							try {
								EntityManager.SaveEntityAsync(newPricebook, saveResult1 => {
									if (saveResult1.CheckSuccess()) {
										// Entries are saved only after the pricebook save
										// succeeds, since they reference it.
										EntityManager.SaveEntitiesAsync(isOnline, newEntries, null, saveResult2 => {
											LeaveUiTransaction();
											if (saveResult2.CheckSuccess()) {
												FormManager.Instance.ShowEditDialog(new Reference(newPricebook.Id, newPricebook.EntityName, null), null);
												Form.Close();
											}
										});
									} else
										LeaveUiTransaction();
								});
							} catch {
								// A synchronous exception still releases the transaction before it
								// is rethrown.
								LeaveUiTransaction();
								throw;
							}
						}
					}
				});
			}, () => {
				return Data.Metadata.CanCreateEntity("sf_pricebook2");
			}));
		}
	}
}
