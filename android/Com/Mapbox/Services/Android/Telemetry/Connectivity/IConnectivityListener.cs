/*
 * Connects a Java connectivity callback interface to managed code in both directions.
 * IConnectivityListenerInvoker wraps a Java object that implements the interface, so managed calls
 * to OnConnectivityChanged go out through JNI. n_OnConnectivityChanged_Z carries calls from Java
 * into a managed implementation. IConnectivityListenerImplementor is a Java-visible object that
 * turns the callback into an EventHandler call. It raises ConnectivityEventArgs with the sender it
 * stored.
 */
using System;
using Android.Runtime;
using Com.Mapbox.Services.Android.Telemetry.Connectivity;

namespace Com.Mapbox.Services.Android.Telemetry.Connectivity {
	[global::Android.Runtime.Register ("com/mapbox/services/android/telemetry/connectivity/ConnectivityListener", "", "Com.Mapbox.Services.Android.Telemetry.Connectivity.IConnectivityListenerInvoker")]
	public interface IConnectivityListener : global::Android.Runtime.IJavaObject, global::System.IDisposable {
		/// <summary>
		/// "(Z)V" means one Java boolean argument and a void return. The handler getter named here
		/// must exist as a static method on the invoker.
		/// </summary>
		[global::Android.Runtime.Register ("onConnectivityChanged", "(Z)V", "GetOnConnectivityChanged_ZHandler:Com.Mapbox.Services.Android.Telemetry.Connectivity.IConnectivityListenerInvoker, JalbeTra")]
		void OnConnectivityChanged (bool p0);
	}

	[global::Android.Runtime.RegisterAttribute ("com/mapbox/services/android/telemetry/connectivity/ConnectivityListener", DoNotGenerateAcw=true)]
	internal class IConnectivityListenerInvoker : global::Java.Lang.Object, global::Com.Mapbox.Services.Android.Telemetry.Connectivity.IConnectivityListener {
		static IntPtr java_class_ref {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		public override Java.Interop.JniPeerMembers JniPeerMembers {
			get {
				return _members;
			}
		}

		/// <summary>
		/// Returns the per-instance class of the wrapped object, not java_class_ref, which is the
		/// interface class.
		/// </summary>
		protected override IntPtr ThresholdClass {
			get { return class_ref; }
		}

		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		public static global::Com.Mapbox.Services.Android.Telemetry.Connectivity.IConnectivityListener GetObject (IntPtr handle, JniHandleOwnership transfer)
		{
			return global::Java.Lang.Object.GetObject<global::Com.Mapbox.Services.Android.Telemetry.Connectivity.IConnectivityListener> (handle, transfer);
		}

		/// <summary>
		/// Runs before the base constructor, so a handle of the wrong type throws
		/// InvalidCastException before the wrapper takes it over.
		/// </summary>
		static IntPtr Validate (IntPtr handle)
		{
			if (!global::Android.Runtime.JNIEnv.IsInstanceOf (handle, java_class_ref))
				throw new global::System.InvalidCastException (string.Format ("Unable to convert instance of type '{0}' to type '{1}'.",
					global::Android.Runtime.JNIEnv.GetClassNameFromInstance (handle), "com.mapbox.services.android.telemetry.connectivity.ConnectivityListener"));
			return handle;
		}

		/// <summary>
		/// Deletes the global class reference first. Zeroing it means a second Dispose won't delete
		/// the reference twice.
		/// </summary>
		protected override void Dispose (bool disposing)
		{
			if (this.class_ref != IntPtr.Zero)
				global::Android.Runtime.JNIEnv.DeleteGlobalRef (this.class_ref);
			this.class_ref = IntPtr.Zero;
			base.Dispose (disposing);
		}

		IntPtr class_ref;

		/// <summary>
		/// Gets the object's concrete class as a local ref. It promotes that to a global ref that
		/// lives as long as the wrapper, then frees the local ref at once.
		/// </summary>
		public IConnectivityListenerInvoker (IntPtr handle, JniHandleOwnership transfer) : base (Validate (handle), transfer)
		{
			IntPtr local_ref = JNIEnv.GetObjectClass (((global::Java.Lang.Object) this).Handle);
			this.class_ref = JNIEnv.NewGlobalRef (local_ref);
			JNIEnv.DeleteLocalRef (local_ref);
		}

		static Delegate cb_onConnectivityChanged_Z;
#pragma warning disable 0169
		static Delegate GetOnConnectivityChanged_ZHandler ()
		{
			if (cb_onConnectivityChanged_Z == null)
				cb_onConnectivityChanged_Z = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, bool>) n_OnConnectivityChanged_Z);
			return cb_onConnectivityChanged_Z;
		}

		/// <summary>
		/// Java calls this on a managed implementation. The wrapper is fetched without ownership,
		/// so Java keeps its reference.
		/// </summary>
		static void n_OnConnectivityChanged_Z (IntPtr jnienv, IntPtr native__this, bool p0)
		{
			global::Java.Lang.Object.GetObject<global::Com.Mapbox.Services.Android.Telemetry.Connectivity.IConnectivityListener> (jnienv, native__this, JniHandleOwnership.DoNotTransfer).OnConnectivityChanged (p0);
		}
#pragma warning restore 0169

		/// <summary>
		/// Looked up once per instance on first use, against class_ref, so it resolves on the
		/// object's actual class.
		/// </summary>
		IntPtr id_onConnectivityChanged_Z;
		public unsafe void OnConnectivityChanged (bool p0)
		{
			if (id_onConnectivityChanged_Z == IntPtr.Zero)
				id_onConnectivityChanged_Z = JNIEnv.GetMethodID (class_ref, "onConnectivityChanged", "(Z)V");
			// One stack JValue holds the single boolean argument; it is only valid during this
			// call.
			JValue* __args = stackalloc JValue [1];
			__args [0] = new JValue (p0);
			JNIEnv.CallVoidMethod (((global::Java.Lang.Object) this).Handle, id_onConnectivityChanged_Z, __args);
		}
		internal static readonly JniPeerMembers _members = new JniPeerMembers ("com/mapbox/services/android/telemetry/connectivity/ConnectivityListener", typeof (IConnectivityListenerInvoker));
	}
	/// <summary>
	/// Carries the boolean from OnConnectivityChanged to event subscribers unchanged.
	/// </summary>
	public class ConnectivityEventArgs : global::System.EventArgs {

		public ConnectivityEventArgs (bool p0)
		{
			this.p0 = p0;
		}

		bool p0;
		public bool P0 {
			get { return p0; }
		}
	}

	/// <summary>
	/// Registered under its own Java class name so Java can call back into this object as a
	/// ConnectivityListener.
	/// </summary>
	[global::Android.Runtime.Register ("mono/com/mapbox/services/android/telemetry/connectivity/ConnectivityListenerImplementor")]
	internal sealed class IConnectivityListenerImplementor : global::Java.Lang.Object, global::Com.Mapbox.Services.Android.Telemetry.Connectivity.IConnectivityListener {
		object sender;

		/// <summary>
		/// The Java object is created and constructed before sender is stored. Every raised event
		/// reports that sender.
		/// </summary>
		public IConnectivityListenerImplementor (object sender)
			: base (
				global::Android.Runtime.JNIEnv.StartCreateInstance ("mono/com/mapbox/services/android/telemetry/connectivity/ConnectivityListenerImplementor", "()V"),
				JniHandleOwnership.TransferLocalRef)
		{
			global::Android.Runtime.JNIEnv.FinishCreateInstance (((global::Java.Lang.Object) this).Handle,  "()V");

			this.sender = sender;
		}

		/// <summary>
		/// Several handlers can be combined on this field as a multicast delegate.
		/// </summary>
		public global::System.EventHandler<ConnectivityEventArgs> Handler;
		public void OnConnectivityChanged (bool p0)
		{
			// Copying to a local means a handler removed between the check and the call can't
			// leave a null delegate to invoke.
			var __h = Handler;
			if (__h != null)
				__h (sender, new ConnectivityEventArgs (p0));
		}

		/// <summary>
		/// True once no handlers remain. value itself must not be null.
		/// </summary>
		internal static bool __IsEmpty (IConnectivityListenerImplementor value)
		{
			return value.Handler == null;
		}
	}
}
