/*
 * Holds an XRM record as a dictionary from attribute name to value, together with the logical name
 * and the write settings that ICrmWritableEntity requires. Add ignores the type and stores or
 * overwrites the value by name. Meta looks up metadata by logical name on first use and caches it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Renvaren.Common;
using MobileCrm.Data;


namespace MobileCrm.Data.WebService.Xrm
{
	[DebuggerDisplay("{DebugInfo,nq}")]
	public class XrmEntity : Dictionary<string, object>, ICrmWritableEntity
	{
		private MetaEntity _meta;
		public XrmEntity(string entityName)
		{
			LogicalName = entityName;
		}
		#region ICrmWritableEntity Members

		public string LogicalName { get; private set; }

		public string[] PrimaryKey { get; set; }

		public void Add(string name, CrmType type, object value)
		{
			this[name] = value;
		}

		public IEnumerable<KeyValuePair<string, object>> Enumerate() { return this; }

		public string Action { get; set; }

		public void SetLoadedVersion(string name, object value)
		{
		}

		/// <summary>
		/// A missing key returns the default. A stored value of another type, or a null stored for
		/// a value type, throws on the cast.
		/// </summary>
		public TValue TryGetValue<TValue>(string key)
		{
			object o;
			if (TryGetValue(key, out o))
				return (TValue)o;
			return default(TValue);
		}

		public Dictionary<string, object> ExtendedStatusInfo { get; set; }
		public Dictionary<string, Dictionary<string, object>> LookupsToLocalRecords { get; set; }
		#endregion

		public MetaEntity Meta
		{
			get
			{
				// Only a non-null result is cached; a null result is looked up again on the next
				// access.
				if (_meta == null)
				{
					_meta = Metadata.FindEntity(LogicalName);
				}
				return _meta;
			}
		}

		internal object Tag { get; set; }

		internal string DebugInfo
		{
			get
			{
				// The id appears only when "id" holds a non-empty Guid, followed by markers for
				// status info, local lookups and the tag.
				var guid = this.TryGetValue<Guid>("id");
				var id = guid == Guid.Empty ? "" : string.Format(" {0}", guid);
				var count = string.Format("[{0}]", Count);
				var sinfo = ExtendedStatusInfo == null ? "" : " StatusInfo";
				var lookups = LookupsToLocalRecords == null ? "" : " LocalLookups";
				var tag = Tag == null ? "" : " Tag:" + Tag;
				return ("XrmEntity " + Action + " " + LogicalName + " " + count + id + sinfo + lookups + tag).Trim();
			}
		}
	}
}
