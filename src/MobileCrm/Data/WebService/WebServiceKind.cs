/*
 * Numbers each web service kind explicitly; 4–7 and 17–48 are unused, and Max (50) exceeds all.
 */
namespace MobileCrm.Data.WebService
{
	public enum WebServiceKind
	{
		Unknown = 0,
		Dynamics = 1,
		RenvarenCloud = 2,

        Salesforce = 3,

		BoxDrive = 8,
		DropBox = 9,
		OneDrive = 10,
		GoogleDrive = 11,
		
		SharePoint = 12,
		GoogleService = 13,
		Docusign = 14,
		Universign = 15,
        RouteOptimization = 16,

		Renvaren = 49,
		Max = 50,
	}
}
