/*
 * Treats an exception as a network error only when its HResult equals one fixed value.
 */
using System;

namespace System
{
    public static class NetworkExceptionExtensions
    {
        public static bool IsNetworkError(this Exception ex)
        {
            return ex.HResult == -2146233079;
        }
    }
}
