/*
 * Callback shape for location results, with a context object and an error callback.
 */
using System;
using System.Collections.Generic;

namespace Renvaren.UI
{
    public delegate void LocationResultsHandler<T>(object context, IEnumerable<T> results, Action<Exception> errorCallback);
}
