/*
 * Declares the managed side of the Java interface
 * com.elrevex.android.lost.api.FusedLocationProviderApi, so C# code can read the last location,
 * request and remove location updates and control mock locations through a Java object. Each
 * member's Register attribute pairs a Java method name with its JNI descriptor and a connector
 * naming a handler on IFusedLocationProviderApiInvoker in the ElrevexLost assembly. The
 * interface-level attribute names that same invoker to wrap Java instances. Every method takes an
 * ILostApiClient first. Only the two getters return data; the other ten methods return a
 * PendingResult.
 */
using System;
using Android.Runtime;

namespace Com.Elrevex.Android.Lost.Api
{
	// Metadata.xml XPath interface reference: path="/api/package[@name='com.elrevex.android.lost.api']/interface[@name='FusedLocationProviderApi']"
	[global::Android.Runtime.Register ("com/elrevex/android/lost/api/FusedLocationProviderApi", "", "Com.Elrevex.Android.Lost.Api.IFusedLocationProviderApiInvoker")]
	public interface IFusedLocationProviderApi : global::Android.Runtime.IJavaObject, IDisposable {
		
		/// <summary>
		/// Returns the platform Location type, which the descriptor gives as
		/// android/location/Location. The Java method is found by both the name getLastLocation and
		/// this descriptor, so changing either one means the bound method can no longer be found at
		/// run time.
		/// </summary>
		[global::Android.Runtime.Register ("getLastLocation", "(Lcom/elrevex/android/lost/api/LostApiClient;)Landroid/location/Location;", "GetGetLastLocation_Lcom_elrevex_android_lost_api_LostApiClient_Handler:Com.Elrevex.Android.Lost.Api.IFusedLocationProviderApiInvoker, ElrevexLost")]
		global::Android.Locations.Location GetLastLocation (global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0);

		/// <summary>
		/// The signature returns the library's own LocationAvailability type, not an Android one,
		/// so the JNI descriptor refers to the com/elrevex package.
		/// </summary>
		[global::Android.Runtime.Register ("getLocationAvailability", "(Lcom/elrevex/android/lost/api/LostApiClient;)Lcom/elrevex/android/lost/api/LocationAvailability;", "GetGetLocationAvailability_Lcom_elrevex_android_lost_api_LostApiClient_Handler:Com.Elrevex.Android.Lost.Api.IFusedLocationProviderApiInvoker, ElrevexLost")]
		global::Com.Elrevex.Android.Lost.Api.LocationAvailability GetLocationAvailability (global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0);

		/// <summary>
		/// Three Java overloads share the name removeLocationUpdates and differ only in the type of
		/// the second parameter in the descriptor. This one takes a PendingIntent, the same kind of
		/// target used by the PendingIntent form of RequestLocationUpdates.
		/// </summary>
		[global::Android.Runtime.Register ("removeLocationUpdates", "(Lcom/elrevex/android/lost/api/LostApiClient;Landroid/app/PendingIntent;)Lcom/elrevex/android/lost/api/PendingResult;", "GetRemoveLocationUpdates_Lcom_elrevex_android_lost_api_LostApiClient_Landroid_app_PendingIntent_Handler:Com.Elrevex.Android.Lost.Api.IFusedLocationProviderApiInvoker, ElrevexLost")]
		global::Com.Elrevex.Android.Lost.Api.PendingResult RemoveLocationUpdates (global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0, global::Android.App.PendingIntent p1);

		/// <summary>
		/// Callback form. The descriptor's LocationCallback corresponds to ILocationCallback, the
		/// type passed to the Looper form of RequestLocationUpdates.
		/// </summary>
		[global::Android.Runtime.Register ("removeLocationUpdates", "(Lcom/elrevex/android/lost/api/LostApiClient;Lcom/elrevex/android/lost/api/LocationCallback;)Lcom/elrevex/android/lost/api/PendingResult;", "GetRemoveLocationUpdates_Lcom_elrevex_android_lost_api_LostApiClient_Lcom_elrevex_android_lost_api_LocationCallback_Handler:Com.Elrevex.Android.Lost.Api.IFusedLocationProviderApiInvoker, ElrevexLost")]
		global::Com.Elrevex.Android.Lost.Api.PendingResult RemoveLocationUpdates (global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0, global::Com.Elrevex.Android.Lost.Api.ILocationCallback p1);

		/// <summary>
		/// Listener form. C# picks one of the three overloads by the static type of p1, so a bare
		/// null for p1 is ambiguous and needs a cast.
		/// </summary>
		[global::Android.Runtime.Register ("removeLocationUpdates", "(Lcom/elrevex/android/lost/api/LostApiClient;Lcom/elrevex/android/lost/api/LocationListener;)Lcom/elrevex/android/lost/api/PendingResult;", "GetRemoveLocationUpdates_Lcom_elrevex_android_lost_api_LostApiClient_Lcom_elrevex_android_lost_api_LocationListener_Handler:Com.Elrevex.Android.Lost.Api.IFusedLocationProviderApiInvoker, ElrevexLost")]
		global::Com.Elrevex.Android.Lost.Api.PendingResult RemoveLocationUpdates (global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0, global::Com.Elrevex.Android.Lost.Api.ILocationListener p1);

		/// <summary>
		/// Each of the four requestLocationUpdates overloads takes a client and a LocationRequest.
		/// This one names a PendingIntent as the target instead of a callback or listener.
		/// </summary>
		[global::Android.Runtime.Register ("requestLocationUpdates", "(Lcom/elrevex/android/lost/api/LostApiClient;Lcom/elrevex/android/lost/api/LocationRequest;Landroid/app/PendingIntent;)Lcom/elrevex/android/lost/api/PendingResult;", "GetRequestLocationUpdates_Lcom_elrevex_android_lost_api_LostApiClient_Lcom_elrevex_android_lost_api_LocationRequest_Landroid_app_PendingIntent_Handler:Com.Elrevex.Android.Lost.Api.IFusedLocationProviderApiInvoker, ElrevexLost")]
		global::Com.Elrevex.Android.Lost.Api.PendingResult RequestLocationUpdates (global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0, global::Com.Elrevex.Android.Lost.Api.LocationRequest p1, global::Android.App.PendingIntent p2);

		/// <summary>
		/// This is the only callback form, so any request made with an ILocationCallback must also
		/// supply a Looper as p3, the android/os/Looper entry at the end of the descriptor's
		/// parameters.
		/// </summary>
		[global::Android.Runtime.Register ("requestLocationUpdates", "(Lcom/elrevex/android/lost/api/LostApiClient;Lcom/elrevex/android/lost/api/LocationRequest;Lcom/elrevex/android/lost/api/LocationCallback;Landroid/os/Looper;)Lcom/elrevex/android/lost/api/PendingResult;", "GetRequestLocationUpdates_Lcom_elrevex_android_lost_api_LostApiClient_Lcom_elrevex_android_lost_api_LocationRequest_Lcom_elrevex_android_lost_api_LocationCallback_Landroid_os_Looper_Handler:Com.Elrevex.Android.Lost.Api.IFusedLocationProviderApiInvoker, ElrevexLost")]
		global::Com.Elrevex.Android.Lost.Api.PendingResult RequestLocationUpdates (global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0, global::Com.Elrevex.Android.Lost.Api.LocationRequest p1, global::Com.Elrevex.Android.Lost.Api.ILocationCallback p2, global::Android.OS.Looper p3);

		/// <summary>
		/// Listener form without a Looper. It differs from the next overload only by the missing
		/// fourth parameter, in both the C# signature and the descriptor.
		/// </summary>
		[global::Android.Runtime.Register ("requestLocationUpdates", "(Lcom/elrevex/android/lost/api/LostApiClient;Lcom/elrevex/android/lost/api/LocationRequest;Lcom/elrevex/android/lost/api/LocationListener;)Lcom/elrevex/android/lost/api/PendingResult;", "GetRequestLocationUpdates_Lcom_elrevex_android_lost_api_LostApiClient_Lcom_elrevex_android_lost_api_LocationRequest_Lcom_elrevex_android_lost_api_LocationListener_Handler:Com.Elrevex.Android.Lost.Api.IFusedLocationProviderApiInvoker, ElrevexLost")]
		global::Com.Elrevex.Android.Lost.Api.PendingResult RequestLocationUpdates (global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0, global::Com.Elrevex.Android.Lost.Api.LocationRequest p1, global::Com.Elrevex.Android.Lost.Api.ILocationListener p2);

		/// <summary>
		/// Listener form that also takes a Looper as p3, matching the Looper parameter of the
		/// callback overload.
		/// </summary>
		[global::Android.Runtime.Register ("requestLocationUpdates", "(Lcom/elrevex/android/lost/api/LostApiClient;Lcom/elrevex/android/lost/api/LocationRequest;Lcom/elrevex/android/lost/api/LocationListener;Landroid/os/Looper;)Lcom/elrevex/android/lost/api/PendingResult;", "GetRequestLocationUpdates_Lcom_elrevex_android_lost_api_LostApiClient_Lcom_elrevex_android_lost_api_LocationRequest_Lcom_elrevex_android_lost_api_LocationListener_Landroid_os_Looper_Handler:Com.Elrevex.Android.Lost.Api.IFusedLocationProviderApiInvoker, ElrevexLost")]
		global::Com.Elrevex.Android.Lost.Api.PendingResult RequestLocationUpdates (global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0, global::Com.Elrevex.Android.Lost.Api.LocationRequest p1, global::Com.Elrevex.Android.Lost.Api.ILocationListener p2, global::Android.OS.Looper p3);

		/// <summary>
		/// Takes a platform Location, the same type GetLastLocation returns, and, like the other
		/// mock members, returns a PendingResult.
		/// </summary>
		[global::Android.Runtime.Register ("setMockLocation", "(Lcom/elrevex/android/lost/api/LostApiClient;Landroid/location/Location;)Lcom/elrevex/android/lost/api/PendingResult;", "GetSetMockLocation_Lcom_elrevex_android_lost_api_LostApiClient_Landroid_location_Location_Handler:Com.Elrevex.Android.Lost.Api.IFusedLocationProviderApiInvoker, ElrevexLost")]
		global::Com.Elrevex.Android.Lost.Api.PendingResult SetMockLocation (global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0, global::Android.Locations.Location p1);

		/// <summary>
		/// The descriptor letter Z is the JNI code for boolean, so p1 crosses to Java as a boolean.
		/// If bool here and Z there stopped matching, the method lookup would fail.
		/// </summary>
		[global::Android.Runtime.Register ("setMockMode", "(Lcom/elrevex/android/lost/api/LostApiClient;Z)Lcom/elrevex/android/lost/api/PendingResult;", "GetSetMockMode_Lcom_elrevex_android_lost_api_LostApiClient_ZHandler:Com.Elrevex.Android.Lost.Api.IFusedLocationProviderApiInvoker, ElrevexLost")]
		global::Com.Elrevex.Android.Lost.Api.PendingResult SetMockMode (global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0, bool p1);

		/// <summary>
		/// Takes a Java.IO.File, which is a Java object and not a .NET path string, so a caller
		/// must wrap the path in a Java File before calling.
		/// </summary>
		[global::Android.Runtime.Register ("setMockTrace", "(Lcom/elrevex/android/lost/api/LostApiClient;Ljava/io/File;)Lcom/elrevex/android/lost/api/PendingResult;", "GetSetMockTrace_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_io_File_Handler:Com.Elrevex.Android.Lost.Api.IFusedLocationProviderApiInvoker, ElrevexLost")]
		global::Com.Elrevex.Android.Lost.Api.PendingResult SetMockTrace (global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0, global::Java.IO.File p1);

	}
}
