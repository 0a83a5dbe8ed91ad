/*
 * Exposes a Java two-finger shove gesture detector to .NET and lets calls flow both ways across
 * JNI. Managed calls to ShovePixelsDelta, HandleStartProgressEvent and HandleInProgressEvent look
 * up and cache Java method IDs, then invoke the Java method virtually or non-virtually depending
 * on whether the instance is a managed subclass. Java-to-managed calls arrive through static n_
 * callbacks, whose delegates are built lazily by the handler getters named in the Register
 * attributes. The nested listener interface gets three adapters: an invoker that wraps a Java-side
 * implementation, an implementor that turns callbacks into .NET EventHandler calls, and a wrapper
 * for the Java SimpleOnShoveGestureListener class. Class handles, method IDs and callback
 * delegates are cached in static fields shared by all instances, except in the invoker, which
 * caches per instance.
 */
using System.Runtime.CompilerServices;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Java.Interop;
using Java.Lang;
using Java.Nio;
using System;

namespace Com.Drasavan.Android.Multitouch.Gesturedetectors
{
	// Metadata.xml XPath class reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='ShoveGestureDetector']"
	[global::Android.Runtime.Register ("com/drasavan/android/multitouch/gesturedetectors/ShoveGestureDetector", DoNotGenerateAcw=true)]
	public class ShoveGestureDetector : global::Com.Drasavan.Android.Multitouch.Gesturedetectors.TwoFingerGestureDetector {
		/// <summary>
		/// Holds the Java class handle once class_ref has looked it up; it stays IntPtr.Zero until
		/// the first access, and FindClass fills it through the ref argument.
		/// </summary>
		internal new static IntPtr java_class_handle;
		/// <summary>
		/// Each read goes through FindClass, which returns the handle cached in java_class_handle
		/// after the first successful lookup instead of searching again.
		/// </summary>
		internal new static IntPtr class_ref {
			get {
				return JNIEnv.FindClass ("com/drasavan/android/multitouch/gesturedetectors/ShoveGestureDetector", ref java_class_handle);
			}
		}

		static IntPtr id_ctor_Landroid_content_Context_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_OnShoveGestureListener_;

		/// <summary>
		/// Used as the target class for non-virtual calls when the instance is a managed subclass,
		/// so that this class's Java implementation runs rather than the subclass's.
		/// </summary>
		protected override IntPtr ThresholdClass {
			get { return class_ref; }
		}

		/// <summary>
		/// Compared with GetType() in each bound member: equality means the object is exactly this
		/// binding type and a plain virtual JNI call is enough.
		/// </summary>
		protected override global::System.Type ThresholdType {
			get { return typeof (ShoveGestureDetector); }
		}

		/// <summary>
		/// Wraps an already existing Java object; transfer tells the base class whether it takes
		/// over the given reference or must leave it to the caller.
		/// </summary>
		protected ShoveGestureDetector (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		/// <summary>
		/// Built at most once by GetGetShovePixelsDeltaHandler and then reused, so the runtime gets
		/// the same delegate on every registration.
		/// </summary>
		static Delegate cb_getShovePixelsDelta;
#pragma warning disable 0169
		/// <summary>
		/// Named as the connector in the Register attribute on ShovePixelsDelta, so the runtime
		/// calls it to obtain the delegate it binds to the Java native method when a managed
		/// subclass overrides the property.
		/// </summary>
		static Delegate GetGetShovePixelsDeltaHandler ()
		{
			if (cb_getShovePixelsDelta == null)
				cb_getShovePixelsDelta = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, float>) n_GetShovePixelsDelta);
			return cb_getShovePixelsDelta;
		}

		/// <summary>
		/// Entry point from Java: finds or creates the managed peer for native__this without taking
		/// ownership of the reference, then reads the virtual property so a managed override
		/// supplies the value.
		/// </summary>
		static float n_GetShovePixelsDelta (IntPtr jnienv, IntPtr native__this)
		{
			global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector __this = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return __this.ShovePixelsDelta;
		}
#pragma warning restore 0169

		static IntPtr id_getShovePixelsDelta;
		/// <summary>
		/// Returns the float that the Java getShovePixelsDelta method computes; no arithmetic
		/// happens on the managed side.
		/// </summary>
		public unsafe virtual float ShovePixelsDelta {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='ShoveGestureDetector']/method[@name='getShovePixelsDelta' and count(parameter)=0]"
			[Register ("getShovePixelsDelta", "()F", "GetGetShovePixelsDeltaHandler")]
			get {
				// The method ID is looked up on the first read and kept in a static field, so
				// later reads on the exact type skip the lookup.
				if (id_getShovePixelsDelta == IntPtr.Zero)
					id_getShovePixelsDelta = JNIEnv.GetMethodID (class_ref, "getShovePixelsDelta", "()F");
				const JniObjectReferenceOptions __jniObjectReferenceOptions = JniObjectReferenceOptions.CopyAndDispose;
				try {
					// For an exact ShoveGestureDetector the cached ID is called virtually. For a
					// managed subclass the Java peer routes the method back into managed code, so
					// a virtual call made from a base call in an override would loop back into
					// that override. The non-virtual call on ThresholdClass runs this class's Java
					// body instead, looking up its method ID again on each call in that branch.
					return GetType () == ThresholdType
						? JNIEnv.CallFloatMethod (((global::Java.Lang.Object) this).Handle, id_getShovePixelsDelta)
						: JNIEnv.CallNonvirtualFloatMethod (((global::Java.Lang.Object) this).Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "getShovePixelsDelta", "()F"));
				} finally {
				}
			}
		}

		/// <summary>
		/// Cached delegate for the handleInProgressEvent callback, created on first request by the
		/// getter below.
		/// </summary>
		static Delegate cb_handleInProgressEvent_ILandroid_view_MotionEvent_;
#pragma warning disable 0169
		/// <summary>
		/// Connector named in the Register attribute of HandleInProgressEvent; the cast fixes the
		/// native signature as two handles, an int and a handle, with no return value.
		/// </summary>
		static Delegate GetHandleInProgressEvent_ILandroid_view_MotionEvent_Handler ()
		{
			if (cb_handleInProgressEvent_ILandroid_view_MotionEvent_ == null)
				cb_handleInProgressEvent_ILandroid_view_MotionEvent_ = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, int, IntPtr>) n_HandleInProgressEvent_ILandroid_view_MotionEvent_);
			return cb_handleInProgressEvent_ILandroid_view_MotionEvent_;
		}

		/// <summary>
		/// Called from Java with raw handles: the detector and the MotionEvent are both wrapped
		/// without taking ownership, and the int is passed through unchanged to the virtual managed
		/// method.
		/// </summary>
		static void n_HandleInProgressEvent_ILandroid_view_MotionEvent_ (IntPtr jnienv, IntPtr native__this, int p0, IntPtr native_p1)
		{
			global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector __this = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			global::Android.Views.MotionEvent p1 = global::Java.Lang.Object.GetObject<global::Android.Views.MotionEvent> (native_p1, JniHandleOwnership.DoNotTransfer);
			__this.HandleInProgressEvent (p0, p1);
		}
#pragma warning restore 0169

		static IntPtr id_handleInProgressEvent_ILandroid_view_MotionEvent_;
		// Metadata.xml XPath method reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='ShoveGestureDetector']/method[@name='handleInProgressEvent' and count(parameter)=2 and parameter[1][@type='int'] and parameter[2][@type='android.view.MotionEvent']]"
		[Register ("handleInProgressEvent", "(ILandroid/view/MotionEvent;)V", "GetHandleInProgressEvent_ILandroid_view_MotionEvent_Handler")]
		public override unsafe void HandleInProgressEvent (int p0, global::Android.Views.MotionEvent p1)
		{
			// Same lazy static method ID caching as in ShovePixelsDelta, keyed by the JNI
			// signature (ILandroid/view/MotionEvent;)V.
			if (id_handleInProgressEvent_ILandroid_view_MotionEvent_ == IntPtr.Zero)
				id_handleInProgressEvent_ILandroid_view_MotionEvent_ = JNIEnv.GetMethodID (class_ref, "handleInProgressEvent", "(ILandroid/view/MotionEvent;)V");
			const JniObjectReferenceOptions __jniObjectReferenceOptions = JniObjectReferenceOptions.CopyAndDispose;
			try {
				// The two JNI arguments live on the stack for the duration of the call, so nothing
				// needs freeing afterwards; the order, int first and then the event, must match
				// the signature.
				JValue* __args = stackalloc JValue [2];
				__args [0] = new JValue (p0);
				__args [1] = new JValue (p1);
				// Same choice between virtual and non-virtual dispatch as in ShovePixelsDelta,
				// which lets an override call base without recursing.
				if (GetType () == ThresholdType)
					JNIEnv.CallVoidMethod (((global::Java.Lang.Object) this).Handle, id_handleInProgressEvent_ILandroid_view_MotionEvent_, __args);
				else
					JNIEnv.CallNonvirtualVoidMethod (((global::Java.Lang.Object) this).Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "handleInProgressEvent", "(ILandroid/view/MotionEvent;)V"), __args);
			} finally {
				// Keeps the MotionEvent wrapper reachable until the JNI call has returned; once
				// its handle has been copied into __args nothing else references it, and it could
				// otherwise be collected and have its Java reference released while Java is still
				// reading the event.
				GC.KeepAlive (p1);
			}
		}

		/// <summary>
		/// Cached delegate for the handleStartProgressEvent callback, filled on first use by the
		/// getter below.
		/// </summary>
		static Delegate cb_handleStartProgressEvent_ILandroid_view_MotionEvent_;
#pragma warning disable 0169
		/// <summary>
		/// Connector for HandleStartProgressEvent; it returns the same delegate instance on every
		/// call after the first.
		/// </summary>
		static Delegate GetHandleStartProgressEvent_ILandroid_view_MotionEvent_Handler ()
		{
			if (cb_handleStartProgressEvent_ILandroid_view_MotionEvent_ == null)
				cb_handleStartProgressEvent_ILandroid_view_MotionEvent_ = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, int, IntPtr>) n_HandleStartProgressEvent_ILandroid_view_MotionEvent_);
			return cb_handleStartProgressEvent_ILandroid_view_MotionEvent_;
		}

		/// <summary>
		/// Java entry point for the start event; like the in-progress callback, it wraps both
		/// handles without taking ownership and dispatches virtually so that managed overrides run.
		/// </summary>
		static void n_HandleStartProgressEvent_ILandroid_view_MotionEvent_ (IntPtr jnienv, IntPtr native__this, int p0, IntPtr native_p1)
		{
			global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector __this = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			global::Android.Views.MotionEvent p1 = global::Java.Lang.Object.GetObject<global::Android.Views.MotionEvent> (native_p1, JniHandleOwnership.DoNotTransfer);
			__this.HandleStartProgressEvent (p0, p1);
		}
#pragma warning restore 0169

		static IntPtr id_handleStartProgressEvent_ILandroid_view_MotionEvent_;
		// Metadata.xml XPath method reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='ShoveGestureDetector']/method[@name='handleStartProgressEvent' and count(parameter)=2 and parameter[1][@type='int'] and parameter[2][@type='android.view.MotionEvent']]"
		[Register ("handleStartProgressEvent", "(ILandroid/view/MotionEvent;)V", "GetHandleStartProgressEvent_ILandroid_view_MotionEvent_Handler")]
		public override unsafe void HandleStartProgressEvent (int p0, global::Android.Views.MotionEvent p1)
		{
			// Method ID cached on first call; the signature must stay identical to the one in the
			// Register attribute or the lookup fails.
			if (id_handleStartProgressEvent_ILandroid_view_MotionEvent_ == IntPtr.Zero)
				id_handleStartProgressEvent_ILandroid_view_MotionEvent_ = JNIEnv.GetMethodID (class_ref, "handleStartProgressEvent", "(ILandroid/view/MotionEvent;)V");
			const JniObjectReferenceOptions __jniObjectReferenceOptions = JniObjectReferenceOptions.CopyAndDispose;
			try {
				// Two stack-allocated JNI arguments in signature order: the int, then the
				// MotionEvent.
				JValue* __args = stackalloc JValue [2];
				__args [0] = new JValue (p0);
				__args [1] = new JValue (p1);
				// Exact type calls virtually with the cached ID, and a managed subclass calls
				// non-virtually on ThresholdClass.
				if (GetType () == ThresholdType)
					JNIEnv.CallVoidMethod (((global::Java.Lang.Object) this).Handle, id_handleStartProgressEvent_ILandroid_view_MotionEvent_, __args);
				else
					JNIEnv.CallNonvirtualVoidMethod (((global::Java.Lang.Object) this).Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "handleStartProgressEvent", "(ILandroid/view/MotionEvent;)V"), __args);
			} finally {
				// Holds the event wrapper alive across the native call, for the same reason as in
				// HandleInProgressEvent.
				GC.KeepAlive (p1);
			}
		}

		// Metadata.xml XPath interface reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/interface[@name='ShoveGestureDetector.OnShoveGestureListener']"
		[Register ("com/drasavan/android/multitouch/gesturedetectors/ShoveGestureDetector$OnShoveGestureListener", "", "Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector/IOnShoveGestureListenerInvoker")]
		public interface IOnShoveGestureListener : IJavaObject, IDisposable {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/interface[@name='ShoveGestureDetector.OnShoveGestureListener']/method[@name='onShove' and count(parameter)=1 and parameter[1][@type='com.drasavan.android.multitouch.gesturedetectors.ShoveGestureDetector']]"
			[Register ("onShove", "(Lcom/drasavan/android/multitouch/gesturedetectors/ShoveGestureDetector;)Z", "GetOnShove_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_Handler:Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector/IOnShoveGestureListenerInvoker, MapBoxSDK")]
			bool OnShove (global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector p0);

			// Metadata.xml XPath method reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/interface[@name='ShoveGestureDetector.OnShoveGestureListener']/method[@name='onShoveBegin' and count(parameter)=1 and parameter[1][@type='com.drasavan.android.multitouch.gesturedetectors.ShoveGestureDetector']]"
			[Register ("onShoveBegin", "(Lcom/drasavan/android/multitouch/gesturedetectors/ShoveGestureDetector;)Z", "GetOnShoveBegin_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_Handler:Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector/IOnShoveGestureListenerInvoker, MapBoxSDK")]
			bool OnShoveBegin (global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector p0);

			// Metadata.xml XPath method reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/interface[@name='ShoveGestureDetector.OnShoveGestureListener']/method[@name='onShoveEnd' and count(parameter)=1 and parameter[1][@type='com.drasavan.android.multitouch.gesturedetectors.ShoveGestureDetector']]"
			[Register ("onShoveEnd", "(Lcom/drasavan/android/multitouch/gesturedetectors/ShoveGestureDetector;)V", "GetOnShoveEnd_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_Handler:Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector/IOnShoveGestureListenerInvoker, MapBoxSDK")]
			void OnShoveEnd (global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector p0);

		}

		/// <summary>
		/// Wraps a Java object that implements OnShoveGestureListener but has no managed peer type,
		/// so managed code can call its three methods through JNI.
		/// </summary>
		[global::Android.Runtime.Register ("com/drasavan/android/multitouch/gesturedetectors/ShoveGestureDetector$OnShoveGestureListener", DoNotGenerateAcw=true)]
		internal class IOnShoveGestureListenerInvoker : global::Java.Lang.Object, IOnShoveGestureListener {

			/// <summary>
			/// Static handle of the interface class, used only by Validate to check that a handle
			/// really implements the interface.
			/// </summary>
			static IntPtr java_class_ref = JNIEnv.FindClass ("com/drasavan/android/multitouch/gesturedetectors/ShoveGestureDetector$OnShoveGestureListener");

			/// <summary>
			/// Per-instance global reference to the wrapped object's concrete Java class; method
			/// IDs are resolved against it, which is why the invoker's ID fields are instance
			/// fields rather than static.
			/// </summary>
			IntPtr class_ref;

			/// <summary>
			/// Returns the managed view of a Java listener handle, honouring the given ownership
			/// transfer.
			/// </summary>
			public static IOnShoveGestureListener GetObject (IntPtr handle, JniHandleOwnership transfer)
			{
				return global::Java.Lang.Object.GetObject<IOnShoveGestureListener> (handle, transfer);
			}

			/// <summary>
			/// Runs inside the base constructor call, so a handle of the wrong Java type throws
			/// InvalidCastException before any wrapper state is set up.
			/// </summary>
			static IntPtr Validate (IntPtr handle)
			{
				if (!JNIEnv.IsInstanceOf (handle, java_class_ref))
					throw new InvalidCastException (string.Format ("Unable to convert instance of type '{0}' to type '{1}'.",
							JNIEnv.GetClassNameFromInstance (handle), "com.drasavan.android.multitouch.gesturedetectors.ShoveGestureDetector.OnShoveGestureListener"));
				return handle;
			}
			/// <summary>
			/// Returns the object's own runtime class rather than the interface, matching the class
			/// against which the method IDs are looked up.
			/// </summary>
			protected override IntPtr ThresholdClass {
				get { return class_ref; }
			}

			/// <summary>
			/// Reports the invoker type so base-class logic treats this wrapper as the exact bound
			/// type.
			/// </summary>
			protected override global::System.Type ThresholdType {
				get { return typeof (IOnShoveGestureListenerInvoker); }
			}

			/// <summary>
			/// The handle is validated before the base class stores it; afterwards the concrete
			/// class is fetched for method lookups.
			/// </summary>
			public IOnShoveGestureListenerInvoker (IntPtr handle, JniHandleOwnership transfer) : base (Validate (handle), transfer)
			{
				// GetObjectClass yields a local reference, which is promoted to a global one so it
				// survives beyond the current JNI frame, and the local one is then freed.
				IntPtr __class = JNIEnv.GetObjectClass (Handle);
				class_ref = JNIEnv.NewGlobalRef (__class);
				JNIEnv.DeleteLocalRef (__class);
			}

			/// <summary>
			/// Releases the class global reference before the base class releases the object
			/// handle.
			/// </summary>
			protected override void Dispose (bool disposing)
			{
				if (this.class_ref != IntPtr.Zero)
					JNIEnv.DeleteGlobalRef (this.class_ref);
				// Zeroing the field makes a second Dispose skip DeleteGlobalRef, so the same
				// reference is never deleted twice.
				this.class_ref = IntPtr.Zero;
				base.Dispose (disposing);
			}

			/// <summary>
			/// Lazily built delegate for onShove, shared by all invoker instances.
			/// </summary>
			static Delegate cb_onShove_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_;
#pragma warning disable 0169
			/// <summary>
			/// Connector named in the interface's Register attribute for onShove; the native
			/// signature takes three handles and returns a bool.
			/// </summary>
			static Delegate GetOnShove_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_Handler ()
			{
				if (cb_onShove_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ == null)
					cb_onShove_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr, bool>) n_OnShove_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_);
				return cb_onShove_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_;
			}

			/// <summary>
			/// Java-to-managed path for onShove: resolves the listener and the detector from their
			/// handles without taking ownership and returns the listener's answer to Java.
			/// </summary>
			static bool n_OnShove_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
			{
				global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector.IOnShoveGestureListener __this = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector.IOnShoveGestureListener> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
				global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector p0 = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector> (native_p0, JniHandleOwnership.DoNotTransfer);
				bool __ret = __this.OnShove (p0);
				return __ret;
			}
#pragma warning restore 0169

			/// <summary>
			/// Lazily built delegate for onShoveBegin, created once and reused.
			/// </summary>
			static Delegate cb_onShoveBegin_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_;
#pragma warning disable 0169
			/// <summary>
			/// Connector for onShoveBegin with the same bool-returning three-handle signature as
			/// onShove.
			/// </summary>
			static Delegate GetOnShoveBegin_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_Handler ()
			{
				if (cb_onShoveBegin_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ == null)
					cb_onShoveBegin_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr, bool>) n_OnShoveBegin_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_);
				return cb_onShoveBegin_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_;
			}

			/// <summary>
			/// Forwards onShoveBegin from Java to the managed listener and hands its bool result
			/// back.
			/// </summary>
			static bool n_OnShoveBegin_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
			{
				global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector.IOnShoveGestureListener __this = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector.IOnShoveGestureListener> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
				global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector p0 = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector> (native_p0, JniHandleOwnership.DoNotTransfer);
				bool __ret = __this.OnShoveBegin (p0);
				return __ret;
			}
#pragma warning restore 0169

			/// <summary>
			/// Lazily built delegate for onShoveEnd; this one has no return value.
			/// </summary>
			static Delegate cb_onShoveEnd_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_;
#pragma warning disable 0169
			/// <summary>
			/// Connector for onShoveEnd; the Action cast matches its void JNI signature.
			/// </summary>
			static Delegate GetOnShoveEnd_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_Handler ()
			{
				if (cb_onShoveEnd_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ == null)
					cb_onShoveEnd_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, IntPtr>) n_OnShoveEnd_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_);
				return cb_onShoveEnd_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_;
			}

			/// <summary>
			/// Forwards onShoveEnd from Java to the managed listener; nothing is returned.
			/// </summary>
			static void n_OnShoveEnd_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
			{
				global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector.IOnShoveGestureListener __this = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector.IOnShoveGestureListener> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
				global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector p0 = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector> (native_p0, JniHandleOwnership.DoNotTransfer);
				__this.OnShoveEnd (p0);
			}
#pragma warning restore 0169

			/// <summary>
			/// Instance field because class_ref differs per wrapped object; a static ID resolved
			/// for one class could be used with another.
			/// </summary>
			IntPtr id_onShove_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_;
			// Metadata.xml XPath method reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/interface[@name='ShoveGestureDetector.OnShoveGestureListener']/method[@name='onShove' and count(parameter)=1 and parameter[1][@type='com.drasavan.android.multitouch.gesturedetectors.ShoveGestureDetector']]"
			[Register ("onShove", "(Lcom/drasavan/android/multitouch/gesturedetectors/ShoveGestureDetector;)Z", "GetOnShove_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_Handler:Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector/IOnShoveGestureListenerInvoker, MapBoxSDK")]
			public unsafe bool OnShove (global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector p0)
			{
				// Looks the ID up on the first call for this instance only.
				if (id_onShove_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ == IntPtr.Zero)
					id_onShove_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ = JNIEnv.GetMethodID (class_ref, "onShove", "(Lcom/drasavan/android/multitouch/gesturedetectors/ShoveGestureDetector;)Z");
				const JniObjectReferenceOptions __jniObjectReferenceOptions = JniObjectReferenceOptions.CopyAndDispose;
				try {
					JValue* __args = stackalloc JValue [1];
					__args [0] = new JValue (p0);
					// Always a virtual call on the wrapped object, so its own Java implementation
					// decides the boolean result.
					var __rm = JNIEnv.CallBooleanMethod (((global::Java.Lang.Object) this).Handle, id_onShove_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_, __args);
					return __rm;
				} finally {
					// Keeps the detector argument wrapper alive until Java has returned.
					GC.KeepAlive (p0);
				}
			}

			/// <summary>
			/// Per-instance method ID for onShoveBegin, filled on first call.
			/// </summary>
			IntPtr id_onShoveBegin_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_;
			// Metadata.xml XPath method reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/interface[@name='ShoveGestureDetector.OnShoveGestureListener']/method[@name='onShoveBegin' and count(parameter)=1 and parameter[1][@type='com.drasavan.android.multitouch.gesturedetectors.ShoveGestureDetector']]"
			[Register ("onShoveBegin", "(Lcom/drasavan/android/multitouch/gesturedetectors/ShoveGestureDetector;)Z", "GetOnShoveBegin_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_Handler:Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector/IOnShoveGestureListenerInvoker, MapBoxSDK")]
			public unsafe bool OnShoveBegin (global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector p0)
			{
				// First call on this instance resolves onShoveBegin against the object's concrete
				// class.
				if (id_onShoveBegin_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ == IntPtr.Zero)
					id_onShoveBegin_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ = JNIEnv.GetMethodID (class_ref, "onShoveBegin", "(Lcom/drasavan/android/multitouch/gesturedetectors/ShoveGestureDetector;)Z");
				const JniObjectReferenceOptions __jniObjectReferenceOptions = JniObjectReferenceOptions.CopyAndDispose;
				try {
					JValue* __args = stackalloc JValue [1];
					__args [0] = new JValue (p0);
					// Virtual call, so the wrapped Java object's own onShoveBegin decides the
					// returned bool.
					var __rm = JNIEnv.CallBooleanMethod (((global::Java.Lang.Object) this).Handle, id_onShoveBegin_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_, __args);
					return __rm;
				} finally {
					GC.KeepAlive (p0);
				}
			}

			/// <summary>
			/// Per-instance method ID for onShoveEnd.
			/// </summary>
			IntPtr id_onShoveEnd_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_;
			// Metadata.xml XPath method reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/interface[@name='ShoveGestureDetector.OnShoveGestureListener']/method[@name='onShoveEnd' and count(parameter)=1 and parameter[1][@type='com.drasavan.android.multitouch.gesturedetectors.ShoveGestureDetector']]"
			[Register ("onShoveEnd", "(Lcom/drasavan/android/multitouch/gesturedetectors/ShoveGestureDetector;)V", "GetOnShoveEnd_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_Handler:Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector/IOnShoveGestureListenerInvoker, MapBoxSDK")]
			public unsafe void OnShoveEnd (global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector p0)
			{
				// Resolved on first use against this instance's class; the signature ends in V
				// because the method returns nothing.
				if (id_onShoveEnd_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ == IntPtr.Zero)
					id_onShoveEnd_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ = JNIEnv.GetMethodID (class_ref, "onShoveEnd", "(Lcom/drasavan/android/multitouch/gesturedetectors/ShoveGestureDetector;)V");
				const JniObjectReferenceOptions __jniObjectReferenceOptions = JniObjectReferenceOptions.CopyAndDispose;
				try {
					JValue* __args = stackalloc JValue [1];
					__args [0] = new JValue (p0);
					// Void virtual call into the wrapped listener.
					JNIEnv.CallVoidMethod (((global::Java.Lang.Object) this).Handle, id_onShoveEnd_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_, __args);
				} finally {
					GC.KeepAlive (p0);
				}
			}

		}

		/// <summary>
		/// Carries one onShove callback to event handlers; the detector is read-only, while Handled
		/// can be changed and becomes the value returned to Java.
		/// </summary>
		public class ShoveEventArgs : global::System.EventArgs {
			public ShoveEventArgs (bool handled, global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector p0)
			{
				this.handled = handled;
				this.p0 = p0;
			}

			bool handled;
			public bool Handled {
				get { return handled; }
				set { handled = value; }
			}

			global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector p0;
			public global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector P0 {
				get { return p0; }
			}
		}

		/// <summary>
		/// Same shape as ShoveEventArgs, used for onShoveBegin; Handled starts at whatever the
		/// constructor receives.
		/// </summary>
		public class ShoveBeginEventArgs : global::System.EventArgs {
			public ShoveBeginEventArgs (bool handled, global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector p0)
			{
				this.handled = handled;
				this.p0 = p0;
			}

			bool handled;
			public bool Handled {
				get { return handled; }
				set { handled = value; }
			}

			global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector p0;
			public global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector P0 {
				get { return p0; }
			}
		}

		/// <summary>
		/// Used for onShoveEnd, which returns nothing to Java, so there is no Handled flag.
		/// </summary>
		public class ShoveEndEventArgs : global::System.EventArgs {
			public ShoveEndEventArgs (global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector p0)
			{
				this.p0 = p0;
			}

			global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector p0;
			public global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector P0 {
				get { return p0; }
			}
		}

		/// <summary>
		/// Java-visible listener object that forwards each of the three callbacks to .NET
		/// EventHandler fields, passing the stored sender as the event source.
		/// </summary>
		[global::Android.Runtime.Register ("mono/com/drasavan/android/multitouch/gesturedetectors/ShoveGestureDetector_OnShoveGestureListenerImplementor")]
		internal sealed class IOnShoveGestureListenerImplementor : global::Java.Lang.Object, IOnShoveGestureListener {

			/// <summary>
			/// Object reported as the sender to every handler this implementor invokes.
			/// </summary>
			object sender;

			/// <summary>
			/// Creates the Java peer with its no-argument constructor in two steps and takes over
			/// the returned local reference; the sender is stored only after the Java object
			/// exists.
			/// </summary>
			public IOnShoveGestureListenerImplementor (object sender) : base (
				global::Android.Runtime.JNIEnv.StartCreateInstance ("mono/com/drasavan/android/multitouch/gesturedetectors/ShoveGestureDetector_OnShoveGestureListenerImplementor", "()V"),
				JniHandleOwnership.TransferLocalRef)
			{
				global::Android.Runtime.JNIEnv.FinishCreateInstance (((global::Java.Lang.Object) this).Handle, "()V");
				this.sender = sender;
			}

			/// <summary>
			/// Handler for onShove; while it is null, onShove reports false to Java.
			/// </summary>
			public EventHandler<ShoveEventArgs> OnShoveHandler;
			public bool OnShove (global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector p0)
			{
				// Reading the field once means a handler removed by another thread between the
				// check and the call is still invoked from this local copy without a null
				// dereference.
				var __h = OnShoveHandler;
				// With no subscriber the callback is reported as not handled.
				if (__h == null)
					return false;
				// Handled starts as true, so a handler that never touches it answers true; if
				// several handlers are combined they share this one args object and the last value
				// written wins.
				var __e = new ShoveEventArgs (true, p0);
				__h (sender, __e);
				// Whatever the handlers left in Handled goes back to Java as the callback's
				// result.
				return __e.Handled;
			}

			/// <summary>
			/// Handler for onShoveBegin; it follows the same rules as OnShoveHandler.
			/// </summary>
			public EventHandler<ShoveBeginEventArgs> OnShoveBeginHandler;
			public bool OnShoveBegin (global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector p0)
			{
				// Same local-copy and default logic as OnShove: false with no handler, otherwise
				// Handled starting at true.
				var __h = OnShoveBeginHandler;
				if (__h == null)
					return false;
				var __e = new ShoveBeginEventArgs (true, p0);
				__h (sender, __e);
				return __e.Handled;
			}

			/// <summary>
			/// Handler for onShoveEnd; its result is never reported to Java.
			/// </summary>
			public EventHandler<ShoveEndEventArgs> OnShoveEndHandler;
			public void OnShoveEnd (global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector p0)
			{
				// Skips the call entirely when no handler is attached, since onShoveEnd has no
				// value to return.
				var __h = OnShoveEndHandler;
				if (__h != null)
					__h (sender, new ShoveEndEventArgs (p0));
			}

			/// <summary>
			/// Returns true only when all three handler fields are null, letting a caller tell that
			/// the implementor no longer forwards anything.
			/// </summary>
			internal static bool __IsEmpty (IOnShoveGestureListenerImplementor value)
			{
				return value.OnShoveHandler == null && value.OnShoveBeginHandler == null && value.OnShoveEndHandler == null;
			}
		}


		// Metadata.xml XPath class reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='ShoveGestureDetector.SimpleOnShoveGestureListener']"
		[global::Android.Runtime.Register ("com/drasavan/android/multitouch/gesturedetectors/ShoveGestureDetector$SimpleOnShoveGestureListener", DoNotGenerateAcw=true)]
		public partial class SimpleOnShoveGestureListener : global::Java.Lang.Object, global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector.IOnShoveGestureListener {
			/// <summary>
			/// Cached Java class handle for SimpleOnShoveGestureListener, separate from the outer
			/// detector's handle.
			/// </summary>
			internal new static IntPtr java_class_handle;
			/// <summary>
			/// Looks the class up on the first access and returns the cached handle afterwards.
			/// </summary>
			internal new static IntPtr class_ref {
				get {
					return JNIEnv.FindClass ("com/drasavan/android/multitouch/gesturedetectors/ShoveGestureDetector$SimpleOnShoveGestureListener", ref java_class_handle);
				}
			}

			/// <summary>
			/// Target class for non-virtual calls from managed subclasses of this listener.
			/// </summary>
			protected override IntPtr ThresholdClass {
				get { return class_ref; }
			}

			/// <summary>
			/// Exact-type marker compared with GetType() to choose the dispatch path.
			/// </summary>
			protected override global::System.Type ThresholdType {
				get { return typeof (SimpleOnShoveGestureListener); }
			}

			/// <summary>
			/// Wraps an existing Java listener object with the given ownership transfer.
			/// </summary>
			protected SimpleOnShoveGestureListener (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
			{
			}

			/// <summary>
			/// Static cached ID of the Java no-argument constructor, used only when the exact type
			/// is constructed.
			/// </summary>
			static IntPtr id_ctor;
			// Metadata.xml XPath constructor reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='ShoveGestureDetector.SimpleOnShoveGestureListener']/constructor[@name='ShoveGestureDetector.SimpleOnShoveGestureListener' and count(parameter)=0]"
			[Register (".ctor", "()V", "")]
			public unsafe SimpleOnShoveGestureListener () : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
			{
				const JniObjectReferenceOptions __jniObjectReferenceOptions = JniObjectReferenceOptions.CopyAndDispose;
				// If a handle is already attached, the Java object exists and no second one is
				// created.
				if (((global::Java.Lang.Object) this).Handle != IntPtr.Zero)
					return;

				try {

					// A managed subclass needs its own Java peer class so that Java calls reach
					// its overrides, so the instance is created from GetType() rather than from
					// the base Java class.
					if (GetType () != typeof (SimpleOnShoveGestureListener)) {
						SetHandle (
								global::Android.Runtime.JNIEnv.StartCreateInstance (GetType (), "()V"),
								JniHandleOwnership.TransferLocalRef);
						global::Android.Runtime.JNIEnv.FinishCreateInstance (((global::Java.Lang.Object) this).Handle, "()V");
						return;
					}

					// Constructor ID resolved once and reused for later exact-type instances.
					if (id_ctor == IntPtr.Zero)
						id_ctor = JNIEnv.GetMethodID (class_ref, "<init>", "()V");
					// Creates the base Java object with the cached constructor, and the wrapper
					// takes over the local reference returned.
					SetHandle (
							global::Android.Runtime.JNIEnv.StartCreateInstance (class_ref, id_ctor),
							JniHandleOwnership.TransferLocalRef);
					JNIEnv.FinishCreateInstance (((global::Java.Lang.Object) this).Handle, class_ref, id_ctor);
				} finally {
				}
			}

			static Delegate cb_onShove_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_;
#pragma warning disable 0169
			static Delegate GetOnShove_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_Handler ()
			{
				if (cb_onShove_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ == null)
					cb_onShove_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr, bool>) n_OnShove_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_);
				return cb_onShove_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_;
			}

			/// <summary>
			/// Java entry point for onShove on this class; it resolves the managed peer and the
			/// detector without taking ownership and calls the managed OnShove, so an override in a
			/// subclass runs.
			/// </summary>
			static bool n_OnShove_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
			{
				global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector.SimpleOnShoveGestureListener __this = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector.SimpleOnShoveGestureListener> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
				global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector p0 = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector> (native_p0, JniHandleOwnership.DoNotTransfer);
				bool __ret = __this.OnShove (p0);
				return __ret;
			}
#pragma warning restore 0169

			static IntPtr id_onShove_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_;

			static Delegate cb_onShoveBegin_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_;
#pragma warning disable 0169
			static Delegate GetOnShoveBegin_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_Handler ()
			{
				if (cb_onShoveBegin_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ == null)
					cb_onShoveBegin_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr, bool>) n_OnShoveBegin_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_);
				return cb_onShoveBegin_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_;
			}

			/// <summary>
			/// Java entry point for onShoveBegin; it dispatches to the managed OnShoveBegin and
			/// returns its bool to Java.
			/// </summary>
			static bool n_OnShoveBegin_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
			{
				global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector.SimpleOnShoveGestureListener __this = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector.SimpleOnShoveGestureListener> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
				global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector p0 = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector> (native_p0, JniHandleOwnership.DoNotTransfer);
				bool __ret = __this.OnShoveBegin (p0);
				return __ret;
			}
#pragma warning restore 0169

			static IntPtr id_onShoveBegin_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_;

			static Delegate cb_onShoveEnd_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_;
#pragma warning disable 0169
			static Delegate GetOnShoveEnd_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_Handler ()
			{
				if (cb_onShoveEnd_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ == null)
					cb_onShoveEnd_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, IntPtr>) n_OnShoveEnd_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_);
				return cb_onShoveEnd_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_;
			}

			/// <summary>
			/// Java entry point for onShoveEnd; it dispatches to the managed OnShoveEnd and returns
			/// nothing.
			/// </summary>
			static void n_OnShoveEnd_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
			{
				global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector.SimpleOnShoveGestureListener __this = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector.SimpleOnShoveGestureListener> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
				global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector p0 = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.ShoveGestureDetector> (native_p0, JniHandleOwnership.DoNotTransfer);
				__this.OnShoveEnd (p0);
			}
#pragma warning restore 0169

			static IntPtr id_onShoveEnd_Lcom_drasavan_android_multitouch_gesturedetectors_ShoveGestureDetector_;

		}
	}
}
