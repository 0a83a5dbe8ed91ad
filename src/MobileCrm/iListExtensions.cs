/*
 * Small extension helpers: AddRange copies any sequence into a non-generic list, ForEach runs an
 * action per element, and IndexOf returns the position of the first element matching a predicate,
 * or -1.
 */
using System.Collections;
using System.Collections.Generic;

namespace MobileCrm
{
	public static class IListExtensions
	{
		public static void AddRange(this IList dst, IEnumerable src)
		{
			foreach (var el in src)
				dst.Add(el);
		}

		public static void ForEach<T>(this IEnumerable<T> source, System.Action<T> action)
		{
			foreach (T element in source)
				action(element);
		}

		public static int IndexOf<T>(this IEnumerable<T> source, System.Predicate<T> condition)
		{
			var x = 0;
			foreach (T element in source)
			{
				if (condition(element))
					return x;

				x++;
			}
			return -1;
		}
	}
}
