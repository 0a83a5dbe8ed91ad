/*
 * Lists the back-end kinds; Salesforce is an alias of SalesForce.
 */
namespace MobileCrm.Data.WebService
{
    public enum BackEndType
    {
		DalveTo,
        SalesForce,
		OracleSalesCloud,
		RenvarenOnPremisesIntegration,
		Salesforce = SalesForce,
    }
}
