using System;
using System.Collections;
using System.Collections.Generic;
using Renvaren.Data;

namespace MobileCrm.Data
{
	/// <summary>
	/// A sequence built over another (possibly asynchronously loaded) sequence: the inner sequence's
	/// MoveNextCompleted/QueryCompleted events and Exception are passed on, so consumers wait the same way.
	/// Derived classes transform the items in GetEnumerator.
	/// </summary>
	public class AsyncWrappedEnumerable<T> : IAsyncEnumerable<T>
	{
		protected readonly IEnumerable<T> m_internal;

		public AsyncWrappedEnumerable(IEnumerable<T> source)
		{
			m_internal = source;
		}

		IAsyncEnumerable Inner
		{
			get { return m_internal as IAsyncEnumerable; }
		}

		public event EventHandler MoveNextCompleted
		{
			add { if (Inner != null) Inner.MoveNextCompleted += value; }
			remove { if (Inner != null) Inner.MoveNextCompleted -= value; }
		}

		EventHandler m_queryCompleted;

		public event EventHandler QueryCompleted
		{
			add { m_queryCompleted += value; if (Inner != null) Inner.QueryCompleted += value; }
			remove { m_queryCompleted -= value; if (Inner != null) Inner.QueryCompleted -= value; }
		}

		/// <summary>
		/// Raises QueryCompleted when a derived sequence has yielded all of its items.
		/// </summary>
		protected void OnQueryCompleted()
		{
			m_queryCompleted?.Invoke(this, EventArgs.Empty);
		}

		public Exception Exception
		{
			get { return Inner != null ? Inner.Exception : null; }
		}

		public virtual IEnumerator<T> GetEnumerator()
		{
			return m_internal.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
