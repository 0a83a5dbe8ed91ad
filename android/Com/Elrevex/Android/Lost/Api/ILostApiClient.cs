/*
 * Binds two Java interfaces. The first, LostApiClient, is the first argument to every method of
 * the fused location, geofencing and settings interfaces. The second is its nested
 * ConnectionCallbacks. The client exposes connect, disconnect and a connected flag; the callbacks
 * interface declares two connection notifications.
 */
using System;
using Android.Runtime;

namespace Com.Elrevex.Android.Lost.Api
{
	// Metadata.xml XPath interface reference: path="/api/package[@name='com.elrevex.android.lost.api']/interface[@name='LostApiClient']"
	[global::Android.Runtime.Register ("com/elrevex/android/lost/api/LostApiClient", "", "Com.Elrevex.Android.Lost.Api.ILostApiClientInvoker")]
	public interface ILostApiClient : global::Android.Runtime.IJavaObject, IDisposable {
		
		/// <summary>
		/// The descriptor ()Z marks a Java boolean getter, so it is bound as a get-only property
		/// rather than a method.
		/// </summary>
		bool IsConnected {
			[global::Android.Runtime.Register ("isConnected", "()Z", "GetIsConnectedHandler:Com.Elrevex.Android.Lost.Api.ILostApiClientInvoker, ElrevexLost")] get;
		}

		[global::Android.Runtime.Register ("connect", "()V", "GetConnectHandler:Com.Elrevex.Android.Lost.Api.ILostApiClientInvoker, ElrevexLost")]
		void Connect ();

		[global::Android.Runtime.Register ("disconnect", "()V", "GetDisconnectHandler:Com.Elrevex.Android.Lost.Api.ILostApiClientInvoker, ElrevexLost")]
		void Disconnect ();

	}

	// Metadata.xml XPath interface reference: path="/api/package[@name='com.elrevex.android.lost.api']/interface[@name='LostApiClient.ConnectionCallbacks']"
	[global::Android.Runtime.Register ("com/elrevex/android/lost/api/LostApiClient$ConnectionCallbacks", "", "Com.Elrevex.Android.Lost.Api.ILostApiClientConnectionCallbacksInvoker")]
	public interface ILostApiClientConnectionCallbacks : global::Android.Runtime.IJavaObject, IDisposable {
		
		/// <summary>
		/// The $ in the registered name LostApiClient$ConnectionCallbacks is how JNI marks a nested
		/// Java type, so this managed interface sits at namespace level under a combined name.
		/// </summary>
		[global::Android.Runtime.Register ("onConnected", "()V", "GetOnConnectedHandler:Com.Elrevex.Android.Lost.Api.ILostApiClientConnectionCallbacksInvoker, ElrevexLost")]
		void OnConnected ();

		[global::Android.Runtime.Register ("onConnectionSuspended", "()V", "GetOnConnectionSuspendedHandler:Com.Elrevex.Android.Lost.Api.ILostApiClientConnectionCallbacksInvoker, ElrevexLost")]
		void OnConnectionSuspended ();

	}
}
