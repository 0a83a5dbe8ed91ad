using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Renvaren.UI
{
	/// <summary>
	/// Static class providing access to the underlying platform.
	/// </summary>
	public static class Platform
	{
        /// <summary>
        /// Current <see cref="IPlatform"/> instance.
        /// </summary>
        public static IPlatform Instance { get; set; }
        /// <summary>
        /// This should be '<code>resconext</code>' because 'renvaren' URL scheme is registered by Renvaren Mobile Control.
        /// </summary>
        public const string ApplicationUrlScheme = "resconext";

		/// <summary>
		/// The user agent is built once from device info and cached for the rest of the process.
		/// </summary>
		static string _cachedUserAgent = null;

		/// <summary>
		/// Returns a value indicating the UserAgent of this device.
		/// </summary>
		public static string UserAgent
		{
			get
			{
                // The service is fetched on every read, even after the value has been cached.
                IDeviceInfo deviceInfo = GetService<IDeviceInfo>();
				// For example "Mozilla/5.0 (<OSVersion>; <Model>)".
				return _cachedUserAgent ?? (_cachedUserAgent = "Mozilla/5.0 (" + deviceInfo.OSVersion + "; " + deviceInfo.Model + ")");
			}
		}

		/// <summary>
		/// Bing Api key used specially for windows phone, because they don't support advanced map options.
		/// </summary>
		public static string BingApiKeyWin10 { get; set; }
		/// <summary>
		/// Google Api key used for all platforms by default.
		/// </summary>
		public static string GoogleApiKey { get; set; }
		/// <summary>
		/// Mapbox token.
		/// </summary>
		public static string MapBoxApiKey { get; set; }
		/// <summary>
		/// This should be set to true so that sensor (GPS) is turned on.
		/// </summary>
		public static bool UseLocationServices { get; set; }
		/// <summary>
		/// Indicates low end device with less reasources and could not handle some features.
		/// </summary>
		public static bool IsLowEndDevice { get; set; }
		/// <summary>
		/// This should be set to true if form layout direction is right to left.
		/// </summary>
		public static bool IsRightToLeft { get; set; }
		/// <summary>
		/// Resource for specified key.
		/// </summary>
		public static Func<string, string> GetLocalizedString { get; set; }
		/// <summary>
		/// Validates if image exist on the device.
		/// </summary>
		public static Func<string, bool> ImageExistsCallback { get; set; }

		/// <summary>
		/// Returns true when no callback is set, so every image counts as present and no fallback
		/// names are used.
		/// </summary>
		public static bool ImageExists(string imageName)
		{
			// Copied to a local so the callback cannot change between the null check and the call.
			var ceb = ImageExistsCallback;
			return ceb == null || ceb(imageName);
		}

		// Images

		/// <summary>
		/// Loads an image synchronously from a byte array.
		/// </summary>
		public static LoadImageDelegate LoadImage { get; set; }
		/// <summary>
		/// Loads an image asynchronously from a byte array.
		/// </summary>
		public static Action<byte[], int, int, int, Action<object, Exception>> LoadImageAsync { get; set; }
		/// <summary>
		/// Saves an image into a byte array.
		/// </summary>
		public static Func<object, bool, byte[]> SaveImage { get; set; }
		/// <summary>
		/// Saves an image into a new <see cref="Stream"/> object.
		/// </summary>
		public static Func<byte[], int, int, bool, Stream> SaveImageBytes { get; set; }
		/// <summary>
		/// Reclaims the unmanaged resources used by an image.
		/// </summary>
		public static Action<object> DisposeImage { get; set; }
		/// <summary>
		/// Method to query an image form.
		/// </summary>
		public static Func<object, string, int, int, object> ExecuteImageQuery { get; set; }

		/// <summary>
		/// Current map provider, used for ArcGis map, HERE map.
		/// </summary>
		public static MapProvider MapProvider { get; set; }
		/// <summary>
		/// Native back button handler (iOS doesn't have button like this).
		/// </summary>
		public static Action BackButtonHandler { get; set; }
		/// <summary>
		/// Maximum size of captured images. <see cref="Renvaren.UI.MaximumImageSize"/>.
		/// </summary>
		public static MaximumImageSize MaxImageSize { get; set; }
		/// <summary>
		/// Maximum size of the images that are uploaded to the remote server.
		/// </summary>
		public static MaximumImageSize MaxUploadImageSize { get; set; }
		/// <summary>
		/// Includes current GPS location in captured video or images metadata (lattitude and longitude).
		/// </summary>
		public static bool SupplyGpsForCapturedImages { get; set; }
		/// <summary>
		/// Current video record quality.
		/// </summary>
		public static Quality RecordQuality { get; set; }
		/// <summary>
		/// Shows crop tool for the captured picture before service begins processing.
		/// </summary>
		public static bool AllowPhotoCropping { get; set; }
		/// <summary>
		/// This is defined for platform that host voice control mode (Android, UWP) /IMS
		/// </summary>
		public static bool IsVoiceControlEnabled { get; set; }
		/// <summary>
		/// Notification service interface. Used for GPS notification, printing service setup notification.
		/// <see cref="INotificationCenter"/>
		/// </summary>
		public static INotificationCenter NotificationCenter { get; set; }

		/// <summary>
		/// Delegate for creating new docu-sign service instances.
		/// </summary>
		public delegate IDocuSignService DocuSignServiceCreateDelegate(string integratorKey, bool sandbox, string userName, string email, string userId, string accountId, string baseUri);
		/// <summary>
		/// Docu-Sign electromic signature service. <see cref="IDocuSignService"/>
		/// </summary>
		public static DocuSignServiceCreateDelegate DocuSignServiceFactory { get; set; }

		/// <summary>
		/// Executes an platform action.
		/// </summary>
		/// <param name="action">A platform action.</param>
		/// <param name="address">Action depended parameter.</param>
		/// <param name="body">Action depended parameter.</param>
		/// <param name="subject">Action depended parameter.</param>
		public static void Execute(PlatformAction action, string address, string body, string subject = null)
		{
			var actionParams = new Dictionary<string, string>();
			actionParams["Address"] = address;
			actionParams["Body"] = body;
			// The "Subject" key is added only when a subject is given; "Address" and "Body" are
			// always present.
			if (subject != null)
				actionParams["Subject"] = subject;
			Instance.Execute(action, actionParams);
		}

		/// <summary>
		/// Executes an platform action.
		/// </summary>
		/// <param name="action">A platform action.</param>
		/// <param name="address">Action depended parameter.</param>
		public static void Execute(PlatformAction action, string address)
		{
			// The one-argument form sends an empty body and no subject.
			Execute(action, address, string.Empty, null);
		}

		/// <summary>
		/// Retrieves a platform service object.
		/// </summary>
		/// <typeparam name="T">Type of the platform service to retrieve.</typeparam>
		/// <returns>The platform service object that can be cast to T.</returns>
		public static T GetService<T>() where T : class
		{
			Type requestType = typeof(T);
			// Throws if Instance is not set. A service that is not a T causes an invalid cast.
			return (T)Instance.GetService(requestType, null);
		}

		/// <summary>
		/// Retrieves a platform service object.
		/// </summary>
		/// <param name="form">Form to connect the document service to.</param>
		/// <returns>The platform service object that can be cast to <c><see cref="Renvaren.UI.IDocumentService"/></c>.</returns>
		public static IDocumentService GetDocumentService(IForm form)
		{
			return (IDocumentService)Instance.GetService(typeof(IDocumentService), form);
		}

		/// <summary>
		/// Checks platform capabilities.
		/// </summary>
		/// <param name="capability">Capability to check.</param>
		/// <returns>True if the platform has the capability, false otherwise.</returns>
		public static bool HasCapability(DeviceCapability capability)
		{
			// Every flag in the capability must be present. Compare HasListInlineButtons, which
			// needs only any of its bits.
			return ((Instance.Capabilities & capability) == capability);
		}

		/// <summary>
		/// Checks if platform has list inline buttons
		/// </summary>
		public static bool HasListInlineButtons
		{
			get
			{
				return (Instance.Capabilities & DeviceCapability.HasListInlineButtons) != 0;
			}
		}

		/// <summary>
		/// Used when some mandatory component is missing.
		/// </summary>
		class RequiredComponent
		{
			/// <summary>
			/// Component name
			/// </summary>
			public string Name { get; set; }
			/// <summary>
			/// Additional message that informs user about the missing component;
			/// </summary>
			public string AdditionalMessage { get; set; }
			/// <summary>
			/// Verification function.
			/// </summary>
			public Func<Task<bool>> VerifyComponent { get; set; }
			/// <summary>
			/// Action with installation instructions for the missing component. Can be left empty.
			/// </summary>
			public Action InstallationAction { get; set; }
		}

		static List<RequiredComponent> _missingRequiredComponents;
		static int s_lastReqCompCheck = 0;

		/// <summary>
		/// Adds missing required component.
		/// </summary>
		/// <param name="name">Component name</param>
		/// <param name="additionalMessage">Addional message to set.</param>
		/// <param name="verifyFunction">Method that verifies component presence.</param>
		/// <param name="installationAction">Installation method.</param>
		public static void AddMissingRequiredComponent(string name, string additionalMessage, Func<Task<bool>> verifyFunction, Action installationAction)
		{
			// Names are unique: a second registration under the same name is ignored.
			if (_missingRequiredComponents == null)
				_missingRequiredComponents = new List<RequiredComponent>();
			else if (_missingRequiredComponents.Find(c => c.Name == name) != null)
				return;

			_missingRequiredComponents.Add(new RequiredComponent()
			{
				Name = name,
				AdditionalMessage = additionalMessage,
				VerifyComponent = verifyFunction,
				InstallationAction = installationAction
			});
		}

		/// <summary>
		/// Checks if required component exist.
		/// </summary>
		/// <param name="form">Current form</param>
		public static async void CheckRequiredComponents(IForm form)
		{
			// s_lastReqCompCheck starts at 0, so early checks are also throttled until TickCount
			// passes 60000.
			if (_missingRequiredComponents == null || unchecked(Environment.TickCount - s_lastReqCompCheck) < 60000)
				return;
			// The timestamp is set before awaiting, so a call made during the checks returns at
			// once.
			s_lastReqCompCheck = Environment.TickCount;
			var toRemove = new List<RequiredComponent>();
			foreach (var c in _missingRequiredComponents)
			{
				// Components are checked one after another; a message box is shown for each one
				// still missing.
				if (await c.VerifyComponent.Invoke())
				{
					toRemove.Add(c);
					continue;
				}
				// else
				string msg = string.Format(GetLocalizedString("Msg.MissingRequiredComponent"), c.Name);
				if (!string.IsNullOrEmpty(c.AdditionalMessage))
					msg += "\n\n" + GetLocalizedString(c.AdditionalMessage);
				form.MessageBox(i =>
				{
					// "Cancel" is the message box's cancel row, not a button, so button 0 is "Ok" and
					// runs the installation action.
					if (i == 0)
						c.InstallationAction?.Invoke();
				}, msg, true, GetLocalizedString("Cmd.Cancel"), GetLocalizedString("Cmd.Ok"));
			}
			// Removal happens after the loop, because the list cannot change while it is being
			// enumerated.
			_missingRequiredComponents.RemoveAll(c => toRemove.Contains(c));
		}

		/// <summary>
		/// Gets <c><see cref="Renvaren.UI.ILocationService"/></c> for current known location.
		/// </summary>
		/// <param name="showWait">Method for showing waiting dialog during obtaining location.</param>
		/// <param name="callback">Callback which is called later with parameters of type
		/// <c><see cref="Renvaren.UI.IWaitObject"/></c>, <c>double</c>, <c>double</c>, <c>string</c> .</param>
		/// <param name="accuracy">Desired accuracy.</param>
		/// <param name="maxAge">Max age of the data.</param>
		/// <returns>IDisposable object (should be disposed after data are delivered).</returns>
		public static IDisposable GetLocationAsync(Func<IDisposable> showWait, Action<IDisposable, double, double, string> callback, double accuracy = 0, double maxAge = 0)
		{
			LocationTask task = new LocationTask(showWait, callback, accuracy, maxAge);
			// The task is never null here.
			if (task != null)
			{
				try
				{
					if (!task.Start())
					{
						task.Dispose();
						task = null;
					}
				}
				catch
				{
					// Disposing releases the service and wait dialog before the exception is
					// passed on.
					task.Dispose();
					throw;
				}
			}
			return task;
		}

		class LocationTask : IDisposable
		{
			/// <summary>
			/// 15 seconds, in milliseconds, given to the location service as its timeout.
			/// </summary>
			const int TaskTimeout = 15 * 1000;

			Action<IDisposable, double, double, string> m_callback;
			IDisposable m_wait;
			ILocationService m_service;
			/// <summary>
			/// The static list keeps running tasks referenced until they are disposed.
			/// </summary>
			static List<LocationTask> _tasks = new List<LocationTask>();

			public LocationTask(Func<IDisposable> showWait, Action<IDisposable, double, double, string> callback, double accuracy, double maxAge)
			{
				m_callback = callback;
				m_service = Platform.GetService<ILocationService>();
				if (m_service != null)
				{
					m_service.Timeout = TaskTimeout;
					m_service.LocationUpdated += Service_LocationUpdated;
					try
					{
						m_wait = showWait();
						// NaN or non-positive values leave the service defaults in place.
						if (!double.IsNaN(accuracy) && accuracy > 0)
							m_service.DesiredAccuracy = accuracy;
						if (!double.IsNaN(maxAge) && maxAge > 0)
							m_service.MaxAge = maxAge;

					}
					catch
					{
						Dispose();
						throw;
					}
					// The task is added to the list only once setup has succeeded.
					lock (_tasks)
						_tasks.Add(this);
				}
			}

			public bool Start()
			{
				return m_service != null && m_service.Start();
			}

			public void Dispose()
			{
				lock (_tasks)
					_tasks.Remove(this);
				// Clearing the callback first makes sure a late update cannot call it after
				// disposal.
				m_callback = null;
				if (m_service != null)
				{
					// The nested finally blocks make sure the service is disposed even if Stop
					// throws, and the wait dialog is closed even if that fails.
					try {
						try {
							m_service.LocationUpdated -= Service_LocationUpdated;
							m_service.Stop();
						} finally {
							m_service.Dispose();
							m_service = null;
						}
					} finally {
						// The wait dialog is closed only when a service was obtained.
						if (m_wait != null)
						{
							m_wait.Dispose();
							m_wait = null;
						}
					}
				}
			}

			void Service_LocationUpdated(object sender, EventArgs e)
			{
				if (m_callback != null)
				{
					// The results are read before Dispose clears the service, and the callback
					// runs last, on a task that is already disposed.
					Action<IDisposable, double, double, string> callback = m_callback;
					var latitude = m_service.Latitude;
					var longitude = m_service.Longitude;
					var description = m_service.ErrorDescription;
					Dispose();
					callback(this, latitude, longitude, description);
				}
			}
		}

		/// <summary>
		/// Scale of the screen as received from the driver (DPI/96)
		/// </summary>
		public static float ScreenScale = 1.0f;

        /// <summary>
        /// Used for logging of feature usage.
        /// </summary>
        public static System.Action<string, string, string> LogFeature;
        /// <summary>
        /// Used for logging every setup of the control properties in the javascript context.
        /// </summary>
        public static System.Action<string, object> LogUiCommand;
        /// <summary>
        /// Used for notifying user about unhandled exceptions.
        /// </summary>
        public static System.Action<Exception> ExceptionLogger;

		public static string GoogleMapId { get; set; }
		public static string GoogleApiKeyiOS { get; set; }
		/// <summary>
		/// Creates the platform's application style; set by the platform.
		/// </summary>
		public static Func<IAppStyle> CreateAppStyleDelegate { get; set; }
		/// <summary>
		/// Shows the live-preview indicator that runs the action when clicked; disposing the result hides it.
		/// </summary>
		public static Func<Action, IDisposable> CreateLivePreviewIndicator { get; set; }
		/// <summary>
		/// Keeps the screen on while called with true; set by the platform.
		/// </summary>
		public static Action<bool> PreventScreenOff { get; set; }
		/// <summary>
		/// Content page of the image editor, relative to the web content folder.
		/// </summary>
		public static string ImageEditorContentPage { get; set; } = "www/ImageEditor/index.html";
		public static bool SaveCapturedImagesToGallery { get; set; }
		public static bool LegacyImageEditor { get; set; }
		/// <summary>
		/// Encoding name for plain-text documents; null or empty means UTF-8.
		/// </summary>
		public static string DefaultTextViewEncoding { get; set; }
	}

	/// <summary>
	/// Loads an image from bytes at the given size; colorize is an ARGB tint, 0 for none.
	/// </summary>
	public delegate object LoadImageDelegate(byte[] data, int width, int height, int colorize = 0);
}
