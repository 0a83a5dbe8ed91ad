/*
 * Declares the managed form of a Java permissions listener. It has one callback receiving a list
 * of strings and one receiving a boolean result. The Register attribute names the invoker type
 * that wraps a Java implementation.
 */
using System;
using Android.Runtime;
using System.Collections.Generic;
using Com.Mapbox.Services.Android.Telemetry.Permissions;

namespace Com.Mapbox.Services.Android.Telemetry.Permissions {
	[global::Android.Runtime.Register ("com/mapbox/services/android/telemetry/permissions/PermissionsListener", "", "Com.Mapbox.Services.Android.Telemetry.Permissions.IPermissionsListenerInvoker")]
	public interface IPermissionsListener : global::Android.Runtime.IJavaObject, global::System.IDisposable {
		/// <summary>
		/// The Java signature takes a java.util.List, which managed code sees as
		/// IList&lt;string&gt;.
		/// </summary>
		[global::Android.Runtime.Register ("onExplanationNeeded", "(Ljava/util/List;)V", "GetOnExplanationNeeded_Ljava_util_List_Handler:Com.Mapbox.Services.Android.Telemetry.Permissions.IPermissionsListenerInvoker, JalbeTra")]
		void OnExplanationNeeded (global::System.Collections.Generic.IList<string> p0);
		/// <summary>
		/// "(Z)V" is one Java boolean and a void return.
		/// </summary>
		[global::Android.Runtime.Register ("onPermissionResult", "(Z)V", "GetOnPermissionResult_ZHandler:Com.Mapbox.Services.Android.Telemetry.Permissions.IPermissionsListenerInvoker, JalbeTra")]
		void OnPermissionResult (bool p0);
	}
}
