/*
 * Collects per-cell style strings that a workflow writes for one list row. SetValue records a
 * string under the cell name in path[1], and reads always return null. MakeWoodfordName turns an
 * alias.attribute name into the from.link.attribute chain that EntityVariable resolves, by
 * searching the entity's fetch links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MobileCrm.Data;
using Renvaren.Controls.CommonControls;
using MobileCrm.Data.FetchXml;
using Renvaren.Data;

namespace MobileCrm.UI.Workflow
{
	public class ListRowVariable : AbstractVariable
	{
		public Dictionary<string, string> CellStyle;

		public ListRowVariable() 
		{
		}

		public bool IsDirty
		{
			// Dirty means at least one style is recorded. Assigning any value to IsDirty clears
			// the styles.
			get { return this.CellStyle != null && this.CellStyle.Count > 0; }
			set
			{
				if (this.CellStyle != null)
					this.CellStyle.Clear();
			}
		}

		public override CrmType GetValueType(string[] path)
		{
			if (path.Length != 3)
				throw new InvalidOperationException("Invalid row field '" + string.Join(".", path));
			return CrmType.String;
		}

		public override object GetValue(string[] path)
		{
			return null;
		}

		public override void SetValue(string[] path, object value)
		{
			if (path.Length != 3)
				throw new InvalidOperationException("Invalid row field '" + string.Join(".", path));

			if (this.CellStyle == null)
				this.CellStyle = new Dictionary<string, string>();
			// A later write to the same cell replaces the earlier one. A non-string value fails
			// the cast.
			this.CellStyle[path[1]] = (string)value;
		}

		/// <summary>
		/// For example, with a root link named contact whose To is account and whose Alias is c,
		/// "c.fullname" becomes "account.contact.fullname". Names with no dot, a leading dot or an
		/// unknown alias are returned unchanged.
		/// </summary>
		public static string MakeWoodfordName(string name, DynamicEntity e)
		{
			int i = name.IndexOf('.');
			if (i > 0)
			{
				// Woodford style to parent style conversion alias.attribute -> name.alias.attribute
				string alias = name.Substring(0, i);
				string attributeName = name.Substring(i + 1);
				var sb = new System.Text.StringBuilder();
				if (MakeWoodfordName(sb, e.Repository.Fetch.Entity, alias, attributeName))
					name = sb.ToString();
			}
			return name;
		}

		/// <summary>
		/// Depth-first search. Each link on the way to the alias prepends its To and Name, so a
		/// nested alias gives a longer chain. Nothing is inserted unless the alias is found.
		/// </summary>
		private static bool MakeWoodfordName(System.Text.StringBuilder sb, Entity e, string linkAlias, string attributeName)
		{
			if (e.Links != null)
				foreach (var link in e.Links)
				{
					bool found = false;
					if (link.Alias == linkAlias)
					{
						sb.Insert(0, attributeName);
						found = true;
					}
					else if (MakeWoodfordName(sb, link, linkAlias, attributeName))
						found = true;
					if (found)
					{
						sb.Insert(0, '.');
						sb.Insert(0, link.Name);
						sb.Insert(0, '.');
						sb.Insert(0, link.To);
						return true;
					}
				}
			return false;
		}
	}
}
