/*
 * Declares the managed form of a Java telemetry listener with three callbacks. They report an HTTP
 * failure with a string, an HTTP response with a boolean and an int, and sending events with an
 * int. The Register attribute names the invoker type that wraps a Java implementation.
 */
using System;
using Android.Runtime;
using Com.Mapbox.Services.Android.Telemetry;

namespace Com.Mapbox.Services.Android.Telemetry {
	[global::Android.Runtime.Register ("com/mapbox/services/android/telemetry/TelemetryListener", "", "Com.Mapbox.Services.Android.Telemetry.ITelemetryListenerInvoker")]
	public interface ITelemetryListener : global::Android.Runtime.IJavaObject, global::System.IDisposable {
		/// <summary>
		/// The handler strings name the invoker type and the JalbeTra assembly, and both are
		/// resolved by name at runtime.
		/// </summary>
		[global::Android.Runtime.Register ("onHttpFailure", "(Ljava/lang/String;)V", "GetOnHttpFailure_Ljava_lang_String_Handler:Com.Mapbox.Services.Android.Telemetry.ITelemetryListenerInvoker, JalbeTra")]
		void OnHttpFailure (string p0);

		/// <summary>
		/// The "(ZI)V" signature fixes the order: Java boolean first, then int, void return.
		/// </summary>
		[global::Android.Runtime.Register ("onHttpResponse", "(ZI)V", "GetOnHttpResponse_ZIHandler:Com.Mapbox.Services.Android.Telemetry.ITelemetryListenerInvoker, JalbeTra")]
		void OnHttpResponse (bool p0, int p1);

		/// <summary>
		/// "(I)V" is a single Java int and no return value.
		/// </summary>
		[global::Android.Runtime.Register ("onSendEvents", "(I)V", "GetOnSendEvents_IHandler:Com.Mapbox.Services.Android.Telemetry.ITelemetryListenerInvoker, JalbeTra")]
		void OnSendEvents (int p0);
	}
}
