using System;
using System.Collections;
using System.Collections.Generic;

namespace Renvaren.Data
{
    /// <summary>
    /// A sequence whose items may arrive later: while an item is pending the enumerator yields a
    /// placeholder (null/default), and MoveNextCompleted tells the consumer to move on again.
    /// </summary>
    public interface IAsyncEnumerable : IEnumerable
    {
        event EventHandler MoveNextCompleted;

        event EventHandler QueryCompleted;

        Exception Exception { get; }
    }

    public interface IAsyncEnumerable<T> : IEnumerable<T>, IAsyncEnumerable
    {
    }
}
