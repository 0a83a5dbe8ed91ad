/*
 * Binds the Java SettingsApi interface, whose single method checks location settings for a client
 * against a LocationSettingsRequest.
 */
using System;
using Android.Runtime;

namespace Com.Elrevex.Android.Lost.Api
{
	// Metadata.xml XPath interface reference: path="/api/package[@name='com.elrevex.android.lost.api']/interface[@name='SettingsApi']"
	[global::Android.Runtime.Register ("com/elrevex/android/lost/api/SettingsApi", "", "Com.Elrevex.Android.Lost.Api.ISettingsApiInvoker")]
	public interface ISettingsApi : global::Android.Runtime.IJavaObject, IDisposable {
		
		/// <summary>
		/// Like the geofencing calls, it returns a PendingResult rather than the settings outcome
		/// itself, so the answer must be taken from that object.
		/// </summary>
		[global::Android.Runtime.Register ("checkLocationSettings", "(Lcom/elrevex/android/lost/api/LostApiClient;Lcom/elrevex/android/lost/api/LocationSettingsRequest;)Lcom/elrevex/android/lost/api/PendingResult;", "GetCheckLocationSettings_Lcom_elrevex_android_lost_api_LostApiClient_Lcom_elrevex_android_lost_api_LocationSettingsRequest_Handler:Com.Elrevex.Android.Lost.Api.ISettingsApiInvoker, ElrevexLost")]
		global::Com.Elrevex.Android.Lost.Api.PendingResult CheckLocationSettings (global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0, global::Com.Elrevex.Android.Lost.Api.LocationSettingsRequest p1);

	}
}
