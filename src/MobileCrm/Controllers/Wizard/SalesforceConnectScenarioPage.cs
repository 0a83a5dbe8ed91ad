using System;
using MobileCrm.Data.WebService.Xrm;

namespace MobileCrm.Controllers.Wizard
{
	/// <summary>
	/// Scenario choice of a Salesforce connection: the same scenario links as for a standalone connection.
	/// </summary>
	internal class SalesforceConnectScenarioPage : ConnectScenarioPage
	{
		public SalesforceConnectScenarioPage(string titleId, Action<RegistrationSchemaType> onScenarioChosen)
			: base(titleId, onScenarioChosen)
		{
		}
	}
}
