/*
 * Lets a case form create a related work order linked through caseid, carrying the case's asset,
 * contact, account and subject.
 */
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Salesforce.Common.Controllers;
using MobileCrm.Salesforce.Service.Model;

namespace MobileCrm.Salesforce.Service.Controllers
{
	public class CaseForm : SalesforceEntityForm
	{
		protected override void InitializeCommand(string configuration)
		{
			base.InitializeCommand(configuration);
			// Entity and options are delegates, so current field values are read when the command
			// runs.
			m_statusCommand.ReplaceCommand(new CreateAssociatedEntityCommand("CreateWorkOrder", "sf_workorder", "caseid", () => Entity, optionsGenerator: () =>
			{
				Dictionary<string, object> options = new Dictionary<string, object>();
				AddPropertyToOptions(options, "assetid", "assetid");
				AddPropertyToOptions(options, "contactid", "contactid");
				AddPropertyToOptions(options, "accountid", null);
				AddPropertyToOptions(options, "subject", "subject");
				return CreateOptionsToInitProperties(options);
			}));
		}
	}
}
