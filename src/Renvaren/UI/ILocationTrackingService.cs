using System;

namespace Renvaren.UI
{
	public static class LocationTracking
	{
		/// <summary>
		/// Loaded lazily from the platform on first read of Instance; a failed lookup is tried
		/// again on each read.
		/// </summary>
		private static ILocationTrackingService _instance;

		/// <summary>
		/// Gets a value indicating if location tracking service is available on this device.
		/// </summary>
		public static bool IsAvailable { get { return Instance != null; } }
		/// <summary>
		/// Location tracking service instance.
		/// </summary>
		public static ILocationTrackingService Instance
		{
			get
			{
				if (_instance == null)
					_instance = Platform.GetService<ILocationTrackingService>();
				return _instance;
			}
			set
			{
				_instance = value;
			}
		}
		/// <summary>
		/// Returns a value indicating whether this tracking service has been started.
		/// </summary>
		public static bool IsStarted
		{
			// Reads the field directly, so the service is not created just to check whether it is
			// running.
			get
			{
				return _instance != null && _instance.IsStarted;
			}
		}

		/// <summary>
		/// Stops date collection.
		/// </summary>
		public static void Stop()
		{
			// Has no effect when the service has never been loaded.
			if (_instance != null)
				_instance.Stop();
		}

        /// <summary>
        /// Enables timers when application goes to background.
        /// </summary>
		public static void OnGoingToBackground()
		{
			if (_instance != null)
				_instance.OnGoingToBackground();
		}
	}

}
