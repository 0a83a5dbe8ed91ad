/*
 * Obsolete alias of Geofence, bound to the same Java class; its private constructor blocks
 * creation and derivation, leaving only inherited constants.
 */
using System;
using Android.Runtime;

namespace Com.Elrevex.Android.Lost.Api
{
    /// <inheritdoc cref="Com.Elrevex.Android.Lost.Api.GeofenceConsts" />
    [global::Android.Runtime.Register("com/elrevex/android/lost/api/Geofence", DoNotGenerateAcw = true)]
    [Obsolete("Use the 'Geofence' type. This type will be removed in a future release.", false)]
    public abstract partial class GeofenceConsts : Geofence
    {
        GeofenceConsts ()
        {
        }
    }
}
