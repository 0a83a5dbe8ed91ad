/*
 * Forwards each progress update to a wrapped IProgress and mirrors it as a status bar message. The
 * constructor fetches the status bar service and shows the caption; Dispose releases both the
 * service and the wrapped progress.
 */
using System;
using Android.Widget;

namespace Renvaren.UI.MonoDroid
{
	public class StatusBarBackgroundProgress : IProgress
	{
		IProgress _wrappedProgress;
		IStatusBarMessageService _messageService;

		public StatusBarBackgroundProgress(IProgress wrapped, string caption)
		{
			_wrappedProgress = wrapped;
			_messageService = Platform.GetService<IStatusBarMessageService>();
			_messageService.ShowMessage(caption, 0);
		}

		/// <summary>
		/// Nulling each field after disposing makes a second Dispose do nothing and makes later
		/// Progress calls skip both targets.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_messageService != null)
				{
					_messageService.Dispose();
					_messageService = null;
				}

				if (_wrappedProgress != null)
				{
					_wrappedProgress.Dispose();
					_wrappedProgress = null;
				}
			}
		}

		#region IProgress Members

		public bool Abort { get; set; }

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public bool IsBackground
		{
			get { return true; }
		}

		/// <summary>
		/// For example, label {"Sync", "items"} with percent 40 gives "Sync: items (40%)", and a
		/// null label gives " (40%)".
		/// </summary>
		public void Progress(string[] label, int percent)
		{
			if (_wrappedProgress != null)
				_wrappedProgress.Progress(label, percent);

			if (_messageService != null)
			{
				string message = string.Empty;
				if (label != null)
				{
					if (label.Length > 0)
						message = label[0] ?? string.Empty;

					if (label.Length > 1 && !string.IsNullOrEmpty(label[1]))
						message += ": " + label[1];
				}
				message += string.Format(" ({0}%)", percent);

				_messageService.SetMessage(message);

			}
		}

		#endregion
	}
}
