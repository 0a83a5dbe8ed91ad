/*
 * Wraps the Java geofence builder. The public constructor creates a new Java builder object, and
 * each setter forwards its arguments through JNI and returns the builder that Java hands back, so
 * calls chain until Build produces an IGeofence. Methods are reached by a "name.signature" key
 * through the shared _members table rather than per-instance cached IDs, and arguments go into
 * stack-allocated JniArgumentValue slots typed to match the JNI signature. Only SetRequestId
 * creates a temporary Java reference, which it frees after the call.
 */
using System;
using System.Runtime.CompilerServices;
using Android.Runtime;
using Java.Interop;

namespace Com.Elrevex.Android.Lost.Api {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='Geofence.Builder']"
	[global::Android.Runtime.Register ("com/elrevex/android/lost/api/Geofence$Builder", DoNotGenerateAcw=true)]
	public sealed partial class GeofenceBuilder : global::Java.Lang.Object {


		/// <summary>
		/// Returns the static class handle from _members; unlike the invokers, the builder keeps no
		/// per-instance class reference that would need releasing.
		/// </summary>
		internal static IntPtr class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
		}

		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		protected override IntPtr ThresholdClass {
			get { return class_ref; }
		}

		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		/// <summary>
		/// Peer members keyed by the nested-class name containing $; each method's key string is
		/// looked up through its InstanceMethods.
		/// </summary>
		internal static readonly JniPeerMembers _members = new XAPeerMembers ("com/elrevex/android/lost/api/Geofence$Builder", typeof (GeofenceBuilder));

		/// <summary>
		/// Wraps an existing Java builder, such as the handle a setter returns, without creating a
		/// new one.
		/// </summary>
		internal GeofenceBuilder (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		// Metadata.xml XPath constructor reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='Geofence.Builder']/constructor[@name='Geofence.Builder' and count(parameter)=0]"
		[global::Android.Runtime.Register (".ctor", "()V", "")]
		public unsafe GeofenceBuilder () : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// If a handle is already bound when this body runs, a Java object already backs this
			// wrapper and no new one is created.
			if (Handle != IntPtr.Zero)
				return;


			// Creation runs in two steps around SetHandle: the start step yields the new object's
			// reference for the no-argument ()V constructor, SetHandle binds it to this wrapper
			// and takes over the local reference, and only then does the finish step run with
			// this.
			var __ret = _members.InstanceMethods.StartCreateInstance ("()V", this.GetType (), null);
			SetHandle (__ret.Handle, JniHandleOwnership.TransferLocalRef);
			_members.InstanceMethods.FinishCreateInstance ("()V", this, null);
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='Geofence.Builder']/method[@name='build' and count(parameter)=0]"
		[global::Android.Runtime.Register ("build", "()Lcom/elrevex/android/lost/api/Geofence;", "")]
		public unsafe global::Com.Elrevex.Android.Lost.Api.IGeofence Build ()
		{
			// The key combines the Java method name with its JNI signature; changing either points
			// the lookup at a different Java method or at none.
			const string __id = "build.()Lcom/elrevex/android/lost/api/Geofence;";
			try {
				var __rm = _members.InstanceMethods.InvokeAbstractObjectMethod (__id, this, null);
				// The returned local reference is transferred to the IGeofence wrapper, which then
				// owns it.
				return global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.IGeofence> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='Geofence.Builder']/method[@name='setCircularRegion' and count(parameter)=3 and parameter[1][@type='double'] and parameter[2][@type='double'] and parameter[3][@type='float']]"
		[global::Android.Runtime.Register ("setCircularRegion", "(DDF)Lcom/elrevex/android/lost/api/Geofence$Builder;", "")]
		public unsafe global::Com.Elrevex.Android.Lost.Api.GeofenceBuilder SetCircularRegion (double p0, double p1, float p2)
		{
			const string __id = "setCircularRegion.(DDF)Lcom/elrevex/android/lost/api/Geofence$Builder;";
			try {
				// The slots follow (DDF), two doubles then a float, which is why p2 is declared
				// float to match the F in the key.
				var __args = stackalloc JniArgumentValue [3];
				__args [0] = new JniArgumentValue (p0);
				__args [1] = new JniArgumentValue (p1);
				__args [2] = new JniArgumentValue (p2);
				var __rm = _members.InstanceMethods.InvokeAbstractObjectMethod (__id, this, __args);
				return global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.GeofenceBuilder> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='Geofence.Builder']/method[@name='setExpirationDuration' and count(parameter)=1 and parameter[1][@type='long']]"
		[global::Android.Runtime.Register ("setExpirationDuration", "(J)Lcom/elrevex/android/lost/api/Geofence$Builder;", "")]
		public unsafe global::Com.Elrevex.Android.Lost.Api.GeofenceBuilder SetExpirationDuration (long p0)
		{
			const string __id = "setExpirationDuration.(J)Lcom/elrevex/android/lost/api/Geofence$Builder;";
			try {
				var __args = stackalloc JniArgumentValue [1];
				// The long parameter matches J in the signature; Geofence.NeverExpire is also a
				// long and can be passed directly.
				__args [0] = new JniArgumentValue (p0);
				var __rm = _members.InstanceMethods.InvokeAbstractObjectMethod (__id, this, __args);
				return global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.GeofenceBuilder> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='Geofence.Builder']/method[@name='setLoiteringDelay' and count(parameter)=1 and parameter[1][@type='int']]"
		[global::Android.Runtime.Register ("setLoiteringDelay", "(I)Lcom/elrevex/android/lost/api/Geofence$Builder;", "")]
		public unsafe global::Com.Elrevex.Android.Lost.Api.GeofenceBuilder SetLoiteringDelay (int p0)
		{
			const string __id = "setLoiteringDelay.(I)Lcom/elrevex/android/lost/api/Geofence$Builder;";
			try {
				var __args = stackalloc JniArgumentValue [1];
				// Geofence.LoiteringDelayNone is an int and can be passed here directly.
				__args [0] = new JniArgumentValue (p0);
				var __rm = _members.InstanceMethods.InvokeAbstractObjectMethod (__id, this, __args);
				return global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.GeofenceBuilder> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='Geofence.Builder']/method[@name='setNotificationResponsiveness' and count(parameter)=1 and parameter[1][@type='int']]"
		[global::Android.Runtime.Register ("setNotificationResponsiveness", "(I)Lcom/elrevex/android/lost/api/Geofence$Builder;", "")]
		public unsafe global::Com.Elrevex.Android.Lost.Api.GeofenceBuilder SetNotificationResponsiveness (int p0)
		{
			const string __id = "setNotificationResponsiveness.(I)Lcom/elrevex/android/lost/api/Geofence$Builder;";
			try {
				var __args = stackalloc JniArgumentValue [1];
				// Uses the same single-int pattern as SetLoiteringDelay, with the signature (I).
				__args [0] = new JniArgumentValue (p0);
				var __rm = _members.InstanceMethods.InvokeAbstractObjectMethod (__id, this, __args);
				return global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.GeofenceBuilder> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='Geofence.Builder']/method[@name='setRequestId' and count(parameter)=1 and parameter[1][@type='java.lang.String']]"
		[global::Android.Runtime.Register ("setRequestId", "(Ljava/lang/String;)Lcom/elrevex/android/lost/api/Geofence$Builder;", "")]
		public unsafe global::Com.Elrevex.Android.Lost.Api.GeofenceBuilder SetRequestId (string p0)
		{
			const string __id = "setRequestId.(Ljava/lang/String;)Lcom/elrevex/android/lost/api/Geofence$Builder;";
			// The .NET string is copied into a new Java string local reference before the call and
			// deleted in finally whether the call returns or throws; deleting that local reference
			// does not free the string if Java code keeps it.
			IntPtr native_p0 = JNIEnv.NewString (p0);
			try {
				var __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_p0);
				var __rm = _members.InstanceMethods.InvokeAbstractObjectMethod (__id, this, __args);
				return global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.GeofenceBuilder> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				JNIEnv.DeleteLocalRef (native_p0);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='Geofence.Builder']/method[@name='setTransitionTypes' and count(parameter)=1 and parameter[1][@type='int']]"
		[global::Android.Runtime.Register ("setTransitionTypes", "(I)Lcom/elrevex/android/lost/api/Geofence$Builder;", "")]
		public unsafe global::Com.Elrevex.Android.Lost.Api.GeofenceBuilder SetTransitionTypes (int p0)
		{
			const string __id = "setTransitionTypes.(I)Lcom/elrevex/android/lost/api/Geofence$Builder;";
			try {
				var __args = stackalloc JniArgumentValue [1];
				// Passing Geofence.GeofenceTransitionEnter | Geofence.GeofenceTransitionExit sends
				// the single int 3.
				__args [0] = new JniArgumentValue (p0);
				var __rm = _members.InstanceMethods.InvokeAbstractObjectMethod (__id, this, __args);
				return global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.GeofenceBuilder> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

	}
}
