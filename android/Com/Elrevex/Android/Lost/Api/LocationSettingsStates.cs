/*
 * Exposes a Java settings-state object to C# as eight boolean properties, each read by calling the
 * matching Java method through the shared peer member table. C# can also create the Java object
 * from six booleans. The static handler and callback pairs run in the other direction. When Java
 * calls one of these methods on an object whose managed peer is a C# subclass, the callback finds
 * that peer and returns its property value. Each handler delegate is built once, cached in its
 * field and then reused.
 */
#pragma warning disable 1591

using System;
using Android.Runtime;
using Java.Interop;

namespace Com.Elrevex.Android.Lost.Api {

	// Metadata.xml XPath class reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='LocationSettingsStates']"
	[global::Android.Runtime.Register ("com/elrevex/android/lost/api/LocationSettingsStates", DoNotGenerateAcw=true)]
	public partial class LocationSettingsStates : global::Java.Lang.Object {


		/// <summary>
		/// Peer member table keyed by the Java class path and this managed type. Every handle
		/// lookup, constructor call and method call below goes through it, so the class path string
		/// must match the Java side exactly.
		/// </summary>
		internal static readonly JniPeerMembers _members = new XAPeerMembers ("com/elrevex/android/lost/api/LocationSettingsStates", typeof (LocationSettingsStates));

		/// <summary>
		/// Returns the JNI class handle held by the shared table; `new` hides the base class's
		/// member of the same name.
		/// </summary>
		internal static new IntPtr class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
		}

		/// <summary>
		/// Hands this class's table to the base Java.Lang.Object code, so its invocations resolve
		/// methods against this Java class rather than a base one.
		/// </summary>
		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		/// <summary>
		/// ThresholdClass and ThresholdType report the Java class and managed type this wrapper is
		/// bound to. The runtime compares them with an instance's real type to tell a plain wrapper
		/// from a managed subclass.
		/// </summary>
		protected override IntPtr ThresholdClass {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		/// <summary>
		/// Used when an existing Java object reference is wrapped; transfer says whether this
		/// wrapper takes over that reference or leaves it with the caller.
		/// </summary>
		protected LocationSettingsStates (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		// Metadata.xml XPath constructor reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='LocationSettingsStates']/constructor[@name='LocationSettingsStates' and count(parameter)=6 and parameter[1][@type='boolean'] and parameter[2][@type='boolean'] and parameter[3][@type='boolean'] and parameter[4][@type='boolean'] and parameter[5][@type='boolean'] and parameter[6][@type='boolean']]"
		[global::Android.Runtime.Register (".ctor", "(ZZZZZZ)V", "")]
		public unsafe LocationSettingsStates (bool p0, bool p1, bool p2, bool p3, bool p4, bool p5)
			: base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// A handle is already set when the Java side created the object and is activating its
			// managed peer. Returning here avoids creating a second Java object.
			if (Handle != IntPtr.Zero)
				return;

			// Each boolean fills the slot that matches its position in the signature "(ZZZZZZ)V",
			// six boolean parameters and a void return; for example, p3 goes to index 3, the
			// fourth Z.
			JniArgumentValue* __args = stackalloc JniArgumentValue [6];
			__args [0] = new JniArgumentValue (p0);
			__args [1] = new JniArgumentValue (p1);
			__args [2] = new JniArgumentValue (p2);
			__args [3] = new JniArgumentValue (p3);
			__args [4] = new JniArgumentValue (p4);
			__args [5] = new JniArgumentValue (p5);
			// The Java object is created first, then its local reference is bound to this wrapper,
			// which takes ownership of it. Only after that does FinishCreateInstance complete
			// construction, because that step works on this already-bound object.
			var __r = _members.InstanceMethods.StartCreateInstance ("(ZZZZZZ)V", GetType (), __args);
			SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
			_members.InstanceMethods.FinishCreateInstance ("(ZZZZZZ)V", this, __args);
		}

#pragma warning disable 0169
		static Delegate cb_isBlePresent;
#pragma warning restore 0169

		/// <summary>
		/// Builds the delegate on first request and returns the cached one afterwards. The runtime
		/// finds this method by the name given in the Register attribute on IsBlePresent.
		/// </summary>
		static Delegate GetIsBlePresentHandler ()
		{
			if (cb_isBlePresent == null)
				cb_isBlePresent = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, bool>) n_IsBlePresent);
			return cb_isBlePresent;
		}

		/// <summary>
		/// Called from Java with a raw object handle. The lookup does not take ownership of the
		/// reference, so the Java side keeps it, and reading the virtual property lets a managed
		/// override supply the answer.
		/// </summary>
		static bool n_IsBlePresent (IntPtr jnienv, IntPtr native__this)
		{
			return global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.LocationSettingsStates> (jnienv, native__this, JniHandleOwnership.DoNotTransfer).IsBlePresent;
		}

#pragma warning disable 0169
		/// <summary>
		/// Same lazy cache pattern as above, here for IsBleUsable.
		/// </summary>
		static Delegate cb_isBleUsable;
#pragma warning restore 0169

		static Delegate GetIsBleUsableHandler ()
		{
			if (cb_isBleUsable == null)
				cb_isBleUsable = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, bool>) n_IsBleUsable);
			return cb_isBleUsable;
		}

		/// <summary>
		/// Forwards to IsBleUsable on the managed peer, so a C# subclass's value reaches the Java
		/// caller.
		/// </summary>
		static bool n_IsBleUsable (IntPtr jnienv, IntPtr native__this)
		{
			return global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.LocationSettingsStates> (jnienv, native__this, JniHandleOwnership.DoNotTransfer).IsBleUsable;
		}

#pragma warning disable 0169
		static Delegate cb_isGpsPresent;
#pragma warning restore 0169

		/// <summary>
		/// Named by the Register attribute on IsGpsPresent; a missing or renamed handler would
		/// break that registration.
		/// </summary>
		static Delegate GetIsGpsPresentHandler ()
		{
			if (cb_isGpsPresent == null)
				cb_isGpsPresent = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, bool>) n_IsGpsPresent);
			return cb_isGpsPresent;
		}

		static bool n_IsGpsPresent (IntPtr jnienv, IntPtr native__this)
		{
			return global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.LocationSettingsStates> (jnienv, native__this, JniHandleOwnership.DoNotTransfer).IsGpsPresent;
		}

#pragma warning disable 0169
		static Delegate cb_isGpsUsable;
#pragma warning restore 0169

		static Delegate GetIsGpsUsableHandler ()
		{
			if (cb_isGpsUsable == null)
				cb_isGpsUsable = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, bool>) n_IsGpsUsable);
			return cb_isGpsUsable;
		}

		/// <summary>
		/// Same peer lookup as the other callbacks, returning IsGpsUsable.
		/// </summary>
		static bool n_IsGpsUsable (IntPtr jnienv, IntPtr native__this)
		{
			return global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.LocationSettingsStates> (jnienv, native__this, JniHandleOwnership.DoNotTransfer).IsGpsUsable;
		}

#pragma warning disable 0169
		static Delegate cb_isLocationPresent;
#pragma warning restore 0169

		/// <summary>
		/// Lazily creates and caches the delegate for IsLocationPresent.
		/// </summary>
		static Delegate GetIsLocationPresentHandler ()
		{
			if (cb_isLocationPresent == null)
				cb_isLocationPresent = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, bool>) n_IsLocationPresent);
			return cb_isLocationPresent;
		}

		static bool n_IsLocationPresent (IntPtr jnienv, IntPtr native__this)
		{
			return global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.LocationSettingsStates> (jnienv, native__this, JniHandleOwnership.DoNotTransfer).IsLocationPresent;
		}

#pragma warning disable 0169
		static Delegate cb_isLocationUsable;
#pragma warning restore 0169

		static Delegate GetIsLocationUsableHandler ()
		{
			if (cb_isLocationUsable == null)
				cb_isLocationUsable = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, bool>) n_IsLocationUsable);
			return cb_isLocationUsable;
		}

		/// <summary>
		/// Returns the managed peer's IsLocationUsable to the Java caller.
		/// </summary>
		static bool n_IsLocationUsable (IntPtr jnienv, IntPtr native__this)
		{
			return global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.LocationSettingsStates> (jnienv, native__this, JniHandleOwnership.DoNotTransfer).IsLocationUsable;
		}

#pragma warning disable 0169
		static Delegate cb_isNetworkLocationPresent;
#pragma warning restore 0169

		/// <summary>
		/// Cache-or-create handler for IsNetworkLocationPresent.
		/// </summary>
		static Delegate GetIsNetworkLocationPresentHandler ()
		{
			if (cb_isNetworkLocationPresent == null)
				cb_isNetworkLocationPresent = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, bool>) n_IsNetworkLocationPresent);
			return cb_isNetworkLocationPresent;
		}

		static bool n_IsNetworkLocationPresent (IntPtr jnienv, IntPtr native__this)
		{
			return global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.LocationSettingsStates> (jnienv, native__this, JniHandleOwnership.DoNotTransfer).IsNetworkLocationPresent;
		}

#pragma warning disable 0169
		static Delegate cb_isNetworkLocationUsable;
#pragma warning restore 0169

		static Delegate GetIsNetworkLocationUsableHandler ()
		{
			if (cb_isNetworkLocationUsable == null)
				cb_isNetworkLocationUsable = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, bool>) n_IsNetworkLocationUsable);
			return cb_isNetworkLocationUsable;
		}

		/// <summary>
		/// Returns IsNetworkLocationUsable from the managed peer without taking over the Java
		/// reference.
		/// </summary>
		static bool n_IsNetworkLocationUsable (IntPtr jnienv, IntPtr native__this)
		{
			return global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.LocationSettingsStates> (jnienv, native__this, JniHandleOwnership.DoNotTransfer).IsNetworkLocationUsable;
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='LocationSettingsStates']/method[@name='isBlePresent' and count(parameter)=0]"
		public virtual unsafe bool IsBlePresent {
			// The name, the signature ()Z (no arguments, boolean result) and the connector tie
			// this getter to the Java method and to GetIsBlePresentHandler.
			[global::Android.Runtime.Register ("isBlePresent", "()Z", "GetIsBlePresentHandler")]
			get {
				// The id joins the method name and its JNI signature and serves as the lookup key
				// in the member table. The null argument list matches the empty parameter list.
				const string __id = "isBlePresent.()Z";
				return _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, null);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='LocationSettingsStates']/method[@name='isBleUsable' and count(parameter)=0]"
		public virtual unsafe bool IsBleUsable {
			[global::Android.Runtime.Register ("isBleUsable", "()Z", "GetIsBleUsableHandler")]
			get {
				const string __id = "isBleUsable.()Z";
				// The virtual call lets a Java subclass override answer; the result crosses JNI as
				// a boolean.
				return _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, null);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='LocationSettingsStates']/method[@name='isGpsPresent' and count(parameter)=0]"
		public virtual unsafe bool IsGpsPresent {
			[global::Android.Runtime.Register ("isGpsPresent", "()Z", "GetIsGpsPresentHandler")]
			get {
				const string __id = "isGpsPresent.()Z";
				// Same lookup-and-invoke path, keyed by isGpsPresent.()Z.
				return _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, null);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='LocationSettingsStates']/method[@name='isGpsUsable' and count(parameter)=0]"
		public virtual unsafe bool IsGpsUsable {
			[global::Android.Runtime.Register ("isGpsUsable", "()Z", "GetIsGpsUsableHandler")]
			get {
				const string __id = "isGpsUsable.()Z";
				return _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, null);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='LocationSettingsStates']/method[@name='isLocationPresent' and count(parameter)=0]"
		public virtual unsafe bool IsLocationPresent {
			[global::Android.Runtime.Register ("isLocationPresent", "()Z", "GetIsLocationPresentHandler")]
			get {
				const string __id = "isLocationPresent.()Z";
				// Reads isLocationPresent on the Java object; nothing is cached on the managed
				// side, so every read crosses JNI.
				return _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, null);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='LocationSettingsStates']/method[@name='isLocationUsable' and count(parameter)=0]"
		public virtual unsafe bool IsLocationUsable {
			[global::Android.Runtime.Register ("isLocationUsable", "()Z", "GetIsLocationUsableHandler")]
			get {
				const string __id = "isLocationUsable.()Z";
				return _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, null);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='LocationSettingsStates']/method[@name='isNetworkLocationPresent' and count(parameter)=0]"
		public virtual unsafe bool IsNetworkLocationPresent {
			[global::Android.Runtime.Register ("isNetworkLocationPresent", "()Z", "GetIsNetworkLocationPresentHandler")]
			get {
				const string __id = "isNetworkLocationPresent.()Z";
				// Same virtual boolean call, keyed by isNetworkLocationPresent.()Z.
				return _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, null);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='LocationSettingsStates']/method[@name='isNetworkLocationUsable' and count(parameter)=0]"
		public virtual unsafe bool IsNetworkLocationUsable {
			[global::Android.Runtime.Register ("isNetworkLocationUsable", "()Z", "GetIsNetworkLocationUsableHandler")]
			get {
				const string __id = "isNetworkLocationUsable.()Z";
				// The last of the eight getters, keyed by isNetworkLocationUsable.()Z.
				return _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, null);
			}
		}

	}
}
