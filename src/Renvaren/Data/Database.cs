using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Renvaren.Data
{
	/// <summary>
	/// The application's main database and helpers for connection strings and SQL scripts.
	/// </summary>
	public static class Database
	{
		public static IDatabase Instance { get; set; }

		public static string MakeConnectionString(string path, string password = null)
		{
			var sb = new StringBuilder("Data source=").Append(path);
			if (password != null)
				sb.Append(";password=").Append(password);
			return sb.ToString();
		}

		/// <summary>
		/// Turns a schema script written in SQL Server dialect into the text SQLite executes (and stores in sqlite_master):
		/// line ends become '\n', '--' comment lines go, ROWGUIDCOL is dropped and newid() becomes randomblob(16),
		/// the 16-byte form GUIDs are stored in.
		/// </summary>
		public static string PrepareScript(string script)
		{
			if (script == null)
				return null;
			script = script.Replace("\r\n", "\n").Replace('\r', '\n');
			script = Regex.Replace(script, @"^[ \t]*--[^\n]*\n?", "", RegexOptions.Multiline);
			script = Regex.Replace(script, @"\s+ROWGUIDCOL\b", "", RegexOptions.IgnoreCase);
			script = Regex.Replace(script, @"\bnewid\(\)", "randomblob(16)", RegexOptions.IgnoreCase);
			return script;
		}

		/// <summary>Escapes a value to be placed inside single quotes in SQL text.</summary>
		public static string EscapeSqlParameter(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}
	}
}
