using MobileCrm.Salesforce.Common.Model;
using MobileCrm.UI;

namespace MobileCrm.Salesforce.Common.Controllers
{
	/// <summary>
	/// List of Salesforce records.
	/// </summary>
	public class SalesforceEntityList<TEntity> : DynamicEntityList<TEntity> where TEntity : SalesforceEntity
	{
	}
}
