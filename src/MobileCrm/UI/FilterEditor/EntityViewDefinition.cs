/*
 * Holds one saved entity view and reads and writes lists of them as a text file named after the
 * schema. The file starts with a "V1" line, followed by five lines for each view.
 */
using System.Collections.Generic;
using System.IO;

using System.Text;
using System;

namespace MobileCrm.UI.FilterEditor {
	public class EntityViewDefinition: IComparable<EntityViewDefinition> {

		public string Name { get; set; }
		public bool IsEnabled { get; set; }
		public int Priority { get; set; }
		public string SortProperty { get; set; }
		public SortDirection SortDirection { get; set; }
		public string SerializedFilter { get; set; }

		public int CompareTo(EntityViewDefinition obj) {
			// Sorts by ascending Priority, then by Name ignoring case.
			int result = Priority - obj.Priority;
			if(result != 0) return result;
			return string.Compare(Name, obj.Name, StringComparison.CurrentCultureIgnoreCase);
		}

		static string MakeFileName(string schemaName) { return schemaName + "Views.txt"; }

		public void Deserialize(SimpleStringReader reader) {
			this.Name = reader.ReadLine();
			int flags = int.Parse(reader.ReadLine());
			this.IsEnabled = (flags & 1) != 0;
			// Bit 0 is IsEnabled and the remaining bits are Priority; for example, 7 reads as
			// enabled with priority 3.
			this.Priority = flags >> 1;
			this.SortProperty = reader.ReadLine();
			this.SortDirection = (SortDirection)int.Parse(reader.ReadLine());
			// The filter is stored as UTF-8 in base64, so line breaks inside it cannot break the
			// one-line-per-field layout.
			byte[] data = Convert.FromBase64String(reader.ReadLine());
			SerializedFilter = Encoding.UTF8.GetString(data, 0, data.Length);
		}
		public void Serialize(TextWriter writer) {
			writer.WriteLine(this.Name);
			int flags = (this.IsEnabled ? 1 : 0) | (this.Priority << 1);
			writer.WriteLine(flags);
			writer.WriteLine(this.SortProperty);
			writer.WriteLine((int)this.SortDirection);
			string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(SerializedFilter));
			writer.WriteLine(base64);
		}

		public EntityViewDefinition Clone() {
			//clone via serialization to keep the class invariants
			StringBuilder buffer = new StringBuilder();
			using(StringWriter writer = new StringWriter(buffer)) {
				Serialize(writer);
			}
			using(StringReader reader = new StringReader(buffer.ToString())) {
				EntityViewDefinition result = new EntityViewDefinition();
				result.Deserialize(new SimpleStringReader(reader));
				// The copy differs only by the " - Copy" suffix on its name.
				result.Name = result.Name + " - Copy";
				return result;
			}
		}
		public static List<EntityViewDefinition> Load(string schemaName) {
			List<EntityViewDefinition> result = new List<EntityViewDefinition>();
			string name = MakeFileName(schemaName);
			// A missing file yields an empty list, and any header other than "V1" throws.
			if(Configuration.Instance.FileExists(name)) {
				using(StreamReader reader = Configuration.Instance.OpenStorageReader(name)) {
					SimpleStringReader sreader = new SimpleStringReader(reader);
					string firstLine = sreader.ReadLine();
					if(firstLine != "V1") throw new InvalidOperationException("Invalid view version");
					// Each pass reads exactly five lines; PeekLine only checks whether another
					// view follows.
					while(sreader.PeekLine() != null) {
						EntityViewDefinition item = new EntityViewDefinition();
						item.Deserialize(sreader);
						result.Add(item);
					}
				}
				result.Sort();
			}
			return result;
		}
		public static void Save(string schemaName, IEnumerable<EntityViewDefinition> views) {
			using(StreamWriter writer = Configuration.Instance.OpenStorageWriter(MakeFileName(schemaName), false)) {
				writer.WriteLine("V1");
				foreach(EntityViewDefinition item in views) item.Serialize(writer);
			}
		}

	}
}
