/*
 * Obsolete alias of GeofencingApi, bound to the same Java class; its private constructor blocks
 * creation and derivation, leaving only the inherited key strings.
 */
using System;
using Android.Runtime;

namespace Com.Elrevex.Android.Lost.Api
{
    /// <inheritdoc cref="Com.Elrevex.Android.Lost.Api.GeofencingApiConsts" />
    [global::Android.Runtime.Register("com/elrevex/android/lost/api/GeofencingApi", DoNotGenerateAcw = true)]
    [Obsolete("Use the 'GeofencingApi' type. This type will be removed in a future release.", false)]
    public abstract partial class GeofencingApiConsts : GeofencingApi
    {
        GeofencingApiConsts ()
        {
        }
    }
}
