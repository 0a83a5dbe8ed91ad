/*
 * Binds the Java interface com.elrevex.android.lost.api.Geofence as a managed interface with one
 * read-only string property, and names IGeofenceInvoker to wrap Java instances.
 */
using System;
using Android.Runtime;

namespace Com.Elrevex.Android.Lost.Api
{
	// Metadata.xml XPath interface reference: path="/api/package[@name='com.elrevex.android.lost.api']/interface[@name='Geofence']"
	[global::Android.Runtime.Register ("com/elrevex/android/lost/api/Geofence", "", "Com.Elrevex.Android.Lost.Api.IGeofenceInvoker")]
	public interface IGeofence : global::Android.Runtime.IJavaObject, IDisposable {
		
		/// <summary>
		/// The Java getter getRequestId appears here as a get-only property.
		/// </summary>
		string RequestId {
			[global::Android.Runtime.Register ("getRequestId", "()Ljava/lang/String;", "GetGetRequestIdHandler:Com.Elrevex.Android.Lost.Api.IGeofenceInvoker, ElrevexLost")] get;
		}

	}
}
