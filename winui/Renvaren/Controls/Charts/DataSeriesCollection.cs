/*
 * Keeps an ordered list of chart series and turns every edit into a Changed event. Its handler is
 * attached to each series entering through Add, Insert, an indexer or the DataSeries setter, and
 * detached on RemoveAt, Remove, slot replacement or a swap of the backing list. The non-generic
 * IList members cast to DataSeries and delegate to the typed members. Structural edits raise
 * EventArgs.Empty, while a member's own event is passed on with its original arguments.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Renvaren.Controls.Charts
{
	/// <summary>
	/// List of series that raises Changed on structural edits and forwards each member's Changed
	/// event, so one subscription covers both.
	/// </summary>
	public class DataSeriesCollection: IList<DataSeries>, IList
	{
		/// <summary>
		/// Backing list read directly by every member; the DataSeries setter can replace it with a
		/// caller's list, which both sides then share.
		/// </summary>
		List<DataSeries> _Series;

		public DataSeriesCollection()
		{
			_Series = new List<DataSeries>();
		}

		public List<DataSeries> DataSeries
        {
			get { return _Series;}
            // Detaches from every series in the old list before adopting the new one, so series
            // left behind stop reaching Changed; a null list skips both loops.
            set
            {
                if (_Series != null)
                    foreach (DataSeries old in _Series)
                        old.Changed -= new EventHandler(OnItemChanged);
                _Series = value;
                if (_Series != null)
                    foreach (DataSeries item in _Series)
                        item.Changed += new EventHandler(OnItemChanged);
                OnChanged(EventArgs.Empty);
            }
		}

        public event EventHandler Changed;
        private void OnChanged(EventArgs args)
        {
            // Copying the delegate first means a handler removed meanwhile cannot leave a null to
            // invoke.
            var handlers = Changed;
            if (handlers != null)
                handlers(this, args);
        }

        #region IList<DataSeries> Members

        public IEnumerator<DataSeries> GetEnumerator()
        {
            // Uses List's own enumerator, so editing the collection during a foreach throws
            // InvalidOperationException.
            return _Series.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _Series.GetEnumerator();
        }

        int IList<DataSeries>.IndexOf(DataSeries item)
        {
            return _Series.IndexOf(item);
        }

        public void RemoveAt(int index)
        {
            // The series is fetched before removal so it can still be detached afterwards; a bad
            // index throws here before anything changes.
            DataSeries ser = _Series[index];
            _Series.RemoveAt(index);
            // A new delegate for the same method and target compares equal, so this removes the
            // subscription added on insert.
            ser.Changed -= new EventHandler(OnItemChanged);
            OnChanged(EventArgs.Empty);
        }

        #endregion IList<DataSeries> Members

        #region IList Members

        public bool IsSynchronized
        {
            get { return false; }
        }

        public object SyncRoot
        {
            get { return this; }
        }

        public bool IsFixedSize
        {
            get { return false; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Non-DataSeries items throw InvalidCastException. The returned index is the appended
        /// position.
        /// </summary>
        public int Add(object item)
        {
            Add((DataSeries)item);
            // Add appends, so with two series present the new one lands at index 2 and Count
            // becomes 3, giving 3 - 1 = 2.
            return Count - 1;
        }

        public void Insert(int index, object item)
        {
            Insert(index, (DataSeries)item);
        }

        public void Remove(object item)
        {
            Remove((DataSeries)item);
        }

        /// <summary>
        /// Routes to the explicit ICollection&lt;DataSeries&gt;.Clear, which empties the list and
        /// raises Changed once.
        /// </summary>
        public void Clear()
        {
            ((ICollection<DataSeries>)this).Clear();
        }

        public int IndexOf(object item)
        {
            return ((IList<DataSeries>)this).IndexOf((DataSeries)item);
        }

        public bool Contains(object item)
        {
            return Contains((DataSeries)item);
        }

        public void CopyTo(Array array, int index)
        {
            // SetValue writes one element at a time, so the array's element type must accept
            // DataSeries, such as object[] or DataSeries[].
            foreach (DataSeries item in _Series)
                array.SetValue(item, index++);
        }

        object IList.this[int index]
        {
            get { return _Series[index]; }
            set
            {
                // Reading the old entry first also rejects a bad index before the slot is
                // overwritten.
                DataSeries old = _Series[index];
                _Series[index] = (DataSeries)value;
                old.Changed -= new EventHandler(OnItemChanged);
                _Series[index].Changed += new EventHandler(OnItemChanged);
                OnChanged(EventArgs.Empty);
            }
        }

        #endregion IList Members

        #region ICollection<DataSeries> Members

        bool ICollection<DataSeries>.IsReadOnly
        {
            get { return false; }
        }

        void ICollection<DataSeries>.Clear()
        {
            _Series.Clear();
            OnChanged(EventArgs.Empty);
        }

        void ICollection<DataSeries>.CopyTo(DataSeries[] array, int arrayIndex)
        {
            _Series.CopyTo(array, arrayIndex);
        }

        public bool Contains(DataSeries item)
        {
            return _Series.Contains(item);
        }

        public int Count
        {
            get { return _Series.Count; }
        }

        public void Add(DataSeries item)
        {
            _Series.Add(item);
            // After the append the new series sits at Count - 1.
            OnItemInserted(item, Count - 1);
        }

        public void Insert(int index, DataSeries item)
        {
            _Series.Insert(index, item);
            OnItemInserted(item, index);
        }

        /// <summary>
        /// Inserting the same series twice subscribes twice, so its changes are reported twice
        /// until both copies are removed.
        /// </summary>
        void OnItemInserted(DataSeries item, int index)
        {
            item.Changed += new EventHandler(OnItemChanged);
            OnChanged(EventArgs.Empty);
        }

        void OnItemChanged(object sender, EventArgs args)
        {
            // The sender becomes the collection rather than the series, so handlers cannot tell
            // from it which series changed.
            OnChanged(args);
        }

        public bool Remove(DataSeries item)
        {
            // List.Remove drops only the first equal entry, and one subscription is detached to
            // match the one added for it.
            if (_Series.Remove(item))
            {
                item.Changed -= new EventHandler(OnItemChanged);
                OnChanged(EventArgs.Empty);
                return true;
            }
            return false;
        }

        public DataSeries this[int index]
        {
            get { return _Series[index]; }
            set
            {
                DataSeries old = _Series[index];
                _Series[index] = value;
                // Assigning a series to its own slot unsubscribes and resubscribes it, so its
                // subscription count stays the same.
                old.Changed -= new EventHandler(OnItemChanged);
                value.Changed += new EventHandler(OnItemChanged);
                OnChanged(EventArgs.Empty);
            }
        }

        #endregion ICollection<DataSeries> Members
	}
}
