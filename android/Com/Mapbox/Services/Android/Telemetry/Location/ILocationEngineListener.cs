/*
 * Declares the managed form of a Java location listener with two callbacks: one with no arguments
 * on connect, and one receiving an Android Location. The Register attribute names the invoker type
 * that wraps a Java implementation.
 */
using System;
using Android.Runtime;
using Android.Locations;
using Com.Mapbox.Services.Android.Telemetry.Location;

namespace Com.Mapbox.Services.Android.Telemetry.Location {
	[global::Android.Runtime.Register ("com/mapbox/services/android/telemetry/location/LocationEngineListener", "", "Com.Mapbox.Services.Android.Telemetry.Location.ILocationEngineListenerInvoker")]
	public interface ILocationEngineListener : global::Android.Runtime.IJavaObject, global::System.IDisposable {
		/// <summary>
		/// "()V" takes no arguments and returns nothing.
		/// </summary>
		[global::Android.Runtime.Register ("onConnected", "()V", "GetOnConnectedHandler:Com.Mapbox.Services.Android.Telemetry.Location.ILocationEngineListenerInvoker, JalbeTra")]
		void OnConnected ();
		/// <summary>
		/// The signature passes an android.location.Location, seen here as
		/// Android.Locations.Location.
		/// </summary>
		[global::Android.Runtime.Register ("onLocationChanged", "(Landroid/location/Location;)V", "GetOnLocationChanged_Landroid_location_Location_Handler:Com.Mapbox.Services.Android.Telemetry.Location.ILocationEngineListenerInvoker, JalbeTra")]
		void OnLocationChanged (global::Android.Locations.Location p0);
	}
}
