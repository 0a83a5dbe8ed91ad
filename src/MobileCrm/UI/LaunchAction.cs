/*
 * Kinds of launch request; the ten members take implicit values 0 through 9.
 */
namespace MobileCrm.UI
{
	public enum LaunchAction
	{
		OpenEntity,
		HandleBusinessCard,
		VoiceCommand,
		ProcessCertificate,
		SendLog,
		LaunchJavascript,
		OpenChatChannel,
		BadgeReceived,
		VoIP,
		OAuthResponse,
	}

}
