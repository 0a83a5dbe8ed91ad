/*
 * Reads and writes list views as line-based text. Each view starts with a "V<digit>" header, then
 * its name and kind, then version-dependent lines from v9 down to v4, the fetch, and template rows
 * ending at an empty line. Private views for an entity live in one "<entity>_PrivateViews.txt"
 * file in Configuration storage. Saving always rewrites that whole file, or deletes it when no
 * views remain. Reading and writing list the fields in the same order, so both must change
 * together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MobileCrm.UI
{
	public class ViewParser
	{
		public const string SearchResultsViewName = "@@SearchResults";

		/// <summary>
		/// 0xFFFF accepts any view whose kind has one of its low 16 bits set.
		/// </summary>
		public static List<ViewDefinition> LoadListViews(string entityName)
		{
			using (TextReader reader = ((IDynamicEntityList)ControllerFactory.Instance.GetListController(entityName)).OpenConfiguration())
			{
				List<ViewDefinition> views = new List<ViewDefinition>();
				LoadViewDefinition(reader, entityName, 0xFFFF, null, views);
				return views;
			}
		}

		/// <summary>
		/// ReadView has already read the header, name and kind when consumer runs; consumer reads
		/// the rest of the view from reader. Returning true stops the scan and makes ParseViews
		/// return true; reaching the end returns false.
		/// </summary>
		public static bool ParseViews<T>(TextReader reader, T context, ParseViewHandler<T> consumer)
		{
			int kind;
			int version;
			string name;

			while ((name = ReadView(reader, out kind, out version)) != null)
			{
				if (consumer(context, name, kind, version, reader))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Skips lines until a header of version 2 or higher, then returns the next line as the
		/// name and parses the line after it as the kind with invariant digits. At end of input it
		/// returns null.
		/// </summary>
		public static string ReadView(TextReader reader, out int kind, out int version)
		{
			kind = 0;
			version = 0;

			string line;
			while ((line = reader.ReadLine()) != null)
			{
				version = TryParseVersion(line);
				if (version >= 2) // min. version with View Definition
				{
					line = reader.ReadLine(); // view name
					kind = int.Parse(reader.ReadLine(), NumberFormatInfo.InvariantInfo); // kind & mode
					return line;
				}
			}

			return null;
		}

		public static int TryParseVersion(string line)
		{
			// Only two-character lines count, so "V9" gives 9 while "V10" gives 0 and is treated
			// as an ordinary line.
			if (line.Length == 2 && line[0] == 'V')
				return line[1] - '0';
			return 0;
		}

		public static string MakePrivateViewName(string entityName)
		{
			return entityName + "_PrivateViews.txt";
		}

		/// <summary>
		/// The localized new-view name, numbered from 2 when a private view of the entity already
		/// has it.
		/// </summary>
		public static string GetNextNewViewName(string entityName)
		{
			// A missing private-view file counts as no names. Example: with base name B, and B and
			// "B 2" already used, the loop returns "B 3".
			var names = LoadPrivateViews(entityName, ViewMode.Default) ?? new List<string>();
			string baseName = Localization.Get("View.NewView"), name = baseName;
			for (int i = 2; names.Exists(n => string.Equals(n, name, StringComparison.CurrentCultureIgnoreCase)); i++)
				name = baseName + " " + i;
			return name;
		}

		public static List<string> LoadPrivateViews(string entityName, ViewMode listMode)
		{
			string privateViewName = MakePrivateViewName(entityName);
			Configuration config = Configuration.Instance;

			if (config.FileExists(privateViewName))
			{
				List<string> privateViews = new List<string>();
				using (StreamReader reader = config.OpenStorageReader(privateViewName))
				{
					int kind;
					int version;
					string name;
					while ((name = ReadView(reader, out kind, out version)) != null)
					{
						// Bit 0 is always included besides the mode's bit; for a mode with numeric
						// value 2 the mask is 0b101.
						int mask = 1 << (int)listMode | 1; // include popup filter always
						if ((kind & mask) != 0)
							privateViews.Add(name);
					}
				}
				// Sort the views by name
				privateViews.Sort((string a, string b) => string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase));
				return privateViews;
			}

			// Null, not an empty list, tells callers that the entity has no private-view file at
			// all.
			return null;
		}

		public static void LoadPrivateViewDefinitions(string entityName, List<ViewDefinition> views)
		{
			string privateViewName = MakePrivateViewName(entityName);
			Configuration config = Configuration.Instance;

			if (config.FileExists(privateViewName))
			{
				using (StreamReader reader = config.OpenStorageReader(privateViewName))
				{
					LoadViewDefinition(reader, entityName, 0xFFFF, null, views);
				}
			}
		}

		public static void LoadViewDefinition(TextReader reader, string entityName, ViewMode listMode, string viewName, List<ViewDefinition> views)
		{
			int mask = 1 << (int)listMode | 1; // include popup filter always
			LoadViewDefinition(reader, entityName, mask, viewName, views);
		}

		public static void LoadViewDefinition(TextReader reader, string entityName, int loadMask, string viewName, List<ViewDefinition> views)
		{
			int kind;
			int version;
			string name;
			while ((name = ReadView(reader, out kind, out version)) != null)
			{
				// With a viewName only the first matching view is loaded, and the loop then stops.
				if ((kind & loadMask) != 0 && (viewName == null || name == viewName))
				{
					ViewDefinition view = new ViewDefinition();
					view.EntityName = entityName;
					view.Version = version;
					view.Kind = kind;
					view.Name = name;

					// v9
					if (version >= 9)
					{
						view.OnChangeRule = reader.ReadLine();
						view.OnButtonRule = reader.ReadLine();
						view.OnCellClickRule = reader.ReadLine();
						// The first reserved line holds the workflow variables; the other two are
						// read and discarded to keep the v9 layout aligned.
						view.WorkflowVariables = reader.ReadLine();
						reader.ReadLine();
						reader.ReadLine();
					}

					// v8
					if (version >= 8)
					{
						view.IFrameUrl = reader.ReadLine();
						view.MaxColumns = reader.ReadLine();
						var autoHeader = reader.ReadLine();
						// An empty line leaves AutoHeaders null rather than an empty string.
						if (!string.IsNullOrEmpty(autoHeader))
							view.AutoHeaders = autoHeader;
						view.OnSaveRule = reader.ReadLine();
					}

					// v7
					if (version >= 7)
					{
						view.MultiSelectCommands = reader.ReadLine();
						view.DateFields = reader.ReadLine();
						view.AutoWideWidth = reader.ReadLine();
					}

					// v6
					if (version >= 6)
					{
						view.AllowedSortFields = reader.ReadLine();
						view.AllowedFilterFields = reader.ReadLine();
					}

					// v5
					if (view.Version >= 5)
					{
						string selector = reader.ReadLine();
						if (!string.IsNullOrEmpty(selector))
							view.Selector = selector;
					}

					// v4
					if (view.Version >= 4)
						view.Buttons = reader.ReadLine();

					// v1
					view.Fetch = reader.ReadLine();

					view.Templates = new List<string>();
					string fieldRow;
					// Template rows run until the first empty line or the end of input.
					while (!string.IsNullOrEmpty(fieldRow = reader.ReadLine()))
						view.Templates.Add(fieldRow);

					views.Add(view);

					if (viewName != null)
						break;
				}
			}
		}

		public static void SaveViewDefinition(string entityName, ViewDefinition view, string replaceName)
		{
			List<ViewDefinition> views = new List<ViewDefinition>();
			ViewParser.LoadPrivateViewDefinitions(entityName, views);

			// The view is matched by replaceName; when nothing matches, it is appended as a new
			// view.
			int indexToReplace = views.IndexOf(x => x.Name == replaceName);
			if (indexToReplace >= 0)
				views[indexToReplace] = view;
			else
				views.Add(view);

			ViewParser.SavePrivateViewDefinitions(entityName, views);
		}

		public static void SavePrivateViewDefinitions(string entityName, List<ViewDefinition> views)
		{
			string privateViewName = MakePrivateViewName(entityName);
			Configuration config = Configuration.Instance;

			// An empty list deletes the file instead of leaving an empty one.
			if (views.Count > 0)
			{
				using (StreamWriter writer = config.OpenStorageWriter(privateViewName, false))
				{
					foreach (ViewDefinition view in views)
						SaveViewDefinition(view, writer);
				}
			}
			else
			{
				if (config.FileExists(privateViewName))
					config.DeleteFile(privateViewName);
			}
		}

		private static void SaveViewDefinition(ViewDefinition view, StreamWriter writer)
		{
			// The version, name and kind lines form the header that ReadView looks for.
			writer.WriteLine("V" + view.Version);
			writer.WriteLine(view.Name);
			writer.WriteLine(view.Kind);

			// v9
			if (view.Version >= 9)
			{
				writer.WriteLine(view.OnChangeRule);
				writer.WriteLine(view.OnButtonRule);
				writer.WriteLine(view.OnCellClickRule);
				writer.WriteLine(view.WorkflowVariables);
				// Placeholders for the two lines the reader discards.
				writer.WriteLine();
				writer.WriteLine();
			}

			// v8
			if (view.Version >= 8)
			{
				writer.WriteLine(view.IFrameUrl);
				writer.WriteLine(view.MaxColumns);
				writer.WriteLine(view.AutoHeaders);
				writer.WriteLine(view.OnSaveRule);
			}

			// v7
			if (view.Version >= 7)
			{
				writer.WriteLine(view.MultiSelectCommands);
				writer.WriteLine(view.DateFields);
				writer.WriteLine(view.AutoWideWidth);
			}

			// v6
			if (view.Version >= 6)
			{
				writer.WriteLine(view.AllowedSortFields);
				writer.WriteLine(view.AllowedFilterFields);
			}

			// v5
			if (view.Version >= 5)
				writer.WriteLine(view.Selector);

			// v4
			if (view.Version >= 4)
				writer.WriteLine(view.Buttons);

			// Fetch
			writer.WriteLine(view.Fetch);

			foreach (string field in view.Templates)
				writer.WriteLine(field);

			// The empty line ends the template rows for the reader.
			writer.WriteLine();
		}
	}
}
