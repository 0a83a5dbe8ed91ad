using System;
using System.Collections.Generic;

namespace MobileCrm.Model
{
	/// <summary>
	/// Name-to-value map of an enum for the enum pickers; the zero member (None, no answer) is not offered.
	/// </summary>
	public static class EnumDictionaryExtensions
	{
		public static Dictionary<string, int> ToDictionary(this Enum value)
		{
			var list = new Dictionary<string, int>();
			foreach (var name in Enum.GetNames(value.GetType()))
			{
				var number = Convert.ToInt32(Enum.Parse(value.GetType(), name));
				if (number != 0)
					list[name] = number;
			}
			return list;
		}
	}
}
