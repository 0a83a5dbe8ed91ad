/*
 * Adds a typed view over the base collection: the indexer and CreateNew cast to T, and GetItemType
 * supplies typeof(T) to the base CreateNew's repository lookup. The query members all read Items
 * cast to T, so each result reflects the list's current contents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MobileCrm.Data
{
	/// <summary>
	/// Child records of one entity type. Being both an IEnumerable of DynamicEntity and of T, it has the LINQ
	/// operators its callers use as members typed by T.
	/// </summary>
	public class DynamicEntityCollection<T> : DynamicEntityCollection, IEnumerable<T> where T : DynamicEntity
	{
		/// <summary>
		/// The setter accepts only T, but the getter throws InvalidCastException if the base
		/// collection was given an item of another type.
		/// </summary>
		public new T this[int index]
		{
			get { return (T)base[index]; }
			set { base[index] = value; }
		}

		public new T CreateNew()
		{
			return (T)base.CreateNew();
		}

		protected override Type GetItemType()
		{
			return typeof(T);
		}

		/// <summary>
		/// The cast is lazy, so a non-T item fails only when enumeration reaches it.
		/// </summary>
		IEnumerable<T> Typed
		{
			get { return Items.Cast<T>(); }
		}

		public new IEnumerator<T> GetEnumerator()
		{
			return Typed.GetEnumerator();
		}

		IEnumerator<T> IEnumerable<T>.GetEnumerator()
		{
			return GetEnumerator();
		}

		public IEnumerable<T> Where(Func<T, bool> predicate) { return Typed.Where(predicate); }
		public IEnumerable<TResult> Select<TResult>(Func<T, TResult> selector) { return Typed.Select(selector); }
		/// <summary>
		/// Counts Items directly, so no cast happens.
		/// </summary>
		public bool Any() { return Items.Count > 0; }
		public bool Any(Func<T, bool> predicate) { return Typed.Any(predicate); }
		public bool All(Func<T, bool> predicate) { return Typed.All(predicate); }
		public T FirstOrDefault() { return Typed.FirstOrDefault(); }
		public T FirstOrDefault(Func<T, bool> predicate) { return Typed.FirstOrDefault(predicate); }
		public decimal Sum(Func<T, decimal> selector) { return Typed.Sum(selector); }
		/// <summary>
		/// Null selector results are skipped; an empty collection sums to 0.
		/// </summary>
		public decimal? Sum(Func<T, decimal?> selector) { return Typed.Sum(selector); }
		public double Sum(Func<T, double> selector) { return Typed.Sum(selector); }
		public TAccumulate Aggregate<TAccumulate>(TAccumulate seed, Func<TAccumulate, T, TAccumulate> func) { return Typed.Aggregate(seed, func); }
		public IOrderedEnumerable<T> OrderBy<TKey>(Func<T, TKey> keySelector) { return Typed.OrderBy(keySelector); }
		/// <summary>
		/// The returned list is separate, so changing it does not alter this collection or its
		/// Deleted tracking.
		/// </summary>
		public List<T> ToList() { return Typed.ToList(); }
		public T[] ToArray() { return Typed.ToArray(); }
	}
}
