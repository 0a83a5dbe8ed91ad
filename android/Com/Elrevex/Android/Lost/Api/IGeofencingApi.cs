/*
 * Binds the Java GeofencingApi interface, which adds and removes geofences for an ILostApiClient;
 * every member returns a PendingResult. Geofences can be added as a GeofencingRequest or as a list
 * of IGeofence items, each paired with a PendingIntent. They can be removed by that PendingIntent
 * or by a list of request ids. The IList parameters map to java/util/List in the descriptors.
 */
using System;
using System.Collections.Generic;
using Android.Runtime;

namespace Com.Elrevex.Android.Lost.Api
{
	// Metadata.xml XPath interface reference: path="/api/package[@name='com.elrevex.android.lost.api']/interface[@name='GeofencingApi']"
	[global::Android.Runtime.Register ("com/elrevex/android/lost/api/GeofencingApi", "", "Com.Elrevex.Android.Lost.Api.IGeofencingApiInvoker")]
	public interface IGeofencingApi : global::Android.Runtime.IJavaObject, IDisposable {
		
		/// <summary>
		/// Request form: the whole set travels inside one GeofencingRequest, with the PendingIntent
		/// as p2.
		/// </summary>
		[global::Android.Runtime.Register ("addGeofences", "(Lcom/elrevex/android/lost/api/LostApiClient;Lcom/elrevex/android/lost/api/GeofencingRequest;Landroid/app/PendingIntent;)Lcom/elrevex/android/lost/api/PendingResult;", "GetAddGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Lcom_elrevex_android_lost_api_GeofencingRequest_Landroid_app_PendingIntent_Handler:Com.Elrevex.Android.Lost.Api.IGeofencingApiInvoker, ElrevexLost")]
		global::Com.Elrevex.Android.Lost.Api.PendingResult AddGeofences (global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0, global::Com.Elrevex.Android.Lost.Api.GeofencingRequest p1, global::Android.App.PendingIntent p2);

		/// <summary>
		/// List form: because the descriptor takes java/util/List, p1 is converted to a Java list
		/// at the call, with one IGeofence element per geofence.
		/// </summary>
		[global::Android.Runtime.Register ("addGeofences", "(Lcom/elrevex/android/lost/api/LostApiClient;Ljava/util/List;Landroid/app/PendingIntent;)Lcom/elrevex/android/lost/api/PendingResult;", "GetAddGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_Landroid_app_PendingIntent_Handler:Com.Elrevex.Android.Lost.Api.IGeofencingApiInvoker, ElrevexLost")]
		global::Com.Elrevex.Android.Lost.Api.PendingResult AddGeofences (global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0, IList<global::Com.Elrevex.Android.Lost.Api.IGeofence> p1, global::Android.App.PendingIntent p2);

		/// <summary>
		/// Removes geofences by PendingIntent, the same kind of object passed to both AddGeofences
		/// overloads.
		/// </summary>
		[global::Android.Runtime.Register ("removeGeofences", "(Lcom/elrevex/android/lost/api/LostApiClient;Landroid/app/PendingIntent;)Lcom/elrevex/android/lost/api/PendingResult;", "GetRemoveGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Landroid_app_PendingIntent_Handler:Com.Elrevex.Android.Lost.Api.IGeofencingApiInvoker, ElrevexLost")]
		global::Com.Elrevex.Android.Lost.Api.PendingResult RemoveGeofences (global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0, global::Android.App.PendingIntent p1);

		/// <summary>
		/// Removes geofences by id. p1 holds strings, the type IGeofence.RequestId returns, so ids
		/// read from geofences can be passed back here.
		/// </summary>
		[global::Android.Runtime.Register ("removeGeofences", "(Lcom/elrevex/android/lost/api/LostApiClient;Ljava/util/List;)Lcom/elrevex/android/lost/api/PendingResult;", "GetRemoveGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_Handler:Com.Elrevex.Android.Lost.Api.IGeofencingApiInvoker, ElrevexLost")]
		global::Com.Elrevex.Android.Lost.Api.PendingResult RemoveGeofences (global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0, IList<string> p1);

	}
}
