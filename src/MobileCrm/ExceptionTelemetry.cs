using System;
using System.Collections.Generic;

namespace MobileCrm
{
	/// <summary>
	/// Marks exceptions for the crash reporting (SentryMonitor): excluded ones are not reported, added data goes
	/// with the report (as Exception.Data entries "name.key").
	/// </summary>
	public static class ExceptionTelemetry
	{
		const string ExcludedKey = "MobileCrm.ExcludeFromTelemetry";

		public static void ExcludeFromTelemetry(this Exception ex)
		{
			ex.Data[ExcludedKey] = true;
		}

		public static bool IsExcludedFromTelemetry(this Exception ex)
		{
			return ex.Data.Contains(ExcludedKey);
		}

		public static void AddDataForTelemetry(this Exception ex, string name, params KeyValuePair<string, object>[] items)
		{
			foreach (var item in items)
				ex.Data[name + "." + item.Key] = item.Value;
		}
	}
}
