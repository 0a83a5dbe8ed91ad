/*
 * Holds detail views keyed by view name and exposes the items of every view as one flat sequence,
 * through which items are found by ordinal, case-sensitive name to set or read their values and
 * enabled state. TrySetExtraFilterOnLookup rebuilds the allowed-views XML of matching
 * reference-link handlers, merging a new filter with each handler's existing non-empty filters,
 * and records the field names it changed. RestoreFilterOnLookups later restores those handlers and
 * clears the record, so it undoes only changes made since the previous restore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvaren.Data;
using Renvaren.UI;
using System.Xml;

namespace MobileCrm.UI.Controllers
{
	public class DetailViewCollection : HashedCollection<string, IDetailView>
	{
		protected override string GetKeyForItem(IDetailView item)
		{
			return item.Name;
		}

		public void TrySetItemEnabled(string name, bool enabled)
		{
			ForAll(delegate (IDetailItem item) { item.IsEnabled = enabled; }, name);
		}

		/// <summary>
		/// A null or empty name list applies the action to every item; the null check on the action
		/// runs before any item is visited.
		/// </summary>
		public void ForAll(Action<IDetailItem> actionOnItem, params string[] itemNames)
		{
			if (actionOnItem == null)
			{
				throw new ArgumentNullException("actionOnItem");
			}
			foreach (IDetailItem item in DetailItems)
			{
				if (itemNames == null || itemNames.Length == 0 || itemNames.Contains(item.Name, StringComparer.Ordinal))
				{
					actionOnItem(item);
				}
			}
		}

		/// <summary>
		/// Yields lazily, view by view and then by index, so the same item name in two views
		/// appears twice.
		/// </summary>
		public IEnumerable<IDetailItem> DetailItems
		{
			get
			{
				foreach (var dv in this)
				{
					for (int i = 0; i < dv.Count; i++)
					{
						yield return dv[i];
					}
				}
			}
		}

		/// <summary>
		/// Every matching item is set, not just the first; the result is true when at least one
		/// matched.
		/// </summary>
		public bool TrySetItemValue(string itemName, object value)
		{
			bool set = false;
			foreach (var item in DetailItems)
			{
				if (string.Equals(itemName, item.Name, StringComparison.Ordinal))
				{
					item.Value = value;
					set = true;
				}
			}
			return set;
		}

		/// <summary>
		/// Only the first match is read; a value of another type makes the cast throw, and no match
		/// yields the default.
		/// </summary>
		public TItemValue TryGetItemValue<TItemValue>(string itemName)
		{
			foreach (var item in DetailItems)
			{
				if (string.Equals(itemName, item.Name, StringComparison.Ordinal))
				{
					return (TItemValue)item.Value;
				}
			}
			return default(TItemValue);
		}

		/// <summary>
		/// Created on first use; names of lookup fields whose views were replaced, read by
		/// RestoreFilterOnLookups.
		/// </summary>
		private HashSet<string> _updatedLookupFields;

		public void TrySetExtraFilterOnLookup(string sourcePropertyName, string targetEntityName, Func<string> fetchProvider, bool inlineOrDialogOnly = false)
		{
			foreach (ItemReferenceLink handler in DetailItems.OfType<IDetailItemLink>().Where(di => di.Name == sourcePropertyName).Select(di => di.Handler).OfType<ItemReferenceLink>())
			{
				// The provider is called once per matching handler; a null provider leaves the new
				// filter element empty.
				string filter = (fetchProvider != null) ? HttpUtility.XmlEncode(fetchProvider()) : null;
				// An existing filter is kept only when it holds a non-empty fetch; otherwise the
				// new filter takes its place.
				string initialInlineFilter = GetNonEmptyFilter(handler.InitialInlineViews);
				string initialDialogFilter = GetNonEmptyFilter(handler.InitialViews);
				string initialInlineViews = GetSubstring(handler.InitialInlineViews, "<views>", "</views>");
				string initialDialogViews = GetSubstring(handler.InitialViews, "<views>", "</views>");
				string applyFilter = "<filter entity ='" + targetEntityName + "'>" + filter + "</filter>";
				string filterOnlyInline; // to be assigned below
				// For an inline-only request, the dialog falls back to an empty filter element, so
				// the new filter reaches only the inline lookup; a dialog-only handler gets a
				// single extra section plus the dialog flag.
				if (inlineOrDialogOnly && !handler.IsDialogOnly)
				{
					// RULES:
					// DEFAULT      inline - filter1; dialog - filter2; 
					// REFINED      inline - SET; dialog - filter2;        
					string initialInline = !string.IsNullOrEmpty(initialInlineFilter) ? initialInlineFilter : applyFilter;
					string initialDialog = !string.IsNullOrEmpty(initialDialogFilter) ? initialDialogFilter : "<filter entity ='" + targetEntityName + "'></filter>";
					filterOnlyInline = "<lookup>" + "<extra>" + initialDialogViews + initialDialog + "</extra>" + "<extra>" + initialInlineViews + initialInline + "</extra>" + "</lookup>";
				}
				else if (handler.IsDialogOnly)
				{
					// RULES - do not use inline lookup at all, set filter to the secondary lookup	
					// DEFAULT      filter1 in the dialog
					// REFINED      filter2 in the dialog
					string initialDialog = !string.IsNullOrEmpty(initialDialogFilter) ? initialDialogFilter : applyFilter;
					filterOnlyInline = "<lookup>" + "<extra>" + initialDialogViews + initialDialog + "</extra>" + "<dialog>1</dialog>" + "</lookup>";
				}
				else
				{
					// RULES:
					// DEFAULT      inline - filter1; dialog - filter1; 
					// REFINED      inline - filter2; dialog - filter1; 
					string initialInline = !string.IsNullOrEmpty(initialInlineFilter) ? initialInlineFilter : applyFilter;
					string initialDialog = !string.IsNullOrEmpty(initialDialogFilter) ? initialDialogFilter : applyFilter;
					filterOnlyInline = "<lookup>" + "<extra>" + initialDialogViews + initialDialog + "</extra>" + "<extra>" + initialInlineViews + initialInline + "</extra>" + "</lookup>";
				}
				handler.SetupAllowedViews(filterOnlyInline);
				if (_updatedLookupFields == null)
				{
					_updatedLookupFields = new HashSet<string>();
				}
				// A set, so repeated calls for one field record it once.
				_updatedLookupFields.Add(sourcePropertyName);
			}
		}

		/// <summary>
		/// Parses the first filter span and deserializes its text as a fetch; the span is returned
		/// only when that fetch has an entity with a non-empty filter, and any parse or deserialize
		/// exception yields null.
		/// </summary>
		private string GetNonEmptyFilter(string viewConfig)
		{
			string filter = GetSubstring(viewConfig, "<filter ", "</filter>");
			if (!string.IsNullOrEmpty(filter))
			{
				try
				{
					var doc = new XmlDocument();
					doc.LoadXml(filter);
					string fetch = doc["filter"].InnerText;
					if (!string.IsNullOrEmpty(fetch))
					{
						var fetchObj = MobileCrm.Data.FetchXml.Fetch.Deserialize(fetch);
						if (fetchObj.Entity != null && !fetchObj.Entity.HasEmptyFilter)
						{
							return filter;
						}
					}
				}
				catch { }
			}
			return null;
		}

		/// <summary>
		/// Case-insensitive and inclusive of both markers: for "x&lt;views&gt;a&lt;/views&gt;y", si
		/// is 1 and ei is 9, so the length is 9 + 8 - 1 = 16, giving
		/// "&lt;views&gt;a&lt;/views&gt;". Null when any input is empty or a marker is missing.
		/// </summary>
		private static string GetSubstring(string sourceString, string startString, string endString)
		{
			if (!string.IsNullOrEmpty(sourceString) && !string.IsNullOrEmpty(startString) && !string.IsNullOrEmpty(endString))
			{
				int si = sourceString.IndexOf(startString, StringComparison.OrdinalIgnoreCase);
				if (si >= 0)
				{
					int ei = sourceString.IndexOf(endString, si + startString.Length, StringComparison.OrdinalIgnoreCase);
					if (ei >= 0)
					{
						return sourceString.Substring(si, (ei + endString.Length) - si);
					}
				}
			}
			return null;
		}

		public void RestoreFilterOnLookups()
		{
			if (_updatedLookupFields == null || _updatedLookupFields.Count == 0)
			{
				return;
			}
			foreach (ItemReferenceLink handler in DetailItems.OfType<IDetailItemLink>().Where(di => _updatedLookupFields.Contains(di.Name)).Select(di => di.Handler).OfType<ItemReferenceLink>())
			{
				handler.RestoreAllowedViews();
			}
			// Cleared so a second restore does nothing until new filters are set.
			_updatedLookupFields.Clear();
		}
	}
}
