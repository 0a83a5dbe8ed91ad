/*
 * Extracts which fields a quick search should compare from a fetch filter whose like or not-like
 * conditions carry the "@@filter@@" marker, then tests entities against typed search text in
 * memory. The constructor walks the filter tree once, recording each marked attribute with a match
 * kind and removing the marker from the condition value, so the filter object itself is changed.
 * Match tests the text against every recorded field and returns true on the first hit.
 */
using System.Collections.Generic;

using MobileCrm.Data;

namespace MobileCrm.Controllers
{
    public class DynamicEntitySearchQuery
    {
        public const string PrimaryNamePlaceHolder = "@";

        /// <summary>
        /// Pairs of attribute name (or the "@" placeholder for the primary name) and match kind: 1
        /// starts-with, 2 ends-with, 3 contains, 0 matches nothing.
        /// </summary>
        List<KeyValuePair<string, int>> m_searchFields;

        public DynamicEntitySearchQuery(MetaEntity meta, Data.FetchXml.Filter filter)
        {
            m_searchFields = new List<KeyValuePair<string, int>>();
            SetupSearch(meta, filter);

            // With no marked condition, search falls back to the primary name with starts-with
            // matching.
            if (m_searchFields.Count == 0)
            {
                m_searchFields.Add(new KeyValuePair<string, int>(PrimaryNamePlaceHolder, 1));
            }
        }

        private void SetupSearch(MetaEntity meta, Data.FetchXml.Filter filter)
        {
            if (filter.Conditions != null)
            {
                foreach (var condition in filter.Conditions)
                {
                    if (condition.Value != null && (condition.Operator == "like" || condition.Operator == "not-like"))
                    {
                        string pattern = condition.Value as string;
                        if (pattern != null && pattern.IndexOf(PrimaryNamePlaceHolder + PrimaryNamePlaceHolder + "filter" + PrimaryNamePlaceHolder + PrimaryNamePlaceHolder, System.StringComparison.Ordinal) >= 0)
                        {
                            // A trailing '%' sets bit 1 and a leading '%' bit 2, so "%@@filter@@%"
                            // gives 3 (contains).
                            int searchType = 0;
                            if (pattern[pattern.Length - 1] == '%')
                                searchType = 1;
                            if (pattern[0] == '%')
                                searchType |= 2;

                            string attribute = condition.Attribute;
                            MetaProperty prop = meta[attribute];

                            // Names such as "parentidname" or "parentid/name" that the entity
                            // lacks are reduced to "parentid" to find the lookup property.
                            if (prop == null && attribute.EndsWith("name"))
                            {
                                int pos = attribute.Length - 4;
                                if (pos > 1 && attribute[pos - 1] == '/')
                                    --pos;
                                attribute = attribute.Substring(0, pos);
                                prop = meta[attribute];
                            }

                            if (prop != null)
                            {
                                m_searchFields.Add(new KeyValuePair<string, int>(attribute, searchType));
                            }

                            // Removed even when no property was found, so the condition never
                            // keeps the marker.
                            condition.Value = pattern.Replace(PrimaryNamePlaceHolder + PrimaryNamePlaceHolder + "filter" + PrimaryNamePlaceHolder + PrimaryNamePlaceHolder, string.Empty);
                        }
                    }
                }
            }

            // Nested filters are walked recursively.
            if (filter.Filters != null)
            {
                foreach (MobileCrm.Data.FetchXml.Filter f in filter.Filters)
                {
                    this.SetupSearch(meta, f);
                }
            }
        }

        public bool Match(string searchText, DynamicEntity item)
        {
			// Empty text matches everything. A leading '%' or '*' is dropped and forces contains
			// matching on every field; the wildcard alone matches everything.
			if (string.IsNullOrEmpty(searchText))
				return true;

            int searchType = 0;
            if (searchText[0] == '%' || searchText[0] == '*')
            {
                if (searchText.Length == 1)
                {
                    return true;
                }
                searchText = searchText.Substring(1);
                searchType = 3;
            }
            if (m_searchFields != null)
            {
                foreach (var kv in m_searchFields)
                {
                    string searchValue;
                    if (kv.Key == PrimaryNamePlaceHolder)
                    {
                        searchValue = item.PrimaryName;
                    }
                    else
                    {
                        // Lookups compare by their primary name; other values by their string
                        // form, with null becoming empty.
                        var val = item.TryGetValue<object>(kv.Key);
                        if (val is IReference)
                            searchValue = ((IReference)val).PrimaryName ?? string.Empty;
                        else
                            searchValue = string.Empty + val;
                    }

                    // OR-ing the kinds lets a forced contains win, e.g. field kind 1 with "%abc"
                    // gives 3 and looks for "abc" anywhere; kind 0 matches nothing. Comparisons
                    // ignore case under the current culture.
                    int matchType = kv.Value | searchType;
                    if (matchType == 1 && (searchValue.StartsWith(searchText, System.StringComparison.CurrentCultureIgnoreCase)))
                    {
                        return true;
                    }
                    if (matchType == 2 && (searchValue.EndsWith(searchText, System.StringComparison.CurrentCultureIgnoreCase)))
                    {
                        return true;
                    }
                    if (matchType == 3 && (searchValue.IndexOf(searchText, System.StringComparison.CurrentCultureIgnoreCase) >= 0))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public List<KeyValuePair<string, int>> Fields
        {
            get { return m_searchFields; }
        }
    }
}
