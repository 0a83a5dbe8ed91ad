/*
 * Holds one process-wide exception handler, and a new registration replaces the old one; null
 * exceptions, or no handler, are ignored.
 */
using System;

namespace MobileCrm.Data
{
	public static class Logger
	{
		public static void RegisterLogExceptionDelegate(Action<Exception> logExceptionDelegate)
		{
			_logExceptionDelegate = logExceptionDelegate;
		}

		public static void LogException(Exception exception)
		{
			if (exception != null)
				_logExceptionDelegate?.Invoke(exception);
		}

		static Action<Exception> _logExceptionDelegate = null;
	}
}
