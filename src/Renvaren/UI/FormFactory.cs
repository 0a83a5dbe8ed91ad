using System;

namespace Renvaren.UI
{
    /// <remarks>
    /// To set  <see cref="Create"/> function, use <see cref="ActivityManager.ActivityCreated"/> as the event handler.
    /// </remarks>
    public static class FormFactory
    {
        /// <summary>
        /// Produces instances of the corresponding form by its #model.
        /// </summary>
        public static Func<IForm> Create { get; set; }

        /// <summary>
        /// Shows an information to user. If name is specified, item of this name is displayed as active and its message is disaplyed. If the item with name doesn't exist, new one is created.
		/// </summary>
		[JSBridgeInvoke(true)]
        public static Func<string, string, bool> ShowToastInfo { get; set; }

		/// <summary>
		/// More advanced version of ShowToastInfo. The third parameter makes it possible for user to specify that the toast was actually a button that can be tapped.
		/// </summary>
		public static Func<string, string, Action, bool> ShowToastInfo2 { get; set; }

        public static bool ThinHomeForm { get; set; }

		/// <summary>
		/// Function which allows to set up status bar on application launch
		/// </summary>
		public static Action<string> SetupStatusBar { get; set; }

		/// <summary>
		/// Gets the value if form has modal open
		/// </summary>
		public static Func<bool> HasModalOpenFn { get; set; }

		/// <summary>
		/// Gets the value if form has modal open
		/// </summary>
		public static bool HasModalOpen()
		{
			// An unset delegate means no modal is open.
			return HasModalOpenFn != null && HasModalOpenFn();
		}

		/// <summary>
		/// Runs an action on the UI thread; set by the platform.
		/// </summary>
		public static Action<Action> InvokeOnUIThreadFn { get; set; }

		public static void InvokeOnUIThread(Action action)
		{
			InvokeOnUIThreadFn(action);
		}
    }
}
