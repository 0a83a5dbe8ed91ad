using System;
using System.Text;

namespace Renvaren.Data
{
	/// <summary>
	/// Writes values into SQL text the way the database stores them (a Guid as the blob of its 16 bytes).
	/// </summary>
	public static class DataConvert
	{
		/// <summary>
		/// Appends the hex digits of the Guid's stored bytes (the inside of an X'...' blob literal).
		/// </summary>
		public static void SerializeGuid(StringBuilder sb, Guid id)
		{
			foreach (var b in id.ToByteArray())
				sb.Append(b.ToString("X2"));
		}

		/// <summary>
		/// Inlines a Guid or whole number as a literal and returns true; any other value is written as a parameter
		/// mark '?' and false is returned, so the caller adds it to its parameters.
		/// </summary>
		public static bool SerializeObject(StringBuilder sb, object value)
		{
			if (value is Guid)
			{
				sb.Append("X'");
				SerializeGuid(sb, (Guid)value);
				sb.Append('\'');
				return true;
			}
			if (value is int || value is long || value is short || value is byte)
			{
				sb.Append(Convert.ToInt64(value));
				return true;
			}
			sb.Append('?');
			return false;
		}
	}
}
