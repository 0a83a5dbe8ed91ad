/*
 * Sorts DynamicEntity records by the sort orders collected from a Fetch's entity tree. Each
 * order's attribute is compared in turn, and the first non-zero result decides. Records that tie
 * on every attribute are ordered by Id.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace MobileCrm.Data.FetchXml
{
	public class Comparer : IComparer, IComparer<DynamicEntity>
	{
		private List<Order> m_orders;

		public Comparer(Fetch fetch)
		{
			m_orders=new List<Order>();
			fetch.Entity.FindOrderRecursive(m_orders, null, null);
		}

		/// <summary>
		/// If sorting is defined in FetchXml returns Comparer instance; otherwise returns null.
		/// </summary>
		public static Comparer TryCreate(Fetch fetch)
		{
			Comparer comparer=new Comparer(fetch);

			// An empty order list means the fetch defines no sorting, so callers get null instead
			// of a comparer that would order only by Id.
			if (comparer.m_orders.Count>0)
				return comparer;
			return null;
		}

		public int Compare(DynamicEntity first, DynamicEntity second)
		{
			int res = 0;

			foreach (var order in m_orders)
			{
				string attribute = order.Attribute;
				object propFirst = null, propSecond = null;

				first.TryGetValue(attribute, out propFirst);
				second.TryGetValue(attribute, out propSecond);

				var first_str=propFirst as string;
				if(first_str!=null)
					res = String.Compare(first_str, propSecond as string, StringComparison.OrdinalIgnoreCase);
				else
				{
					var first_comparable=propFirst as IComparable;
					if(first_comparable!=null)
						res = first_comparable.CompareTo(propSecond);
					else if (propFirst != null)
					{
						if (propSecond != null)
						{
							first_str=propFirst.ToString();
							res = String.Compare(first_str, propSecond.ToString(), StringComparison.OrdinalIgnoreCase);
						}
						else
							res = 1;
					}
					else if (propSecond != null)
						res = -1;
				}

				// Descending negates after comparing, so null values, which sort first ascending,
				// sort last.
				if (order.IsDescending)
					res = -res;
				if (res != 0)
					break;
			}

			// Ties on every ordered attribute fall back to Id as the final tie-break.
			if (res == 0)
				res = first.Id.CompareTo(second.Id);

			return res;
		}

		public int Compare(object a, object b)
		{
			return Compare((DynamicEntity)a, (DynamicEntity)b);
		}
	}
}
