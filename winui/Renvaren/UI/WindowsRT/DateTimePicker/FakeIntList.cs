using System;
using System.Collections;

namespace Renvaren.UI.WindowsRT.DateTimePicker
{
	/// <summary>
	/// A read-only list of Count consecutive numbers from Start, computed on access (no storage);
	/// with a format function each entry is the number's text instead of the number.
	/// </summary>
	public class FakeIntList : IList
	{
		readonly Func<int, string> m_format;

		public FakeIntList(int start, int count, Func<int, string> format = null)
		{
			Start = start;
			Count = count;
			m_format = format;
		}

		public int Start { get; }
		public int Count { get; }

		public object this[int index]
		{
			get
			{
				// Valid indexes are 0..Count-1; Start 1 and Count 12 give entries 1 to 12.
				if (index < 0 || index >= Count)
					throw new ArgumentOutOfRangeException(nameof(index));
				int value = Start + index;
				// With a format function the entry is its string, so IndexOf and Contains must be
				// given that string, not the number.
				return m_format != null ? (object)m_format(value) : value;
			}
			set { throw new NotSupportedException(); }
		}

		public bool IsReadOnly => true;
		public bool IsFixedSize => true;
		public bool IsSynchronized => false;
		public object SyncRoot => this;

		/// <summary>
		/// A linear scan that builds each entry in turn, so it costs Count comparisons when the
		/// value is absent.
		/// </summary>
		public int IndexOf(object value)
		{
			for (int i = 0; i < Count; i++)
				if (Equals(this[i], value))
					return i;
			return -1;
		}

		public bool Contains(object value) => IndexOf(value) >= 0;

		public void CopyTo(Array array, int index)
		{
			for (int i = 0; i < Count; i++)
				array.SetValue(this[i], index + i);
		}

		public IEnumerator GetEnumerator()
		{
			for (int i = 0; i < Count; i++)
				yield return this[i];
		}

		public int Add(object value) => throw new NotSupportedException();
		public void Clear() => throw new NotSupportedException();
		public void Insert(int index, object value) => throw new NotSupportedException();
		public void Remove(object value) => throw new NotSupportedException();
		public void RemoveAt(int index) => throw new NotSupportedException();
	}
}
