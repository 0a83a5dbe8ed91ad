/*
 * Parses a bulk-update configuration string of '#'-separated fields into a read-only settings
 * object. The fields, in order, are form name, maximum record count, label, processing mode,
 * interaction mode and sort list. Only the first two fields are required, and later ones keep
 * their defaults when absent. Each malformed field throws an ArgumentException that quotes the bad
 * text.
 */
using System;
using System.Globalization;

using Renvaren.UI;

using MobileCrm.Util;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using System.Linq;
using System.Threading.Tasks;
using MobileCrm.UI.Hub;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MobileCrm.UI.Controllers
{
	internal sealed class BulkUpdateConfig
	{
		public string FormName { get; private set; }
		public string Label { get; private set; } = "";
		/// <summary>
		/// FromString always overwrites this, because it requires the second field.
		/// </summary>
		public int MaxNumberOfRecords { get; private set; } = 500;
		public ProcessingMode Processing { get; private set; }
		public enum ProcessingMode { Parallel, Sequential };
		public InteractionMode Interaction { get; private set; }
		/// <summary>
		/// The action modes start at 10, apart from the update modes at 0 and 1.
		/// </summary>
		public enum InteractionMode { UpdateGuided, UpdateSilent, ActionGuided=10, ActionSilent }
		/// <summary>
		/// Each entry pairs a field name with true for descending order; it stays empty unless a
		/// non-empty sixth field is given.
		/// </summary>
		public (string, bool Desc)[] Sort { get; private set; } = Array.Empty<(string, bool)>();

		public static BulkUpdateConfig FromString(string configString)
		{
			if (string.IsNullOrEmpty(configString))
				throw new ArgumentNullException(nameof(configString));
			// For example "account#100#Close#Sequential#ActionSilent#name:asc,createdon:desc"
			// gives form account, a cap of 100, label Close, sequential silent actions and two
			// sort keys.
			var parts = configString.Split('#');
			if (parts.Length < 2)
				throw new ArgumentException("Invalid BulkUpdate config: '" + configString + "'");
			var ret = new BulkUpdateConfig { FormName = parts[0] };
			if (parts.Length > 1) {
				// The invariant culture makes the count parse the same way whatever the device
				// locale is.
				if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int mv))
					throw new ArgumentException("Invalid BulkUpdate config - max number of records: '" + parts[1] + "'");
				ret.MaxNumberOfRecords = mv;
			}
			if (parts.Length > 2)
				ret.Label = parts.Length > 2 ? parts[2] : "";
			if (parts.Length > 3) {
				if (!Enum.TryParse<ProcessingMode>(parts[3], out var mv))
					throw new ArgumentException("Invalid BulkUpdate config - processing mode: '" + parts[3] + "'");
				ret.Processing = mv;
			}
			if (parts.Length > 4) {
				if (!Enum.TryParse<InteractionMode>(parts[4], out var mv))
					throw new ArgumentException("Invalid BulkUpdate config - interaction mode: '" + parts[4] + "'");
				ret.Interaction = mv;
			}
			if (parts.Length > 5 && !string.IsNullOrEmpty(parts[5])) {
				// Each comma item must be field:direction, and only lowercase "asc" or "desc" is
				// accepted; text after a second colon is ignored.
				ret.Sort = parts[5].Split(',').Select(x => {
					var fieldDirPair = x.Split(':');
					if (fieldDirPair.Length < 2)
						throw new ArgumentException("Invalid BulkUpdate config - sort: '" + parts[5] + "'");
					var field = fieldDirPair[0];
					var desc = fieldDirPair[1] switch { "desc" => true, "asc" => false, _ => throw new ArgumentException("Invalid BulkUpdate config - sort direction: '" + fieldDirPair[1] + "'") };
					return (field, desc);
				}).ToArray();
			}
			return ret;
		}
	}
}//final namespace
