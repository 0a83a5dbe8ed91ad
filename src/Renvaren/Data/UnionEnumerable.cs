/*
 * Merges several sources, each expected to be ordered by the comparer, into one ordered sequence
 * and skips an item equal to the one yielded just before it. Sources that implement
 * IAsyncEnumerable are started first. While their moves are pending, the enumerator yields
 * default(T) placeholders. Their MoveNextCompleted handlers lower a wait counter, copy the
 * source's Exception and re-raise the event. The finally block disposes the remaining wrappers and
 * raises QueryCompleted.
 */
using System;
using System.Collections.Generic;
using Renvaren.Data.Linq;

namespace Renvaren.Data
{
    public class UnionEnumerable<T> : IAsyncEnumerable<T>
    {
        /// <summary>
        /// Defaults to object.Equals and is compared only against the last yielded item.
        /// </summary>
        private Func<object, object, bool> m_equality;
        private IList<IEnumerable<T>> m_source;
        private IComparer<T> m_comparer;

        public UnionEnumerable(IList<IEnumerable<T>> source, IComparer<T> comparer, System.Func<object, object, bool> equality = null)
        {
            m_source = source;
            m_comparer = comparer;
            m_equality = equality ?? object.Equals;
        }

        public IEnumerator<T> GetEnumerator()
        {
            IList<IEnumerable<T>> source = m_source;
            IComparer<T> comparer = m_comparer;

            List<KVP<T>> seqs = new List<KVP<T>>();
            HashSet<KVP<T>> asyncSeqs = new HashSet<KVP<T>>();
            object lastVal = null;

            try
            {
                // Counts pending async moves, and each completion handler lowers it by one.
                int wait = 0;
                foreach (var seq in source)
                {
                    var asyncEnum = seq as IAsyncEnumerable;
                    var kvpSeq = new KVP<T>(seq);
                    seqs.Add(kvpSeq);
                    if (asyncEnum != null)
                    {
                        asyncSeqs.Add(kvpSeq);
                        wait++;
                        asyncEnum.MoveNextCompleted += (a, e) =>
                        {
                            wait--;
                            this.Exception = asyncEnum.Exception;
                            this.OnMoveNextCompleted();
                        };
                        kvpSeq.MoveNext();
                    }
                }

                // These default(T) values are placeholders that keep the caller polling until
                // every async source has reported, not real items.
                while (wait > 0)
                    yield return default(T);

                if (Exception != null)
                    yield break;

                // Moves each source to its first item and drops empty ones. The i-- makes sure the
                // source that shifts into slot i is still checked.
                for (int i = 0; i < seqs.Count; i++)
                {
                    while (true)
                    {
                        // Set before each move so that the wait loop blocks until a completion
                        // handler brings it back to zero.
                        wait = 1;
                        var seq = seqs[i];
                        if (!seq.MoveNext())
                        {
                            seqs.RemoveAt(i--);
                            break;
                        }

                        var val = seq.Current;
                        // A null Current from an async source is treated as an item not yet
                        // arrived, so the loop waits and moves again.
                        if (val != null || !asyncSeqs.Contains(seq))
                            break;

                        while (wait > 0)
                            yield return default(T);

                        if (Exception != null)
                            yield break;
                    }
                }

                var kvpComparer = new KVPComparer<T>(comparer);
                // After sorting, seqs[0] holds the smallest pending value.
                seqs.Sort(kvpComparer);

                while (seqs.Count > 0)
                {
                    var seq = seqs[0];

                    T val = seq.Current;

                    // For example, merging [1,3,5] and [2,3,6] yields 1, 2, 3, 5, 6. The second 3
                    // matches lastVal and is skipped.
                    if (lastVal == null || !m_equality(lastVal, val))
                    {
                        lastVal = val;
                        yield return val;
                    }

                    bool moved;
                    while (true)
                    {
                        wait = 1;
                        moved = seq.MoveNext();
                        if (!moved || seq.Current != null || !asyncSeqs.Contains(seq))
                            break;

                        while (wait > 0)
                            yield return default(T);

                        if (Exception != null)
                            yield break;
                    }

                    if (moved)
                    {
                        if (seqs.Count > 1)
                        {
                            // Searches only slots 1 to Count-1. The index is then decreased by one
                            // because removing slot 0 shifts the later slots left. An index of 0
                            // means the source is still the smallest and stays in front.
                            int index = seqs.BinarySearch(1, seqs.Count - 1, seq, kvpComparer);
                            if (index < 0)
                                index = ~index;

                            index--;
                            if (index > 0)
                            {
                                // Move this seq to position given by index
                                seqs.RemoveAt(0);
                                seqs.Insert(index, seq);
                            }
                        }
                    }
                    else
                    {
                        // End of sequence, remove
                        seqs.RemoveAt(0);
                    }
                }
            }
            finally
            {
                // Runs on normal completion, on a yield break after an error, and when the caller
                // disposes the enumerator early.
                seqs.ForEach(seq => seq.Dispose());
                OnQueryCompleted();
            }
        }      

        #region MoveNextCompleted event

        /// <summary>
        /// Occurs after a move to the next item completes.
        /// </summary>
        public event EventHandler MoveNextCompleted;

        void OnMoveNextCompleted()
        {
            EventHandler handler = this.MoveNextCompleted;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        #endregion

        #region QueryCompleted event

        /// <summary>
        /// Occurs after the query is performed.
        /// </summary>
        public event EventHandler QueryCompleted;

        /// <summary>
        /// Gets the exception that occured while performing the query (if any).
        /// </summary>
        public Exception Exception { get; private set; }

        void OnQueryCompleted()
        {
            EventHandler handler = this.QueryCompleted;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
        #endregion

        #region IEnumerable implementation
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        #endregion
    }
}
