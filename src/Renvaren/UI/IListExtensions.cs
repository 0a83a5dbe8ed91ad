/*
 * LINQ-style helpers that add any sequence to a non-generic IList, run an action on each element,
 * and find the first index matching a predicate.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Renvaren.UI
{
	public static class IListExtensions
	{
		public static void AddRange(this IList dst, IEnumerable src)
		{
			foreach (var o in src)
				dst.Add(o);
		}

		public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
		{
			foreach (var o in source)
				action(o);
		}

		/// <summary>
		/// Returns -1 when no element matches.
		/// </summary>
		public static int IndexOf<T>(this IEnumerable<T> source, Predicate<T> condition)
		{
			int index = 0;
			foreach (var o in source)
			{
				if (condition(o))
					return index;
				index++;
			}
			return -1;
		}
	}
}
