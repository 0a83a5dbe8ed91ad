using System;
using System.Threading.Tasks;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// The shared platform settings and services of Renvaren.UI.Platform, reachable under this
	/// platform's Platform class, which the code of this namespace names first.
	/// </summary>
	public partial class Platform
	{
		public static IPlatform Instance => Renvaren.UI.Platform.Instance;
		public static bool IsRightToLeft => Renvaren.UI.Platform.IsRightToLeft;
		public static Func<string, string> GetLocalizedString => Renvaren.UI.Platform.GetLocalizedString;
		/// <summary>Logs an exception, or a message (as an exception), through the shared logger.</summary>
		public static Action<object> ExceptionLogger => error => Renvaren.UI.Platform.ExceptionLogger?.Invoke(error as Exception ?? new Exception(error?.ToString()));
		/// <summary>Runs an image query for the data context (the color argument is the wanted foreground; the shared query has none).</summary>
		public static Func<object, string, int, int, int, object> ExecuteImageQuery => (context, query, width, height, color) => Renvaren.UI.Platform.ExecuteImageQuery?.Invoke(context, query, width, height);
		public static MaximumImageSize MaxImageSize => Renvaren.UI.Platform.MaxImageSize;
		public static MaximumImageSize MaxUploadImageSize => Renvaren.UI.Platform.MaxUploadImageSize;
		public static Quality RecordQuality => Renvaren.UI.Platform.RecordQuality;
		public static bool SaveCapturedImagesToGallery => Renvaren.UI.Platform.SaveCapturedImagesToGallery;
		public static INotificationCenter NotificationCenter
		{
			get { return Renvaren.UI.Platform.NotificationCenter; }
			set { Renvaren.UI.Platform.NotificationCenter = value; }
		}
		public static float ScreenScale => Renvaren.UI.Platform.ScreenScale;

		public static void Execute(PlatformAction action, string address) => Renvaren.UI.Platform.Execute(action, address);

		public static void AddMissingRequiredComponent(string name, string additionalMessage, Func<Task<bool>> verifyFunction, Action installationAction)
			=> Renvaren.UI.Platform.AddMissingRequiredComponent(name, additionalMessage, verifyFunction, installationAction);
	}
}
