/*
 * Lets an asset form create a related work order or case, each linked to the asset through assetid
 * and started with the asset's contact, account and name as subject.
 */
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Salesforce.Common.Controllers;
using MobileCrm.Salesforce.Service.Model;

namespace MobileCrm.Salesforce.Service.Controllers
{
	public class AssetForm : SalesforceEntityForm
	{
		protected override void InitializeCommand(string configuration)
		{
			base.InitializeCommand(configuration);
			// The entity and options are passed as delegates, so they are read when the command
			// runs, not when the form initializes.
			m_statusCommand.ReplaceCommand(new CreateAssociatedEntityCommand("CreateWorkOrder", "sf_workorder", "assetid", () => Entity, optionsGenerator: () =>
			{
				Dictionary<string, object> options = new Dictionary<string, object>();
				AddPropertyToOptions(options, "contactid", "contactid");
				AddPropertyToOptions(options, "accountid", null);
				AddPropertyToOptions(options, "name", "subject");
				return CreateOptionsToInitProperties(options);
			}));
			// Options match the work-order command; only the target entity differs.
			m_statusCommand.ReplaceCommand(new CreateAssociatedEntityCommand("ConvertCase", "sf_case", "assetid", () => Entity, optionsGenerator: () =>
			{
				Dictionary<string, object> options = new Dictionary<string, object>();
				AddPropertyToOptions(options, "contactid", "contactid");
				AddPropertyToOptions(options, "accountid", null);
				AddPropertyToOptions(options, "name", "subject");
				return CreateOptionsToInitProperties(options);
			}));
		}
	}
}
