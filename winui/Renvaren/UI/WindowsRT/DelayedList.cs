/*
 * Exposes an enumerable to the UI as an observable list that grows in batches. Each LoadBatch call
 * advances one shared enumerator. A null item ends the batch early and leaves the loading object
 * as the last entry. Real items are inserted just before that entry. When the source runs out, the
 * entry is removed and the enumerator is disposed, after which IsFinished is true.
 */
using System.Collections;
using System;
using System.Collections.ObjectModel;

namespace Renvaren.UI.WindowsRT
{
    class DelayedList : ObservableCollection<object>
    {
        object m_loading;
        IEnumerator m_enumerator;
        IEnumerable m_source;

        public DelayedList(IEnumerable source, object loading)
        {
            m_loading = loading;
            m_source = source;
            m_enumerator = m_source.GetEnumerator();
        }

        public void Dispose()
        {
            if (m_enumerator != null)
            {
                var d = m_enumerator as IDisposable;
                // Cleared before disposing, so IsFinished and LoadBatch see the end even if the
                // enumerator's Dispose throws.
                m_enumerator = null;
                if (d != null)
                    d.Dispose();
            }
        }

        public bool LoadBatch(int count)
        {
            if (m_enumerator == null)
                return false;

            int realCount = Count;
            // The placeholder, when present, is always the last element, so new items go at
            // realCount just before it; for example, Count 5 with the placeholder gives realCount
            // 4.
            bool needRemove = Count > 0 && this[Count - 1] == m_loading;
            if (needRemove)
                realCount--;

            while (count-- > 0)
            {
                if (!m_enumerator.MoveNext())
                {
                    if (needRemove)
                        RemoveAt(Count - 1);
                    Dispose();
                    return false; // finished
                }
                object val = m_enumerator.Current;
                if (val == null)
                {
                    if (!needRemove)
                        Add(m_loading);
                    return false; // still loading
                }
                Insert(realCount++, val);
            }
            return true;
        }

        public object Source
        {
            get { return m_source; }
        }

        public bool IsFinished
        {
            get { return m_enumerator == null; }
        }
    }
}
