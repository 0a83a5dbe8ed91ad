/*
 * Orders two merge sources by the item each currently points at; a source not yet advanced
 * compares as default(T).
 */
using System.Collections.Generic;

namespace Renvaren.Data.Linq
{
    /// <summary>
    /// Orders merge sources by their current items.
    /// </summary>
    public class KVPComparer<T> : IComparer<KVP<T>>
    {
        private readonly IComparer<T> m_comparer;

        public KVPComparer(IComparer<T> comparer)
        {
            m_comparer = comparer;
        }

        public int Compare(KVP<T> x, KVP<T> y)
        {
            return m_comparer.Compare(x.Current, y.Current);
        }
    }
}
