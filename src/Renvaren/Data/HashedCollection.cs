/*
 * Adds lookup by key to KeyedCollection: TryGetValue reads the base key dictionary, TryGetIndex
 * turns the found item into its list position, and IndexOf(key) returns that position or -1.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Renvaren.Data
{
	/// <summary>
	/// An ordered collection whose items are also found by key (through a hash table).
	/// </summary>
	public abstract class HashedCollection<TKey, TItem> : KeyedCollection<TKey, TItem>
	{
		/// <summary>
		/// A threshold of 0 makes the base build its key dictionary on the first added item; before
		/// any add, Dictionary is null.
		/// </summary>
		protected HashedCollection() : base(null, 0) { }
		protected HashedCollection(IEqualityComparer<TKey> comparer) : base(comparer, 0) { }

		public bool TryGetValue(TKey key, out TItem item)
		{
			if (Dictionary != null && Dictionary.TryGetValue(key, out item))
				return true;
			item = default(TItem);
			return false;
		}

		public bool TryGetIndex(TKey key, out int index)
		{
			TItem item;
			// IndexOf(item) scans the list, so this lookup costs a linear search after the hash
			// hit.
			index = TryGetValue(key, out item) ? IndexOf(item) : -1;
			return index >= 0;
		}

		public int IndexOf(TKey key)
		{
			int index;
			TryGetIndex(key, out index);
			return index;
		}
	}
}
