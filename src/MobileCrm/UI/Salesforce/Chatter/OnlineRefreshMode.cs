
/*
 * Three refresh modes; Never is 0, so it is the default.
 */
namespace MobileCrm.UI.Salesforce.Chatter
{
	internal enum OnlineRefreshMode
	{
		Never,
		OnClick,
		Always
	}
}
