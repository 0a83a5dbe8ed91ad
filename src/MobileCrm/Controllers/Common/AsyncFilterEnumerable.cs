using System.Collections.Generic;
using MobileCrm.Data;

namespace MobileCrm.Controllers.Common
{
	/// <summary>
	/// Merges neighbours of a (sorted, possibly still loading) sequence: Filter(prev, next) returns the item
	/// to keep when the two are the same, or null when they differ. Nulls (not loaded yet) pass through.
	/// </summary>
	public abstract class AsyncFilterEnumerable<T> : AsyncWrappedEnumerable<T> where T : class
	{
		protected AsyncFilterEnumerable(IEnumerable<T> query) : base(query) { }

		protected abstract T Filter(T prev, T next);

		public override IEnumerator<T> GetEnumerator()
		{
			T prev = null;
			foreach (var next in m_internal)
			{
				if (next == null) { yield return null; continue; }
				if (prev != null)
				{
					var kept = Filter(prev, next);
					if (kept != null) { prev = kept; continue; }
					yield return prev;
				}
				prev = next;
			}
			if (prev != null)
				yield return prev;
		}
	}
}
