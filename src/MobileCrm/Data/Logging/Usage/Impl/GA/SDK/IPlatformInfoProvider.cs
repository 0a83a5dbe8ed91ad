/*
 * Declares the platform details a client reads: client id, screen, language, user agent and
 * connectivity.
 */
namespace MobileCrm.Data.Logging.Usage.Impl.GA.SDK
{
	 public interface IPlatformInfoProvider
	 {
		 string AnonymousClientId { get; }
		 Dimensions ScreenResolution { get; }
		 string UserLanguage { get; }
		 string UserAgent { get; }
		 bool IsConnected { get; }
	 }
}
