using System;
using System.Collections.Generic;

namespace MobileCrm.Data
{
	/// <summary>
	/// Parses JSON text (see JsonFactory for the value types).
	/// </summary>
	public static class JsonParser
	{
		public static Dictionary<string, object> ParseAsDictionary(string json)
		{
			return JsonFactory.ParseAsDictionary(json);
		}
	}
}
