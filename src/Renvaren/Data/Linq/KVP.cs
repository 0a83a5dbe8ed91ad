using System;
using System.Collections.Generic;

namespace Renvaren.Data.Linq
{
    /// <summary>
    /// One source of a merge: the sequence with its enumerator, which is started on the first MoveNext.
    /// </summary>
    public class KVP<T> : IDisposable
    {
        private readonly IEnumerable<T> m_sequence;
        private IEnumerator<T> m_enumerator;

        public KVP(IEnumerable<T> sequence)
        {
            m_sequence = sequence;
        }

        public T Current
        {
            get { return m_enumerator != null ? m_enumerator.Current : default(T); }
        }

        public bool MoveNext()
        {
            if (m_enumerator == null)
                m_enumerator = m_sequence.GetEnumerator();
            return m_enumerator.MoveNext();
        }

        public void Dispose()
        {
            if (m_enumerator != null)
                m_enumerator.Dispose();
            m_enumerator = null;
        }
    }
}
