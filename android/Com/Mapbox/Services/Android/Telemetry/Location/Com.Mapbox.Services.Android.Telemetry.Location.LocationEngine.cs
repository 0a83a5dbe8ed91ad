/*
 * Binds an abstract Java location-source class to .NET in both directions. Managed calls reach
 * Java through JNI. Java calls to its overridable methods reach managed overrides through static
 * callbacks. For each such method, a cached delegate field, a handler getter that builds the
 * delegate on first use, and an n_ function that maps the raw JNI this-pointer back to the managed
 * object work together. The Connected and LocationChanged events share one Java listener object,
 * held through a weak reference and registered with AddLocationEngineListener.
 */
using System;
using Android.Runtime;

namespace Com.Mapbox.Services.Android.Telemetry.Location {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']"
	[global::Android.Runtime.Register ("com/mapbox/services/android/telemetry/location/LocationEngine", DoNotGenerateAcw=true)]
	public abstract class LocationEngine : global::Java.Lang.Object {

		// Metadata.xml XPath field reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/field[@name='locationListeners']"
		[Register ("locationListeners")]
		protected global::Java.Util.Concurrent.CopyOnWriteArrayList LocationListeners {
			// Reads the Java field on every access instead of caching it; the wrapper takes
			// ownership of the local reference that comes back.
			get {
				return global::Java.Lang.Object.GetObject<global::Java.Util.Concurrent.CopyOnWriteArrayList> (_members.InstanceFields.GetObjectValue ("locationListeners.Ljava/util/concurrent/CopyOnWriteArrayList;", this).Handle, JniHandleOwnership.TransferLocalRef);
			}
			set {
				// Makes a temporary local JNI reference to the list so it can be stored into the
				// Java field.
				IntPtr native_value = JNIEnv.ToLocalJniHandle (value);
				try {
					_members.InstanceFields.SetValue ("locationListeners.Ljava/util/concurrent/CopyOnWriteArrayList;", this, new global::Java.Interop.JniObjectReference (native_value));
				} finally {
					// The local reference is deleted in finally, even if SetValue throws. The Java
					// field then refers to the list itself, so only the temporary reference is
					// dropped.
					JNIEnv.DeleteLocalRef (native_value);
				}
			}
		}

		/// <summary>
		/// Members table for the Java class; every field, method and constructor lookup in this
		/// class resolves through it.
		/// </summary>
		internal static readonly global::Java.Interop.JniPeerMembers _members = new XAPeerMembers ("com/mapbox/services/android/telemetry/location/LocationEngine", typeof (LocationEngine));

		internal static new IntPtr class_ref {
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
			get { return typeof (LocationEngine); }
		}

		/// <summary>
		/// Wraps an existing Java reference; the invoker and other subclasses pass their handle and
		/// ownership through here.
		/// </summary>
		protected LocationEngine (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		// Metadata.xml XPath constructor reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/constructor[@name='LocationEngine' and count(parameter)=0]"
		[Register (".ctor", "()V", "")]
		public unsafe LocationEngine () : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// An attached handle means the Java peer already exists, so creating another one is
			// skipped.
			if (((global::Java.Lang.Object) this).Handle != IntPtr.Zero)
				return;

			// GetType() rather than a fixed type, so a managed subclass gets its own Java class
			// allocated.
			var __r = _members.InstanceMethods.StartCreateInstance ("()V", GetType (), null);
			SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
			// Runs the Java ()V constructor only after SetHandle, so this object is already linked
			// to its Java peer when that constructor runs.
			_members.InstanceMethods.FinishCreateInstance ("()V", this, null);
		}

		/// <summary>
		/// Cached native callback for getFastestInterval; null until the handler getter below first
		/// runs.
		/// </summary>
		static Delegate cb_getFastestInterval;
#pragma warning disable 0169
		/// <summary>
		/// Named as the connector in the Register attribute on FastestInterval's getter. It builds
		/// the Java-callable delegate once and returns that same delegate on later calls.
		/// </summary>
		static Delegate GetGetFastestIntervalHandler ()
		{
			if (cb_getFastestInterval == null)
				cb_getFastestInterval = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, int>) n_GetFastestInterval);
			return cb_getFastestInterval;
		}

		/// <summary>
		/// Called from Java. It finds the managed peer for native__this without taking over the
		/// reference, because the JNI call still owns it, then reads FastestInterval so a managed
		/// override's value is returned.
		/// </summary>
		static int n_GetFastestInterval (IntPtr jnienv, IntPtr native__this)
		{
			LocationEngine __this = global::Java.Lang.Object.GetObject<LocationEngine> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return __this.FastestInterval;
		}
#pragma warning restore 0169

		static Delegate cb_setFastestInterval_I;
#pragma warning disable 0169
		static Delegate GetSetFastestInterval_IHandler ()
		{
			if (cb_setFastestInterval_I == null)
				cb_setFastestInterval_I = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, int>) n_SetFastestInterval_I);
			return cb_setFastestInterval_I;
		}

		/// <summary>
		/// Java-side setter entry; p0 is passed straight into the managed property, with no range
		/// check on this side.
		/// </summary>
		static void n_SetFastestInterval_I (IntPtr jnienv, IntPtr native__this, int p0)
		{
			LocationEngine __this = global::Java.Lang.Object.GetObject<LocationEngine> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			__this.FastestInterval = p0;
		}
#pragma warning restore 0169

		/// <summary>
		/// Virtual in both worlds: a managed override handles calls from Java through the callbacks
		/// above, while the base accessors here call the Java method virtually.
		/// </summary>
		public virtual unsafe int FastestInterval {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/method[@name='getFastestInterval' and count(parameter)=0]"
			[Register ("getFastestInterval", "()I", "GetGetFastestIntervalHandler")]
			get {
				// Virtual JNI call returning a Java int, which maps to a C# int.
				return _members.InstanceMethods.InvokeVirtualInt32Method ("getFastestInterval.()I", this, null);
			}
			// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/method[@name='setFastestInterval' and count(parameter)=1 and parameter[1][@type='int']]"
			[Register ("setFastestInterval", "(I)V", "GetSetFastestInterval_IHandler")]
			set {
				// One stack slot holds the int argument for the Java setter.
				global::Java.Interop.JniArgumentValue* __args = stackalloc global::Java.Interop.JniArgumentValue [1];
				__args [0] = new global::Java.Interop.JniArgumentValue (value);
				_members.InstanceMethods.InvokeVirtualVoidMethod ("setFastestInterval.(I)V", this, __args);
			}
		}

		/// <summary>
		/// Cached native callback for getInterval, filled lazily by the getter below.
		/// </summary>
		static Delegate cb_getInterval;
#pragma warning disable 0169
		/// <summary>
		/// Connector for Interval's getter; creates the delegate on first request and reuses it
		/// afterwards.
		/// </summary>
		static Delegate GetGetIntervalHandler ()
		{
			if (cb_getInterval == null)
				cb_getInterval = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, int>) n_GetInterval);
			return cb_getInterval;
		}

		/// <summary>
		/// Maps the Java this-pointer to the managed peer and returns its Interval, so an override
		/// decides the value.
		/// </summary>
		static int n_GetInterval (IntPtr jnienv, IntPtr native__this)
		{
			LocationEngine __this = global::Java.Lang.Object.GetObject<LocationEngine> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return __this.Interval;
		}
#pragma warning restore 0169

		static Delegate cb_setInterval_I;
#pragma warning disable 0169
		static Delegate GetSetInterval_IHandler ()
		{
			if (cb_setInterval_I == null)
				cb_setInterval_I = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, int>) n_SetInterval_I);
			return cb_setInterval_I;
		}

		/// <summary>
		/// Forwards a Java setInterval call to the managed property setter, unchanged.
		/// </summary>
		static void n_SetInterval_I (IntPtr jnienv, IntPtr native__this, int p0)
		{
			LocationEngine __this = global::Java.Lang.Object.GetObject<LocationEngine> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			__this.Interval = p0;
		}
#pragma warning restore 0169

		/// <summary>
		/// Same pattern as FastestInterval: managed overrides answer Java, and the base accessors
		/// call into Java virtually.
		/// </summary>
		public virtual unsafe int Interval {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/method[@name='getInterval' and count(parameter)=0]"
			[Register ("getInterval", "()I", "GetGetIntervalHandler")]
			get {
				// Reads the value from the Java getInterval method each time; nothing is cached on
				// the managed side.
				return _members.InstanceMethods.InvokeVirtualInt32Method ("getInterval.()I", this, null);
			}
			// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/method[@name='setInterval' and count(parameter)=1 and parameter[1][@type='int']]"
			[Register ("setInterval", "(I)V", "GetSetInterval_IHandler")]
			set {
				// Packs the int into one JNI argument for setInterval.
				global::Java.Interop.JniArgumentValue* __args = stackalloc global::Java.Interop.JniArgumentValue [1];
				__args [0] = new global::Java.Interop.JniArgumentValue (value);
				_members.InstanceMethods.InvokeVirtualVoidMethod ("setInterval.(I)V", this, __args);
			}
		}

		/// <summary>
		/// Cached native callback for isConnected, built on first request.
		/// </summary>
		static Delegate cb_isConnected;
#pragma warning disable 0169
		static Delegate GetIsConnectedHandler ()
		{
			if (cb_isConnected == null)
				cb_isConnected = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, bool>) n_IsConnected);
			return cb_isConnected;
		}

		/// <summary>
		/// Java-side entry for isConnected; the answer comes from the managed subclass's
		/// IsConnected override.
		/// </summary>
		static bool n_IsConnected (IntPtr jnienv, IntPtr native__this)
		{
			LocationEngine __this = global::Java.Lang.Object.GetObject<LocationEngine> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return __this.IsConnected;
		}
#pragma warning restore 0169

		/// <summary>
		/// Abstract, so any managed subclass must supply it. Java objects with no managed subclass
		/// are answered by the invoker's implementation instead.
		/// </summary>
		public abstract bool IsConnected {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/method[@name='isConnected' and count(parameter)=0]"
			[Register ("isConnected", "()Z", "GetIsConnectedHandler")]
			get;
		}

		/// <summary>
		/// Cached native callback for getLastLocation.
		/// </summary>
		static Delegate cb_getLastLocation;
#pragma warning disable 0169
		static Delegate GetGetLastLocationHandler ()
		{
			if (cb_getLastLocation == null)
				cb_getLastLocation = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr>) n_GetLastLocation);
			return cb_getLastLocation;
		}

		/// <summary>
		/// The Location returned by the managed override is turned into a new local JNI reference,
		/// which Java receives as the return value; a null Location becomes a zero handle.
		/// </summary>
		static IntPtr n_GetLastLocation (IntPtr jnienv, IntPtr native__this)
		{
			LocationEngine __this = global::Java.Lang.Object.GetObject<LocationEngine> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return JNIEnv.ToLocalJniHandle (__this.LastLocation);
		}
#pragma warning restore 0169

		/// <summary>
		/// Abstract read-only property; Java reaches a managed override through
		/// GetGetLastLocationHandler.
		/// </summary>
		public abstract global::Android.Locations.Location LastLocation {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/method[@name='getLastLocation' and count(parameter)=0]"
			[Register ("getLastLocation", "()Landroid/location/Location;", "GetGetLastLocationHandler")]
			get;
		}

		/// <summary>
		/// Cached native callback for getPriority.
		/// </summary>
		static Delegate cb_getPriority;
#pragma warning disable 0169
		static Delegate GetGetPriorityHandler ()
		{
			if (cb_getPriority == null)
				cb_getPriority = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, int>) n_GetPriority);
			return cb_getPriority;
		}

		/// <summary>
		/// Java-side entry returning the managed Priority value.
		/// </summary>
		static int n_GetPriority (IntPtr jnienv, IntPtr native__this)
		{
			LocationEngine __this = global::Java.Lang.Object.GetObject<LocationEngine> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return __this.Priority;
		}
#pragma warning restore 0169

		static Delegate cb_setPriority_I;
#pragma warning disable 0169
		static Delegate GetSetPriority_IHandler ()
		{
			if (cb_setPriority_I == null)
				cb_setPriority_I = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, int>) n_SetPriority_I);
			return cb_setPriority_I;
		}

		/// <summary>
		/// Forwards Java's setPriority argument to the managed setter. Any int passes through; the
		/// named levels in LocationEnginePriority are 0 to 3.
		/// </summary>
		static void n_SetPriority_I (IntPtr jnienv, IntPtr native__this, int p0)
		{
			LocationEngine __this = global::Java.Lang.Object.GetObject<LocationEngine> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			__this.Priority = p0;
		}
#pragma warning restore 0169

		/// <summary>
		/// Priority is a plain int, not an enum, so values outside the LocationEnginePriority
		/// constants are not rejected on the managed side.
		/// </summary>
		public virtual unsafe int Priority {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/method[@name='getPriority' and count(parameter)=0]"
			[Register ("getPriority", "()I", "GetGetPriorityHandler")]
			get {
				// Virtual JNI call to getPriority, so a Java subclass's override runs.
				return _members.InstanceMethods.InvokeVirtualInt32Method ("getPriority.()I", this, null);
			}
			// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/method[@name='setPriority' and count(parameter)=1 and parameter[1][@type='int']]"
			[Register ("setPriority", "(I)V", "GetSetPriority_IHandler")]
			set {
				// Builds the single int argument for setPriority.
				global::Java.Interop.JniArgumentValue* __args = stackalloc global::Java.Interop.JniArgumentValue [1];
				__args [0] = new global::Java.Interop.JniArgumentValue (value);
				_members.InstanceMethods.InvokeVirtualVoidMethod ("setPriority.(I)V", this, __args);
			}
		}

		/// <summary>
		/// Cached native callback for getSmallestDisplacement.
		/// </summary>
		static Delegate cb_getSmallestDisplacement;
#pragma warning disable 0169
		static Delegate GetGetSmallestDisplacementHandler ()
		{
			if (cb_getSmallestDisplacement == null)
				cb_getSmallestDisplacement = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, float>) n_GetSmallestDisplacement);
			return cb_getSmallestDisplacement;
		}

		/// <summary>
		/// Java-side entry returning the managed SmallestDisplacement as a float.
		/// </summary>
		static float n_GetSmallestDisplacement (IntPtr jnienv, IntPtr native__this)
		{
			LocationEngine __this = global::Java.Lang.Object.GetObject<LocationEngine> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return __this.SmallestDisplacement;
		}
#pragma warning restore 0169

		static Delegate cb_setSmallestDisplacement_F;
#pragma warning disable 0169
		static Delegate GetSetSmallestDisplacement_FHandler ()
		{
			if (cb_setSmallestDisplacement_F == null)
				cb_setSmallestDisplacement_F = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, float>) n_SetSmallestDisplacement_F);
			return cb_setSmallestDisplacement_F;
		}

		/// <summary>
		/// Forwards Java's float argument to the managed setter, unchanged.
		/// </summary>
		static void n_SetSmallestDisplacement_F (IntPtr jnienv, IntPtr native__this, float p0)
		{
			LocationEngine __this = global::Java.Lang.Object.GetObject<LocationEngine> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			__this.SmallestDisplacement = p0;
		}
#pragma warning restore 0169

		/// <summary>
		/// The Java float maps to C# float (Single), hence the Single variants of the JNI calls
		/// below.
		/// </summary>
		public virtual unsafe float SmallestDisplacement {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/method[@name='getSmallestDisplacement' and count(parameter)=0]"
			[Register ("getSmallestDisplacement", "()F", "GetGetSmallestDisplacementHandler")]
			get {
				// InvokeVirtualSingleMethod is the float counterpart of the int calls used by the
				// other properties.
				return _members.InstanceMethods.InvokeVirtualSingleMethod ("getSmallestDisplacement.()F", this, null);
			}
			// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/method[@name='setSmallestDisplacement' and count(parameter)=1 and parameter[1][@type='float']]"
			[Register ("setSmallestDisplacement", "(F)V", "GetSetSmallestDisplacement_FHandler")]
			set {
				// Wraps the float in one JNI argument for setSmallestDisplacement.
				global::Java.Interop.JniArgumentValue* __args = stackalloc global::Java.Interop.JniArgumentValue [1];
				__args [0] = new global::Java.Interop.JniArgumentValue (value);
				_members.InstanceMethods.InvokeVirtualVoidMethod ("setSmallestDisplacement.(F)V", this, __args);
			}
		}

		/// <summary>
		/// Cached native callback for activate.
		/// </summary>
		static Delegate cb_activate;
#pragma warning disable 0169
		static Delegate GetActivateHandler ()
		{
			if (cb_activate == null)
				cb_activate = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr>) n_Activate);
			return cb_activate;
		}

		/// <summary>
		/// Java-side entry that runs the managed Activate override.
		/// </summary>
		static void n_Activate (IntPtr jnienv, IntPtr native__this)
		{
			LocationEngine __this = global::Java.Lang.Object.GetObject<LocationEngine> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			__this.Activate ();
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/method[@name='activate' and count(parameter)=0]"
		[Register ("activate", "()V", "GetActivateHandler")]
		public abstract void Activate ();

		/// <summary>
		/// Cached native callback for addLocationEngineListener.
		/// </summary>
		static Delegate cb_addLocationEngineListener_Lcom_mapbox_services_android_telemetry_location_LocationEngineListener_;
#pragma warning disable 0169
		static Delegate GetAddLocationEngineListener_Lcom_mapbox_services_android_telemetry_location_LocationEngineListener_Handler ()
		{
			if (cb_addLocationEngineListener_Lcom_mapbox_services_android_telemetry_location_LocationEngineListener_ == null)
				cb_addLocationEngineListener_Lcom_mapbox_services_android_telemetry_location_LocationEngineListener_ = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, IntPtr>) n_AddLocationEngineListener_Lcom_mapbox_services_android_telemetry_location_LocationEngineListener_);
			return cb_addLocationEngineListener_Lcom_mapbox_services_android_telemetry_location_LocationEngineListener_;
		}

		/// <summary>
		/// Wraps both the engine and the listener handle as existing managed peers without taking
		/// ownership, then calls the managed method so an override can intercept registration.
		/// </summary>
		static void n_AddLocationEngineListener_Lcom_mapbox_services_android_telemetry_location_LocationEngineListener_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
		{
			LocationEngine __this = global::Java.Lang.Object.GetObject<LocationEngine> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			ILocationEngineListener p0 = global::Java.Lang.Object.GetObject<ILocationEngineListener> (native_p0, JniHandleOwnership.DoNotTransfer);
			__this.AddLocationEngineListener (p0);
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/method[@name='addLocationEngineListener' and count(parameter)=1 and parameter[1][@type='com.mapbox.services.android.telemetry.location.LocationEngineListener']]"
		[Register ("addLocationEngineListener", "(Lcom/mapbox/services/android/telemetry/location/LocationEngineListener;)V", "GetAddLocationEngineListener_Lcom_mapbox_services_android_telemetry_location_LocationEngineListener_Handler")]
		public virtual unsafe void AddLocationEngineListener (ILocationEngineListener p0)
		{
			// A null listener is sent to Java as a zero handle; this code does not check for it.
			global::Java.Interop.JniArgumentValue* __args = stackalloc global::Java.Interop.JniArgumentValue [1];
			__args [0] = new global::Java.Interop.JniArgumentValue ((p0 == null) ? IntPtr.Zero : ((global::Java.Lang.Object) p0).Handle);
			// Virtual call to the Java method, which the Connected and LocationChanged events also
			// use to register their shared listener.
			_members.InstanceMethods.InvokeVirtualVoidMethod ("addLocationEngineListener.(Lcom/mapbox/services/android/telemetry/location/LocationEngineListener;)V", this, __args);
		}

		/// <summary>
		/// Cached native callback for deactivate.
		/// </summary>
		static Delegate cb_deactivate;
#pragma warning disable 0169
		static Delegate GetDeactivateHandler ()
		{
			if (cb_deactivate == null)
				cb_deactivate = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr>) n_Deactivate);
			return cb_deactivate;
		}

		/// <summary>
		/// Java-side entry that runs the managed Deactivate override.
		/// </summary>
		static void n_Deactivate (IntPtr jnienv, IntPtr native__this)
		{
			LocationEngine __this = global::Java.Lang.Object.GetObject<LocationEngine> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			__this.Deactivate ();
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/method[@name='deactivate' and count(parameter)=0]"
		[Register ("deactivate", "()V", "GetDeactivateHandler")]
		public abstract void Deactivate ();

		// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/method[@name='isBetterLocation' and count(parameter)=2 and parameter[1][@type='android.location.Location'] and parameter[2][@type='android.location.Location']]"
		[Register ("isBetterLocation", "(Landroid/location/Location;Landroid/location/Location;)Z", "")]
		protected static unsafe bool IsBetterLocation (global::Android.Locations.Location p0, global::Android.Locations.Location p1)
		{
			// Two stack slots, one per Location; either may be null and is then sent as a zero
			// handle.
			global::Java.Interop.JniArgumentValue* __args = stackalloc global::Java.Interop.JniArgumentValue [2];
			__args [0] = new global::Java.Interop.JniArgumentValue ((p0 == null) ? IntPtr.Zero : ((global::Java.Lang.Object) p0).Handle);
			__args [1] = new global::Java.Interop.JniArgumentValue ((p1 == null) ? IntPtr.Zero : ((global::Java.Lang.Object) p1).Handle);
			// A static Java call with no instance, so no override can change its result; the
			// verdict is returned unchanged.
			bool __ret = _members.StaticMethods.InvokeBooleanMethod ("isBetterLocation.(Landroid/location/Location;Landroid/location/Location;)Z", __args);
			return __ret;
		}

		/// <summary>
		/// Cached native callback for removeLocationEngineListener.
		/// </summary>
		static Delegate cb_removeLocationEngineListener_Lcom_mapbox_services_android_telemetry_location_LocationEngineListener_;
#pragma warning disable 0169
		static Delegate GetRemoveLocationEngineListener_Lcom_mapbox_services_android_telemetry_location_LocationEngineListener_Handler ()
		{
			if (cb_removeLocationEngineListener_Lcom_mapbox_services_android_telemetry_location_LocationEngineListener_ == null)
				cb_removeLocationEngineListener_Lcom_mapbox_services_android_telemetry_location_LocationEngineListener_ = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr, bool>) n_RemoveLocationEngineListener_Lcom_mapbox_services_android_telemetry_location_LocationEngineListener_);
			return cb_removeLocationEngineListener_Lcom_mapbox_services_android_telemetry_location_LocationEngineListener_;
		}

		/// <summary>
		/// Forwards a Java removal request to the managed method and returns its bool to Java.
		/// </summary>
		static bool n_RemoveLocationEngineListener_Lcom_mapbox_services_android_telemetry_location_LocationEngineListener_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
		{
			LocationEngine __this = global::Java.Lang.Object.GetObject<LocationEngine> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			ILocationEngineListener p0 = global::Java.Lang.Object.GetObject<ILocationEngineListener> (native_p0, JniHandleOwnership.DoNotTransfer);
			return __this.RemoveLocationEngineListener (p0);
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/method[@name='removeLocationEngineListener' and count(parameter)=1 and parameter[1][@type='com.mapbox.services.android.telemetry.location.LocationEngineListener']]"
		[Register ("removeLocationEngineListener", "(Lcom/mapbox/services/android/telemetry/location/LocationEngineListener;)Z", "GetRemoveLocationEngineListener_Lcom_mapbox_services_android_telemetry_location_LocationEngineListener_Handler")]
		public virtual unsafe bool RemoveLocationEngineListener (ILocationEngineListener p0)
		{
			// A null listener is sent as a zero handle, just as in AddLocationEngineListener.
			global::Java.Interop.JniArgumentValue* __args = stackalloc global::Java.Interop.JniArgumentValue [1];
			__args [0] = new global::Java.Interop.JniArgumentValue ((p0 == null) ? IntPtr.Zero : ((global::Java.Lang.Object) p0).Handle);
			// Returns the Java method's bool; the event remove accessors below discard it.
			bool __ret = _members.InstanceMethods.InvokeVirtualBooleanMethod ("removeLocationEngineListener.(Lcom/mapbox/services/android/telemetry/location/LocationEngineListener;)Z", this, __args);
			return __ret;
		}

		/// <summary>
		/// Cached native callback for removeLocationUpdates.
		/// </summary>
		static Delegate cb_removeLocationUpdates;
#pragma warning disable 0169
		static Delegate GetRemoveLocationUpdatesHandler ()
		{
			if (cb_removeLocationUpdates == null)
				cb_removeLocationUpdates = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr>) n_RemoveLocationUpdates);
			return cb_removeLocationUpdates;
		}

		/// <summary>
		/// Java-side entry that runs the managed RemoveLocationUpdates override.
		/// </summary>
		static void n_RemoveLocationUpdates (IntPtr jnienv, IntPtr native__this)
		{
			LocationEngine __this = global::Java.Lang.Object.GetObject<LocationEngine> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			__this.RemoveLocationUpdates ();
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/method[@name='removeLocationUpdates' and count(parameter)=0]"
		[Register ("removeLocationUpdates", "()V", "GetRemoveLocationUpdatesHandler")]
		public abstract void RemoveLocationUpdates ();

		/// <summary>
		/// Cached native callback for requestLocationUpdates.
		/// </summary>
		static Delegate cb_requestLocationUpdates;
#pragma warning disable 0169
		static Delegate GetRequestLocationUpdatesHandler ()
		{
			if (cb_requestLocationUpdates == null)
				cb_requestLocationUpdates = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr>) n_RequestLocationUpdates);
			return cb_requestLocationUpdates;
		}

		/// <summary>
		/// Java-side entry that runs the managed RequestLocationUpdates override.
		/// </summary>
		static void n_RequestLocationUpdates (IntPtr jnienv, IntPtr native__this)
		{
			LocationEngine __this = global::Java.Lang.Object.GetObject<LocationEngine> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			__this.RequestLocationUpdates ();
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/method[@name='requestLocationUpdates' and count(parameter)=0]"
		[Register ("requestLocationUpdates", "()V", "GetRequestLocationUpdatesHandler")]
		public abstract void RequestLocationUpdates ();

		/// <summary>
		/// One listener implementor shared by both events, held weakly, so subscribing to Connected
		/// and then LocationChanged registers a single Java listener, not two.
		/// </summary>
		WeakReference weak_implementor_AddLocationEngineListener;

		public event EventHandler Connected {
			add {
				// Reuses the implementor if the weak reference still holds it. Otherwise it
				// creates one with __CreateILocationEngineListenerImplementor and registers it
				// through AddLocationEngineListener. Either way, value is then attached to the
				// connected handler.
				global::Java.Interop.EventHelper.AddEventHandler<ILocationEngineListener, ILocationEngineListenerImplementor>(
						ref weak_implementor_AddLocationEngineListener,
						__CreateILocationEngineListenerImplementor,
						AddLocationEngineListener,
						__h => __h.OnConnectedHandler += value);
			}
			remove {
				// Detaches value. Once __IsEmpty reports that the implementor has no handlers
				// left, it is unregistered through RemoveLocationEngineListener, whose bool the
				// lambda drops.
				global::Java.Interop.EventHelper.RemoveEventHandler<ILocationEngineListener, ILocationEngineListenerImplementor>(
						ref weak_implementor_AddLocationEngineListener,
						ILocationEngineListenerImplementor.__IsEmpty,
						__v => RemoveLocationEngineListener (__v),
						__h => __h.OnConnectedHandler -= value);
			}
		}

		public event EventHandler<LocationChangedEventArgs> LocationChanged {
			add {
				// Same path as Connected, so both events share one Java listener; only the handler
				// slot on the implementor differs.
				global::Java.Interop.EventHelper.AddEventHandler<ILocationEngineListener, ILocationEngineListenerImplementor>(
						ref weak_implementor_AddLocationEngineListener,
						__CreateILocationEngineListenerImplementor,
						AddLocationEngineListener,
						__h => __h.OnLocationChangedHandler += value);
			}
			remove {
				// Removing the last LocationChanged handler unregisters the listener only if no
				// Connected handler remains, as __IsEmpty checks both.
				global::Java.Interop.EventHelper.RemoveEventHandler<ILocationEngineListener, ILocationEngineListenerImplementor>(
						ref weak_implementor_AddLocationEngineListener,
						ILocationEngineListenerImplementor.__IsEmpty,
						__v => RemoveLocationEngineListener (__v),
						__h => __h.OnLocationChangedHandler -= value);
			}
		}

		/// <summary>
		/// Factory passed to the event helper; the new implementor is given this engine.
		/// </summary>
		private ILocationEngineListenerImplementor __CreateILocationEngineListenerImplementor ()
		{
			return new ILocationEngineListenerImplementor (this);
		}
	}
}
