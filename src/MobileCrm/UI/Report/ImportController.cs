/*
 * Imports a CSV file into records of one entity. ShowImportFileDialog lets the user pick a file,
 * reads its lines and guesses the separator, then opens a modal form where each CSV column is
 * mapped to an entity field. Changing the separator or the header option rebuilds the mapping
 * rows, and Execute runs ImportData on a background thread. ImportData parses rows into typed
 * values, drops rows whose unique column repeats in the file or already exists in storage,
 * resolves lookup names to references and saves in batches of 500. Execute relies on the detail
 * view order: Separator, HasHeader, Unique, then one row per column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Online;
using Renvaren.UI;

namespace MobileCrm.UI.Report
{
	/// <summary>
	/// Form controller holding the raw file lines and the target entity; the detail view it builds
	/// also serves as the column-to-field map that Execute reads back.
	/// </summary>
	public class ImportController : FormController
	{
		/// <summary>
		/// Only preselects the Separator combo; after that, GetSeparator reads the combo instead.
		/// </summary>
		private readonly CsvSeparator m_initSeparator;
		/// <summary>
		/// Every line of the file except a "sep=" hint line; when headers are used, the header is
		/// still at index 0.
		/// </summary>
		private readonly IList<string> m_data;
		private readonly MetaEntity m_meta;
		private IDetailView m_detailView;

		/// <summary>
		/// The DocumentReady handler is attached before ExecuteAction, so the chosen file is
		/// handled once it is selected. Nothing happens when no document service exists, the path
		/// is empty or the file has no lines.
		/// </summary>
		public static void ShowImportFileDialog(IForm form, MetaEntity meta)
		{
			var ds = Platform.GetService<IDocumentService>();
			if (ds != null)
			{
				ds.Form = form;
				ds.DocumentReady += (_, e) =>
				{
					if (!string.IsNullOrEmpty(e.FilePath))
					{
						var data = new List<string>(1000);
						using (var stream = System.IO.File.OpenRead(e.FilePath))
						using (var reader = new System.IO.StreamReader(stream))
						{
							string line;
							while ((line = reader.ReadLine()) != null)
							{
								data.Add(line);
							}
						}

						if (data.Count > 0)
						{
							// The default follows the culture: a culture whose currency decimal
							// separator is "," starts with SemiColon, any other starts with Comma.
							var separator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator == "," ? CsvSeparator.SemiColon : CsvSeparator.Comma;
							var firstLine = data[0];
							// A first line of exactly "sep=X" is an explicit hint, e.g. "sep=|"
							// selects Pipe and an unlisted character keeps the default. The line
							// is removed in either case, so it is never read as data or header.
							// Without a hint, a tab in the first line wins over a semicolon, and
							// if neither is present the culture default stays.
							if (firstLine.StartsWith("sep=") && firstLine.Length == 5)
							{
								switch (firstLine[4])
								{
									case '\t':
										separator = CsvSeparator.Tab;
										break;
									case ',':
										separator = CsvSeparator.Comma;
										break;
									case ';':
										separator = CsvSeparator.SemiColon;
										break;
									case '|':
										separator = CsvSeparator.Pipe;
										break;
								}
								data.RemoveAt(0);
							}
							else if (firstLine.IndexOf('\t') >= 0) separator = CsvSeparator.Tab;
							else if (firstLine.IndexOf(';') >= 0) separator = CsvSeparator.SemiColon;
							
							new ImportController(meta, data, separator).ShowModal();
						}
					}
				};
				ds.ExecuteAction(DocumentAction.SelectFile);
			}
		}

		public ImportController(MetaEntity meta, IList<string> data, CsvSeparator separator)
		{
			DisposeOnClose = true;
			m_meta = meta;
			m_data = data;
			m_initSeparator = separator;
		}

		/// <summary>
		/// Adds the two fixed items Separator and HasHeader first, because CreateFieldMap keeps
		/// exactly two items and rebuilds everything after them.
		/// </summary>
		protected override void Initialize()
		{
			base.Initialize();

			Form.IsWideModal = true;
			Form.Caption = Localization.Get("Cmd.Import");

			m_detailView = Form.AddDetailView("General", Localization.Get("DetailView.General"));

			var list = DetailViewBuilder.GetListFromEnum(typeof(CsvSeparator), "Separator", false);
			AddComboItem("Separator", m_initSeparator, list);

			var style = ControllerFactory.Instance.DefaultDetailItemStyle;
			// HasHeader starts checked, so column-to-field matching by header name is on by
			// default.
			m_detailView.AddItem(typeof(IDetailItemCheckBox), "HasHeader", Localization.Get("ImportForm.HasHeader"), false, true, style, false);

			CreateFieldMap();

			m_detailView.ItemChanged += M_detailView_ItemChanged;
			m_detailView.DataSource = new object();

			Form.PrimaryCommand = Command.Create(this, "Execute", (ImportController _) => Execute());
		}

		/// <summary>
		/// Only Separator and HasHeader rebuild the map; Execute reads the mapping combos directly.
		/// </summary>
		void M_detailView_ItemChanged(object sender, DetailViewItemArgs e)
		{
			var itemName = e.Item.Name;
			if (itemName == "Separator" || itemName == "HasHeader")
			{
				CreateFieldMap();
			}
		}

		/// <summary>
		/// Reads all form values on the UI thread before the worker starts. The worker then uses
		/// only these copies and m_data, and posts the result back through InvokeOnMainThread so
		/// the wait indicator and the message are handled on the main thread.
		/// </summary>
		private void Execute()
		{
			var online = Configuration.Instance.IsOnline;
			var headers = new List<string>();
			// Index 3 is the first column row, after Separator, HasHeader and Unique, so
			// headers[i] holds the field name chosen for CSV column i, or "" for no action.
			for (int i = 3; i < m_detailView.Count; i++)
			{
				var header = m_detailView[i].Value as string;
				headers.Add(header);
			}

			bool hasHeader = true.Equals(m_detailView["HasHeader"].Value);
			var sep = GetSeparator();
			// -1 means no unique column was chosen.
			var uniqueIndex = (m_detailView["Unique"].Value as int?) ?? -1;

			var wait = Form.ShowLocalizedWait("Msg.Saving");
			new Thread(() =>
			{
				Exception exception = null;
				string result = null;
				try
				{
					result = ImportData(m_meta, hasHeader, sep, headers, m_data, online, uniqueIndex);
				}
				catch (Exception ex)
				{
					// Any exception, including a save timeout, is captured here and shown as an
					// error instead of escaping the thread.
					exception = ex;
				}

				OnlineRepository.InvokeOnMainThread(_ =>
				{
					wait.Dispose();
					if (exception != null)
						Form.SayError(exception);
					else
						Form.SayText(result);
				}, null);
			}).Start();
		}

		/// <summary>
		/// Rebuilds the Unique combo and one combo per CSV column, using the first line of the
		/// file.
		/// </summary>
		private void CreateFieldMap()
		{
			var noActionLabel = "[" + Localization.Get("Merge.StatusNoAction") + "]";

			// remove field rows from input detail view
			const int STD_DETAIL_VIEW_SIZE = 2;
			while (m_detailView.Count > STD_DETAIL_VIEW_SIZE)
				m_detailView.RemoveItem(STD_DETAIL_VIEW_SIZE);

			// get meta fields
			var fields = new List<KeyValuePair<string, object>>();
			// Offers only fields that can be written from text: metadata, image, state, virtual
			// and system audit fields are skipped, and so are lookups with no target entity.
			foreach (MetaProperty p in m_meta.Properties)
			{
				if (p.Type != CrmType.MetaProperty && p.Type != CrmType.Image && 
					p.Type != CrmType.State && !p.IsVirtual && !Metadata.IsSystemAuditField(p.Name) && (!p.IsReference || (p.Targets != null && p.Targets.Length > 0)))
					fields.Add(new KeyValuePair<string, object>(Localization.Get(m_meta.Name, p.Name), p.Name));
			}
			fields.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.CurrentCultureIgnoreCase));
			// The no-action entry maps to "" and is placed first, so ImportData skips columns left
			// on it.
			fields.Insert(0, new KeyValuePair<string, object>(noActionLabel, ""));

			// get csv columns
			var sep = GetSeparator();
			// The column count comes from the first line alone. Without headers its cells are
			// replaced by "Column 1", "Column 2" and so on.
			var headers = SplitString(m_data[0], sep);
			bool hasHeader = true.Equals(m_detailView["HasHeader"].Value);
			if (!hasHeader)
				headers = Enumerable.Range(0, headers.Length).Select(i => "Column " + (i + 1)).ToArray();
			var columns = headers.Select((h, i) => new KeyValuePair<string, object>(h, i)).ToList();
			// Unique combo values are column indexes, with -1 meaning none.
			columns.Insert(0, new KeyValuePair<string, object>(noActionLabel, -1));

			// create "Unique" item
			AddComboItem("Unique", -1, columns);

			// create field items
			for (int i = 0; i < headers.Length; i++)
			{
				var hdr = headers[i];
				var value = "";

				if (hasHeader)
				{
					// With headers, a column is preselected when its header equals a field's
					// display label or logical name ignoring case, e.g. header "NAME" matches a
					// field named "name".
					var match = fields.FirstOrDefault(kv =>
						string.Compare(kv.Key, hdr, StringComparison.OrdinalIgnoreCase) == 0 ||
						string.Compare((string) kv.Value, hdr, StringComparison.OrdinalIgnoreCase) == 0);
					// With no match, FirstOrDefault gives a default pair whose Value is null, so
					// the column stays on no action.
					if (match.Value != null)
						value = (string)match.Value;
				}

				var item = AddComboItem("field" + i, value, fields);
				item.Label = hdr;
			}
		}

		/// <summary>
		/// Splits one CSV line. A quote opens a quoted section only at the start of a field, a
		/// doubled quote inside it yields one quote, and separators inside quotes are kept. E.g.
		/// a,"b,""c""",d gives a, then b,"c", then d. A quote in mid-field is kept as text, and a
		/// trailing empty field is not returned, so "a," gives one item.
		/// </summary>
		private static string[] SplitString(string s, char sep)
		{
			var arr = new List<string>(20);
			var sb = new StringBuilder();
			bool inQ = false;
			for (int i = 0; i < s.Length; i++)
			{
				var ch = s[i];
				if(ch == sep && !inQ)
				{
					arr.Add(sb.ToString());
					sb.Length = 0;
				}
				else if(inQ && ch == '"' && s.ElementAtOrDefault(i + 1) == '"')
				{
					sb.Append(ch);
					i++;
				}
				else if (ch == '"')
				{
					if(inQ)
					{
						inQ = false;
					}
					else if(sb.Length == 0)
					{
						inQ = true;
					}
					else
						sb.Append(ch);
				}
				else
					sb.Append(ch);
			}
			if(sb.Length > 0)
				arr.Add(sb.ToString());
			
			return arr.ToArray();
		}

		/// <summary>
		/// Works in four passes. It parses rows into typed values for each mapped column, removes
		/// rows whose unique value already exists in storage, replaces lookup text with references
		/// found by primary name, and finally creates and saves the entities. It returns a summary
		/// text.
		/// </summary>
		private static string ImportData(MetaEntity meta, bool hasHeader, char sep, List<string> map, IList<string> data, bool online, int uniqueIndex)
		{
			var logSb = new StringBuilder();
			int dupCount = 0;
			int rowIndex = 0;
			if (hasHeader)
				rowIndex++;

			var availableEnums = new Dictionary<string, Dictionary<string, int>>();
			const string dateFormat = "YYYY-MM-DD hh:mm:ss/YYYY-MM-DD";
			var inDateFormat = dateFormat.Split('/');
			var inCulture = System.Globalization.CultureInfo.InvariantCulture;
			var lkpRefFetches = new Dictionary<string, HashSet<string>>();
			bool hasStandardField = false;
			var uniqueValues = new HashSet<string>();

			var values = new List<object[]>(data.Count);
			for (; rowIndex < data.Count; rowIndex++)
			{
				bool isValidRow = true;
				// Each row array is indexed like map. Mapped columns beyond the row's cells, and
				// unmapped columns, stay null.
				object[] ent = new object[map.Count];
				var row = SplitString(data[rowIndex], sep);
				for (var colIndex = 0; colIndex < row.Length && colIndex < map.Count; colIndex++)
				{
					var fieldName = map[colIndex];
					if (!string.IsNullOrEmpty(fieldName))
					{
						var field = meta[fieldName];
						if (field != null)
						{
							object fieldValue = null;
							var cellText = row[colIndex];
							if (!string.IsNullOrEmpty(cellText))
							{
								if (colIndex == uniqueIndex)
								{
									// HashSet.Add returns false for a repeated value, so the
									// second and later rows with the same unique text count as
									// duplicates. Rows with an empty unique cell are never
									// checked.
									isValidRow = uniqueValues.Add(cellText);
								}

								switch (field.Type)
								{
									case CrmType.Boolean:
										// Only "true", "True" and "1" give true; any other
										// non-empty text gives false.
										fieldValue = cellText == "true" || cellText == "True" || cellText == "1";
										break;
									case CrmType.Integer: {
										// Unparsable numbers become 0 and do not reject the row;
										// parsing uses the current culture.
										if (!int.TryParse(cellText, out var val)) val = 0;
										fieldValue = val;
										break; }
									case CrmType.Double: {
										if (!double.TryParse(cellText, out var val)) val = 0;
										fieldValue = val;
										break; }
									case CrmType.Decimal:
									case CrmType.Money: {
										if (!decimal.TryParse(cellText, out var val)) val = 0;
										fieldValue = val;
										break; }
									case CrmType.Picklist:
									case CrmType.State: {
										// Picklist labels are built once per field from localized
										// strings keyed "entity.field.number", mapping display
										// text to that number. E.g. a key ending ".3" whose text
										// matches the cell yields 3, and unknown text falls back
										// to the field default.
										if (!availableEnums.TryGetValue(fieldName, out var enumValues))
										{
											enumValues = new Dictionary<string, int>();
											var prefix = meta.Name + "." + fieldName + ".";
											foreach (var kv in Localization.StringTable)
											{
												if (kv.Key.StartsWith(prefix) && int.TryParse(kv.Key.Substring(prefix.Length), out var val))
													enumValues[kv.Value] = val;
											}
											availableEnums[fieldName] = enumValues;
										}

										if (enumValues.TryGetValue(cellText, out var v))
										{
											fieldValue = v;
										}
										else
										{
											fieldValue = field.DefaultValue;
										}
										break; }
									case CrmType.DateTime: {
										// Tries the listed exact formats with the invariant
										// culture first, then current-culture parsing; text that
										// fails both leaves the value null.
										if (!DateTime.TryParseExact(cellText, inDateFormat, inCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var val))
										{
											if(DateTime.TryParse(cellText, out val))
												fieldValue = val;
											else
												fieldValue = null;
										}
										else
											fieldValue = val;
										break; }
									case CrmType.String:
									case CrmType.Unknown:
									case CrmType.EntityName:
										fieldValue = cellText;
										// Lookup names are resolved later only when this flag is
										// set, that is, when some string-type or lookup column was mapped.
										hasStandardField = true;
										break;
									// Lookup and owner cells keep their text here; a later pass
									// replaces it with a reference.
									case CrmType.Lookup:
									case CrmType.Owner:
										fieldValue = cellText;
										hasStandardField = true;
										break;
								}
							}
							ent[colIndex] = fieldValue;
						}
					}
				}
				if (isValidRow)
					values.Add(ent);
				else
					dupCount++;
			}

			// find all ID for non-guid lookups
			int existingCount = 0;
			// Queries existing records whose unique field matches any value from the file, then
			// removes the matching rows ignoring case and counts them as existing.
			if(uniqueValues.Count > 0)
			{
				var fetch = new Fetch(meta);
				var uniqueField = map[uniqueIndex];
				fetch.Entity.AddAttribute(uniqueField, false);
				fetch.Entity.Filter.In(uniqueField, uniqueValues.ToArray<object>());

				var resvDict = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				foreach(var e in ExecuteFetch(fetch, online))
				{
					if (e.TryGetValue(uniqueField, out var val) && val != null)
						resvDict.Add(val.ToString());
				}

				if (resvDict.Count > 0)
				{
					for (int i = 0; i < values.Count; i++)
					{
						var key = values[i][uniqueIndex] as string;
						if (key != null && resvDict.Contains(key))
						{
							// i-- keeps the loop on the element that moved into the removed slot.
							values.RemoveAt(i--);
							existingCount++;
						}
					}
				}
			}

			if(hasStandardField)
			{
				// Collects the distinct texts for each reference column, so every name is fetched
				// only once.
				foreach (var val in values)
				{
					for (var colIndex = 0; colIndex < map.Count; colIndex++)
					{
						var fieldName = map[colIndex];
						if(val[colIndex] != null && !string.IsNullOrEmpty(fieldName) && meta[fieldName] != null && meta[fieldName].IsReference)
						{
							if (!lkpRefFetches.TryGetValue(fieldName, out var refFetchNames))
							{
								refFetchNames = new HashSet<string>();
								lkpRefFetches[fieldName] = refFetchNames;
							}
							refFetchNames.Add((string)val[colIndex]);
						}
					}
				}
			}

			if (lkpRefFetches.Count > 0)
			{
				foreach (var kv in lkpRefFetches)
				{
					var targetLkpField = meta[kv.Key];
					var refArr = kv.Value.ToList<object>();

					foreach (var target in targetLkpField.Targets)
					{
						var targetMeta = Metadata.TryGetEntity(target);
						if (targetMeta != null)
						{
							var resvDict = new Dictionary<string, IReference>(StringComparer.OrdinalIgnoreCase);
							// Names are queried in chunks of 500; e.g. 1201 names take
							// (1201+499)/500 = 3 fetches.
							for (int i = 0; i < (refArr.Count + 499) / 500; i++)
							{
								var fetch = new Fetch(targetMeta);
								fetch.Entity.Filter.In(targetMeta.PrimaryFieldName, refArr.Skip(500 * i).Take(500), false);
								fetch.Entity.AddAttribute(targetMeta.PrimaryKeyName, false);
								fetch.Entity.AddAttribute(targetMeta.PrimaryFieldName, false);

								foreach (var e in ExecuteFetch(fetch, online))
								{
									// Keyed by primary name ignoring case; when several records
									// share a name, the last one fetched wins.
									resvDict[e.PrimaryName] = e;
								}
							}

							var colIndex = map.IndexOf(kv.Key);
							foreach (var val in values)
							{
								IReference rv = null;
								if (val[colIndex] is string text)
								{
									resvDict.TryGetValue(text, out rv);
									// Text with no matching record becomes null, so the lookup is
									// left empty.
									val[colIndex] = rv;
								}
							}
						}
					}
				}
			}

			var repo = DynamicRepository.GetInstance(meta);
			var ents = new List<DynamicEntity>();
			foreach (var val in values)
			{
				SaveRequest req;
				var ent = repo.CreateNewInstance();
				for (var colIndex = 0; colIndex < map.Count; colIndex++)
				{
					ent.TrySetValue(map[colIndex], val[colIndex]);
				}

				// For contacts and leads, the primary name field is filled from the name parts
				// through MakeFullName.
				if(ent.EntityName == "contact" || ent.EntityName == "lead")
				{
					var name = Metadata.MakeFullName(ent);
					ent.TrySetValue(ent.Meta.PrimaryFieldName, name);
				}

				ents.Add(ent);
				// Saves every 500 entities and after the last row. Each batch blocks for up to
				// three minutes, and a timeout throws out of ImportData. A failed batch stops
				// further saving and is written to the log.
				if (ents.Count == 500 || val == values[values.Count - 1])
				{
					var signal = new Signal(false, false);
					req = new SaveMultipleRequest {Entities = ents, Callback = r => signal.Notify()};
					OnlineRepository.AddRequest(req, online);
					if (!signal.Wait(180000)) //wait up to 3 minutes
					{
						throw new TimeoutException("Timeout while waiting for import save");
					}

					if (req.Exception != null)
					{
						logSb.AppendLine("Exception while importing:" + req.Exception);
						break;
					}
					ents.Clear();
				}
			}

			// Reports values.Count, the rows kept after the duplicate and existing checks, out of
			// all data rows.
			int totalRowCount = data.Count - (hasHeader ? 1 : 0);
			logSb.Append("Imported: ").Append(values.Count).Append("/").Append(totalRowCount).AppendLine();
			if (dupCount > 0)
				logSb.Append("Duplicates: ").Append(dupCount).AppendLine();
			if (existingCount > 0)
				logSb.Append("Existing: ").Append(existingCount).AppendLine();

			return logSb.ToString();
		}

		/// <summary>
		/// Lazily yields every record of a fetch, 500 per page, while HasMoreRecords stays true. A
		/// page is requested only when enumeration reaches it, and the request is disposed when
		/// enumeration ends.
		/// </summary>
		private static IEnumerable<DynamicEntity> ExecuteFetch(Fetch f, bool online)
		{
			var repo = new DynamicRepository(f);
			using (var request = new LoadRequest())
			{
				request.HasMoreRecords = true;
				request.Repository = repo;
				request.PageSize = 500;
				if (!f.IsAggregate && string.IsNullOrEmpty(f.Distinct))
					request.IsDistinct = f.CheckNeedsDistinct();
				if (!string.IsNullOrEmpty(f.Count))
					request.MaxCount = int.Parse(f.Count);

				while (request.HasMoreRecords)
				{
					ExecuteRequest(request, online);
					var res = request.Result;
					if (res != null)
					{
						foreach (var item in res) yield return item;
						res.Clear();
					}
				}
			}
		}

		/// <summary>
		/// Blocks the calling thread until the request's callback fires. It throws a
		/// TimeoutException after three minutes and rethrows any exception the request recorded.
		/// </summary>
		internal static void ExecuteRequest(LoadRequest r, bool online)
		{
			var signal = new Signal(false, true);
			r.Callback = _ => signal.Notify();
			OnlineRepository.AddRequest(r, online);
			if (!signal.Wait(180000)) //wait up to 3 minutes
				throw new TimeoutException("Timeout while waiting for report data");
			r.Callback = null;
			if(r.Exception != null)
				throw r.Exception;
		}

		/// <summary>
		/// Turns the combo value into a character; an unknown value falls back to comma.
		/// </summary>
		private char GetSeparator()
		{
			switch ((CsvSeparator)(int)m_detailView["Separator"].Value)
			{
				case CsvSeparator.Comma:		return ',';
				case CsvSeparator.SemiColon:	return ';';
				case CsvSeparator.Tab:			return '\t';
				case CsvSeparator.Pipe:			return '|';
			}
			return ',';
		}

		/// <summary>
		/// The list items are KeyValuePairs: the combo shows Key and stores Value, so the item's
		/// value is the chosen pair's Value.
		/// </summary>
		private IDetailItem AddComboItem(string name, object value, object dataSource)
		{
			var style = ControllerFactory.Instance.DefaultDetailItemStyle;
			var item = (IDetailItemComboBox)m_detailView.AddItem(typeof(IDetailItemComboBox), name, Localization.Get("ImportForm", name), false, value, style, false);
			item.DisplayMember = "Key";
			item.ValueMember = "Value";
			item.ListDataSource = dataSource;
			return item;
		}
	}
}
