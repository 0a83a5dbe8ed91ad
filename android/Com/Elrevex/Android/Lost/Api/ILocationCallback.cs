/*
 * Binds the Java LocationCallback interface as a managed interface with two notifications, one
 * carrying a LocationAvailability and one carrying a LocationResult. A C# class implementing it is
 * what the callback overloads of RequestLocationUpdates and RemoveLocationUpdates accept.
 */
using System;
using Android.Runtime;

namespace Com.Elrevex.Android.Lost.Api
{
	// Metadata.xml XPath interface reference: path="/api/package[@name='com.elrevex.android.lost.api']/interface[@name='LocationCallback']"
	[global::Android.Runtime.Register ("com/elrevex/android/lost/api/LocationCallback", "", "Com.Elrevex.Android.Lost.Api.ILocationCallbackInvoker")]
	public interface ILocationCallback : global::Android.Runtime.IJavaObject, IDisposable {
		
		/// <summary>
		/// Both methods are void, shown by the V at the end of each descriptor, so the Java caller
		/// gets no value back from either.
		/// </summary>
		[global::Android.Runtime.Register ("onLocationAvailability", "(Lcom/elrevex/android/lost/api/LocationAvailability;)V", "GetOnLocationAvailability_Lcom_elrevex_android_lost_api_LocationAvailability_Handler:Com.Elrevex.Android.Lost.Api.ILocationCallbackInvoker, ElrevexLost")]
		void OnLocationAvailability (global::Com.Elrevex.Android.Lost.Api.LocationAvailability p0);

		[global::Android.Runtime.Register ("onLocationResult", "(Lcom/elrevex/android/lost/api/LocationResult;)V", "GetOnLocationResult_Lcom_elrevex_android_lost_api_LocationResult_Handler:Com.Elrevex.Android.Lost.Api.ILocationCallbackInvoker, ElrevexLost")]
		void OnLocationResult (global::Com.Elrevex.Android.Lost.Api.LocationResult p0);

	}
}
