/*
 * Binds the Java LocationListener interface, which the listener overloads of
 * RequestLocationUpdates and RemoveLocationUpdates accept. It declares one location notification
 * and two provider notifications that are marked obsolete.
 */
using System;
using Android.Runtime;

namespace Com.Elrevex.Android.Lost.Api
{
	// Metadata.xml XPath interface reference: path="/api/package[@name='com.elrevex.android.lost.api']/interface[@name='LocationListener']"
	[global::Android.Runtime.Register ("com/elrevex/android/lost/api/LocationListener", "", "Com.Elrevex.Android.Lost.Api.ILocationListenerInvoker")]
	public interface ILocationListener : global::Android.Runtime.IJavaObject, IDisposable {

		/// <summary>
		/// Receives the platform Location type, the same type GetLastLocation returns.
		/// </summary>
		[global::Android.Runtime.Register ("onLocationChanged", "(Landroid/location/Location;)V", "GetOnLocationChanged_Landroid_location_Location_Handler:Com.Elrevex.Android.Lost.Api.ILocationListenerInvoker, ElrevexLost")]
		void OnLocationChanged (global::Android.Locations.Location p0);

		/// <summary>
		/// Obsolete only raises a compiler warning where the member is called. A class implementing
		/// the interface must still define this member and OnProviderEnabled.
		/// </summary>
		[global::System.Obsolete ("deprecated")]
		[global::Android.Runtime.Register ("onProviderDisabled", "(Ljava/lang/String;)V", "GetOnProviderDisabled_Ljava_lang_String_Handler:Com.Elrevex.Android.Lost.Api.ILocationListenerInvoker, ElrevexLost")]
		void OnProviderDisabled (string p0);

		[global::System.Obsolete ("deprecated")]
		[global::Android.Runtime.Register ("onProviderEnabled", "(Ljava/lang/String;)V", "GetOnProviderEnabled_Ljava_lang_String_Handler:Com.Elrevex.Android.Lost.Api.ILocationListenerInvoker, ElrevexLost")]
		void OnProviderEnabled (string p0);

	}
}
