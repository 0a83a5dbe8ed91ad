/*
 * Exposes a Java multitouch gesture detector class to C# through JNI, so managed code can read and
 * write its protected fields and call its methods, and Java can call back into managed overrides.
 * Each field property and method wrapper looks up a JNI ID once, caches it in a static, and then
 * reads, writes or invokes through the object's Handle. For each Java method that managed code may
 * override, a static n_ callback turns raw JNI pointers back into managed objects and forwards the
 * call to the virtual member. The Register attribute on that member names the handler that builds
 * the callback's delegate. ThresholdType and ThresholdClass decide whether a call goes through
 * Java's virtual dispatch or straight to this class's own Java implementation, and the invoker
 * class supplies the two abstract handlers for Java instances that have no managed subclass.
 */
using System;
using Android.Runtime;

namespace Com.Drasavan.Android.Multitouch.Gesturedetectors {


	/// <java-name>
	/// com/drasavan/android/multitouch/gesturedetectors/BaseGestureDetector
	/// </java-name>
	[global::Android.Runtime.Register ("com/drasavan/android/multitouch/gesturedetectors/BaseGestureDetector", DoNotGenerateAcw=true)]
	public abstract class BaseGestureDetector : global::Java.Lang.Object {
		/// <summary>
		/// Being a C# const, this value is copied into callers at build time and is never read from
		/// the Java field it is registered against, so the two must be kept equal by hand.
		/// </summary>
		[global::Android.Runtime.Register ("PRESSURE_THRESHOLD")]
		protected const float PressureThreshold = (float) 0.67;

		/// <summary>
		/// Cached JNI field ID for the Java context field, where zero means it has not been looked
		/// up yet; the getter and setter share it, so whichever runs first fills it.
		/// </summary>
		static IntPtr context_jfieldId;

		[global::Android.Runtime.Register ("context")]
		protected global::Android.Content.Context Context {
			get {
				// A JNI field ID stays valid while the class is loaded, so one lookup is enough;
				// if two threads race here, both store the same ID.
				if (context_jfieldId == IntPtr.Zero)
					context_jfieldId = JNIEnv.GetFieldID (class_ref, "context", "Landroid/content/Context;");
				// GetObjectField returns a new local reference, or zero when the Java field is
				// null.
				IntPtr __ret = JNIEnv.GetObjectField (Handle, context_jfieldId);
				// TransferLocalRef makes the wrapper take over and release that local reference,
				// so repeated reads do not pile up local references; a zero handle yields null.
				return global::Java.Lang.Object.GetObject<global::Android.Content.Context> (__ret, JniHandleOwnership.TransferLocalRef);
			} set {
				if (context_jfieldId == IntPtr.Zero)
					context_jfieldId = JNIEnv.GetFieldID (class_ref, "context", "Landroid/content/Context;");
				// The local reference made for the value, zero for null, only needs to live for
				// the duration of the store.
				IntPtr native_value = JNIEnv.ToLocalJniHandle (value);
				try {
					JNIEnv.SetField (Handle, context_jfieldId, native_value);
				} finally {
					// Deleting the reference in finally releases it even if SetField throws, and
					// the Java field keeps its own reference to the object.
					JNIEnv.DeleteLocalRef (native_value);
				}
			}
		}

		static IntPtr currEvent_jfieldId;

		[global::Android.Runtime.Register ("currEvent")]
		protected global::Android.Views.MotionEvent CurrEvent {
			get {
				if (currEvent_jfieldId == IntPtr.Zero)
					currEvent_jfieldId = JNIEnv.GetFieldID (class_ref, "currEvent", "Landroid/view/MotionEvent;");
				IntPtr __ret = JNIEnv.GetObjectField (Handle, currEvent_jfieldId);
				// Each read wraps whatever reference the Java field holds at that moment, so once
				// the Java side replaces the event, the next read returns the new one.
				return global::Java.Lang.Object.GetObject<global::Android.Views.MotionEvent> (__ret, JniHandleOwnership.TransferLocalRef);
			} set {
				if (currEvent_jfieldId == IntPtr.Zero)
					currEvent_jfieldId = JNIEnv.GetFieldID (class_ref, "currEvent", "Landroid/view/MotionEvent;");
				IntPtr native_value = JNIEnv.ToLocalJniHandle (value);
				try {
					JNIEnv.SetField (Handle, currEvent_jfieldId, native_value);
				} finally {
					JNIEnv.DeleteLocalRef (native_value);
				}
			}
		}

		static IntPtr currPressure_jfieldId;

		[global::Android.Runtime.Register ("currPressure")]
		protected float CurrPressure {
			get {
				if (currPressure_jfieldId == IntPtr.Zero)
					currPressure_jfieldId = JNIEnv.GetFieldID (class_ref, "currPressure", "F");
				// A primitive field needs no reference handling, because the float is copied
				// straight out of the Java object.
				return JNIEnv.GetFloatField (Handle, currPressure_jfieldId);
			} set {
				if (currPressure_jfieldId == IntPtr.Zero)
					currPressure_jfieldId = JNIEnv.GetFieldID (class_ref, "currPressure", "F");
				try {
					JNIEnv.SetField (Handle, currPressure_jfieldId, value);
				} finally {
				}
			}
		}

		static IntPtr gestureInProgress_jfieldId;

		[global::Android.Runtime.Register ("gestureInProgress")]
		protected bool GestureInProgress {
			get {
				if (gestureInProgress_jfieldId == IntPtr.Zero)
					gestureInProgress_jfieldId = JNIEnv.GetFieldID (class_ref, "gestureInProgress", "Z");
				// Reads the Java boolean field directly, whereas IsInProgress calls a Java method
				// that a subclass may override, so the two can differ.
				return JNIEnv.GetBooleanField (Handle, gestureInProgress_jfieldId);
			} set {
				if (gestureInProgress_jfieldId == IntPtr.Zero)
					gestureInProgress_jfieldId = JNIEnv.GetFieldID (class_ref, "gestureInProgress", "Z");
				try {
					JNIEnv.SetField (Handle, gestureInProgress_jfieldId, value);
				} finally {
				}
			}
		}

		static IntPtr prevEvent_jfieldId;

		[global::Android.Runtime.Register ("prevEvent")]
		protected global::Android.Views.MotionEvent PrevEvent {
			get {
				if (prevEvent_jfieldId == IntPtr.Zero)
					prevEvent_jfieldId = JNIEnv.GetFieldID (class_ref, "prevEvent", "Landroid/view/MotionEvent;");
				IntPtr __ret = JNIEnv.GetObjectField (Handle, prevEvent_jfieldId);
				return global::Java.Lang.Object.GetObject<global::Android.Views.MotionEvent> (__ret, JniHandleOwnership.TransferLocalRef);
			} set {
				if (prevEvent_jfieldId == IntPtr.Zero)
					prevEvent_jfieldId = JNIEnv.GetFieldID (class_ref, "prevEvent", "Landroid/view/MotionEvent;");
				IntPtr native_value = JNIEnv.ToLocalJniHandle (value);
				try {
					JNIEnv.SetField (Handle, prevEvent_jfieldId, native_value);
				} finally {
					JNIEnv.DeleteLocalRef (native_value);
				}
			}
		}

		static IntPtr prevPressure_jfieldId;

		[global::Android.Runtime.Register ("prevPressure")]
		protected float PrevPressure {
			get {
				if (prevPressure_jfieldId == IntPtr.Zero)
					prevPressure_jfieldId = JNIEnv.GetFieldID (class_ref, "prevPressure", "F");
				return JNIEnv.GetFloatField (Handle, prevPressure_jfieldId);
			} set {
				if (prevPressure_jfieldId == IntPtr.Zero)
					prevPressure_jfieldId = JNIEnv.GetFieldID (class_ref, "prevPressure", "F");
				try {
					JNIEnv.SetField (Handle, prevPressure_jfieldId, value);
				} finally {
				}
			}
		}

		/// <summary>
		/// The runtime uses this constructor to wrap a Java object that already exists, so no Java
		/// constructor runs; transfer says whether this wrapper now owns javaReference.
		/// </summary>
		protected BaseGestureDetector (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		internal static IntPtr java_class_handle;
		/// <summary>
		/// FindClass resolves the Java class on the first read, keeps it in java_class_handle and
		/// returns the cached handle on later reads; every field and method lookup in this file
		/// goes through it.
		/// </summary>
		internal static IntPtr class_ref {
			get {
				return JNIEnv.FindClass ("com/drasavan/android/multitouch/gesturedetectors/BaseGestureDetector", ref java_class_handle);
			}
		}

		/// <summary>
		/// This is the Java class targeted by non-virtual calls when the managed object is a
		/// subclass.
		/// </summary>
		protected override IntPtr ThresholdClass {
			get { return class_ref; }
		}

		/// <summary>
		/// Each method wrapper compares the object's runtime type with this value. If they are
		/// equal, the call may dispatch virtually in Java. If they differ, a managed subclass
		/// exists and the call goes non-virtually to this class's Java method.
		/// </summary>
		protected override global::System.Type ThresholdType {
			get { return typeof (BaseGestureDetector); }
		}

		static IntPtr id_ctor_Landroid_content_Context_;
		// Metadata.xml XPath method reference: path="/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='BaseGestureDetector']/method[@name='<init>' and count(parameter)=1 and parameter[1][@type='android.content.Context']]"
		[Register (".ctor", "(Landroid/content/Context;)V", "")]
		protected unsafe BaseGestureDetector (global::Android.Content.Context p0)
			: base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// A nonzero Handle means a Java object is already bound to this instance, so creating
			// a second one must be avoided.
			if (Handle != IntPtr.Zero)
				return;

			// For a managed subclass, the Java object is created from the subclass's own Java peer
			// type, so that Java calls to overridden methods reach the managed overrides.
			if (((object) this).GetType () != typeof (BaseGestureDetector)) {
				SetHandle (
						global::Android.Runtime.JNIEnv.StartCreateInstance (((object) this).GetType (), "(Landroid/content/Context;)V", new JValue (p0)),
						JniHandleOwnership.TransferLocalRef);
				// StartCreateInstance allocates the Java object and binds the handle first, and
				// FinishCreateInstance then runs the Java constructor with the context, so the
				// handle is already set if that constructor calls back into managed code.
				global::Android.Runtime.JNIEnv.FinishCreateInstance (Handle, "(Landroid/content/Context;)V", new JValue (p0));
				return;
			}

			// On the exact-type path, the constructor ID is looked up once and cached, then the
			// same two-step create and finish runs against this class directly.
			if (id_ctor_Landroid_content_Context_ == IntPtr.Zero)
				id_ctor_Landroid_content_Context_ = JNIEnv.GetMethodID (class_ref, "<init>", "(Landroid/content/Context;)V");
			SetHandle (
					global::Android.Runtime.JNIEnv.StartCreateInstance (class_ref, id_ctor_Landroid_content_Context_, new JValue (p0)),
					JniHandleOwnership.TransferLocalRef);
			JNIEnv.FinishCreateInstance (Handle, class_ref, id_ctor_Landroid_content_Context_, new JValue (p0));
		}

		/// <summary>
		/// Delegate for the getEventTime callback from Java into managed code, built once and
		/// reused on every later bind.
		/// </summary>
		static Delegate cb_getEventTime;
#pragma warning disable 0169
		/// <summary>
		/// The Register attribute on EventTime names this method, and the runtime calls it when a
		/// managed subclass's Java peer needs its native method bound to n_GetEventTime.
		/// </summary>
		static Delegate GetGetEventTimeHandler ()
		{
			// JNINativeWrapper.CreateDelegate wraps the callback so that a managed exception is
			// handled at the JNI boundary instead of unwinding through Java frames.
			if (cb_getEventTime == null)
				cb_getEventTime = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, long>) n_GetEventTime);
			return cb_getEventTime;
		}

		static long n_GetEventTime (IntPtr jnienv, IntPtr native__this)
		{
			// DoNotTransfer is used because the native__this reference belongs to the calling Java
			// frame, so the managed lookup must not release it.
			global::Com.Drasavan.Android.Multitouch.Gesturedetectors.BaseGestureDetector __this = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.BaseGestureDetector> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// The call goes through the virtual property, so a managed override is what answers
			// the Java call.
			return __this.EventTime;
		}
#pragma warning restore 0169

		static IntPtr id_getEventTime;
		public virtual unsafe long EventTime {
			// Metadata.xml XPath method reference: path="/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='BaseGestureDetector']/method[@name='getEventTime' and count(parameter)=0]"
			[Register ("getEventTime", "()J", "GetGetEventTimeHandler")]
			get {
				if (id_getEventTime == IntPtr.Zero)
					id_getEventTime = JNIEnv.GetMethodID (class_ref, "getEventTime", "()J");

				try {
					// When the object is exactly this wrapper type, a virtual Java call is
					// correct. Otherwise a managed subclass has overridden the property and may
					// call base, and Java's virtual dispatch would route that base call back into
					// the override through n_GetEventTime and recurse. That is why the call is
					// made non-virtually on ThresholdClass. For an invoker instance, both types
					// are the invoker type, so the virtual branch is taken.
					if (((object) this).GetType () == ThresholdType)
						return JNIEnv.CallLongMethod (Handle, id_getEventTime);
					else
						return JNIEnv.CallNonvirtualLongMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "getEventTime", "()J"));
				} finally {
				}
			}
		}

		static Delegate cb_isInProgress;
#pragma warning disable 0169
		static Delegate GetIsInProgressHandler ()
		{
			if (cb_isInProgress == null)
				cb_isInProgress = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, bool>) n_IsInProgress);
			return cb_isInProgress;
		}

		static bool n_IsInProgress (IntPtr jnienv, IntPtr native__this)
		{
			global::Com.Drasavan.Android.Multitouch.Gesturedetectors.BaseGestureDetector __this = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.BaseGestureDetector> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return __this.IsInProgress;
		}
#pragma warning restore 0169

		static IntPtr id_isInProgress;
		public virtual unsafe bool IsInProgress {
			// Metadata.xml XPath method reference: path="/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='BaseGestureDetector']/method[@name='isInProgress' and count(parameter)=0]"
			[Register ("isInProgress", "()Z", "GetIsInProgressHandler")]
			get {
				if (id_isInProgress == IntPtr.Zero)
					id_isInProgress = JNIEnv.GetMethodID (class_ref, "isInProgress", "()Z");

				try {
					// Applies the same dispatch rule as EventTime and returns whatever boolean the
					// Java isInProgress produces.
					if (((object) this).GetType () == ThresholdType)
						return JNIEnv.CallBooleanMethod (Handle, id_isInProgress);
					else
						return JNIEnv.CallNonvirtualBooleanMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "isInProgress", "()Z"));
				} finally {
				}
			}
		}

		static Delegate cb_getTimeDelta;
#pragma warning disable 0169
		static Delegate GetGetTimeDeltaHandler ()
		{
			if (cb_getTimeDelta == null)
				cb_getTimeDelta = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, long>) n_GetTimeDelta);
			return cb_getTimeDelta;
		}

		static long n_GetTimeDelta (IntPtr jnienv, IntPtr native__this)
		{
			global::Com.Drasavan.Android.Multitouch.Gesturedetectors.BaseGestureDetector __this = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.BaseGestureDetector> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return __this.TimeDelta;
		}
#pragma warning restore 0169

		static IntPtr id_getTimeDelta;
		public virtual unsafe long TimeDelta {
			// Metadata.xml XPath method reference: path="/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='BaseGestureDetector']/method[@name='getTimeDelta' and count(parameter)=0]"
			[Register ("getTimeDelta", "()J", "GetGetTimeDeltaHandler")]
			get {
				if (id_getTimeDelta == IntPtr.Zero)
					id_getTimeDelta = JNIEnv.GetMethodID (class_ref, "getTimeDelta", "()J");

				try {
					// Applies the same dispatch rule again, here for the long returned by the Java
					// getTimeDelta.
					if (((object) this).GetType () == ThresholdType)
						return JNIEnv.CallLongMethod (Handle, id_getTimeDelta);
					else
						return JNIEnv.CallNonvirtualLongMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "getTimeDelta", "()J"));
				} finally {
				}
			}
		}

		static Delegate cb_handleInProgressEvent_ILandroid_view_MotionEvent_;
#pragma warning disable 0169
		static Delegate GetHandleInProgressEvent_ILandroid_view_MotionEvent_Handler ()
		{
			if (cb_handleInProgressEvent_ILandroid_view_MotionEvent_ == null)
				cb_handleInProgressEvent_ILandroid_view_MotionEvent_ = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, int, IntPtr>) n_HandleInProgressEvent_ILandroid_view_MotionEvent_);
			return cb_handleInProgressEvent_ILandroid_view_MotionEvent_;
		}

		/// <summary>
		/// The int is passed through as-is and the event reference is wrapped without taking
		/// ownership, then the managed override of the abstract handler runs.
		/// </summary>
		static void n_HandleInProgressEvent_ILandroid_view_MotionEvent_ (IntPtr jnienv, IntPtr native__this, int p0, IntPtr native_p1)
		{
			global::Com.Drasavan.Android.Multitouch.Gesturedetectors.BaseGestureDetector __this = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.BaseGestureDetector> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// A zero event reference gives a null MotionEvent, which is handed to the override
			// unchanged.
			global::Android.Views.MotionEvent p1 = global::Java.Lang.Object.GetObject<global::Android.Views.MotionEvent> (native_p1, JniHandleOwnership.DoNotTransfer);
			__this.HandleInProgressEvent (p0, p1);
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='BaseGestureDetector']/method[@name='handleInProgressEvent' and count(parameter)=2 and parameter[1][@type='int'] and parameter[2][@type='android.view.MotionEvent']]"
		[Register ("handleInProgressEvent", "(ILandroid/view/MotionEvent;)V", "GetHandleInProgressEvent_ILandroid_view_MotionEvent_Handler")]
		protected abstract void HandleInProgressEvent (int p0, global::Android.Views.MotionEvent p1);

		static Delegate cb_handleStartProgressEvent_ILandroid_view_MotionEvent_;
#pragma warning disable 0169
		static Delegate GetHandleStartProgressEvent_ILandroid_view_MotionEvent_Handler ()
		{
			if (cb_handleStartProgressEvent_ILandroid_view_MotionEvent_ == null)
				cb_handleStartProgressEvent_ILandroid_view_MotionEvent_ = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, int, IntPtr>) n_HandleStartProgressEvent_ILandroid_view_MotionEvent_);
			return cb_handleStartProgressEvent_ILandroid_view_MotionEvent_;
		}

		/// <summary>
		/// Mirrors the in-progress callback: both arguments are forwarded unchanged to the managed
		/// HandleStartProgressEvent override.
		/// </summary>
		static void n_HandleStartProgressEvent_ILandroid_view_MotionEvent_ (IntPtr jnienv, IntPtr native__this, int p0, IntPtr native_p1)
		{
			global::Com.Drasavan.Android.Multitouch.Gesturedetectors.BaseGestureDetector __this = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.BaseGestureDetector> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			global::Android.Views.MotionEvent p1 = global::Java.Lang.Object.GetObject<global::Android.Views.MotionEvent> (native_p1, JniHandleOwnership.DoNotTransfer);
			__this.HandleStartProgressEvent (p0, p1);
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='BaseGestureDetector']/method[@name='handleStartProgressEvent' and count(parameter)=2 and parameter[1][@type='int'] and parameter[2][@type='android.view.MotionEvent']]"
		[Register ("handleStartProgressEvent", "(ILandroid/view/MotionEvent;)V", "GetHandleStartProgressEvent_ILandroid_view_MotionEvent_Handler")]
		protected abstract void HandleStartProgressEvent (int p0, global::Android.Views.MotionEvent p1);

		static Delegate cb_onTouchEvent_Landroid_view_MotionEvent_;
#pragma warning disable 0169
		static Delegate GetOnTouchEvent_Landroid_view_MotionEvent_Handler ()
		{
			if (cb_onTouchEvent_Landroid_view_MotionEvent_ == null)
				cb_onTouchEvent_Landroid_view_MotionEvent_ = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr, bool>) n_OnTouchEvent_Landroid_view_MotionEvent_);
			return cb_onTouchEvent_Landroid_view_MotionEvent_;
		}

		static bool n_OnTouchEvent_Landroid_view_MotionEvent_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
		{
			global::Com.Drasavan.Android.Multitouch.Gesturedetectors.BaseGestureDetector __this = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.BaseGestureDetector> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			global::Android.Views.MotionEvent p0 = global::Java.Lang.Object.GetObject<global::Android.Views.MotionEvent> (native_p0, JniHandleOwnership.DoNotTransfer);
			// The bool from the managed OnTouchEvent is returned to Java as the result of its
			// onTouchEvent call.
			bool __ret = __this.OnTouchEvent (p0);
			return __ret;
		}
#pragma warning restore 0169

		/// <summary>
		/// This ID backs the public entry point that feeds a MotionEvent to the Java detector.
		/// </summary>
		static IntPtr id_onTouchEvent_Landroid_view_MotionEvent_;
		// Metadata.xml XPath method reference: path="/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='BaseGestureDetector']/method[@name='onTouchEvent' and count(parameter)=1 and parameter[1][@type='android.view.MotionEvent']]"
		[Register ("onTouchEvent", "(Landroid/view/MotionEvent;)Z", "GetOnTouchEvent_Landroid_view_MotionEvent_Handler")]
		public virtual unsafe bool OnTouchEvent (global::Android.Views.MotionEvent p0)
		{
			if (id_onTouchEvent_Landroid_view_MotionEvent_ == IntPtr.Zero)
				id_onTouchEvent_Landroid_view_MotionEvent_ = JNIEnv.GetMethodID (class_ref, "onTouchEvent", "(Landroid/view/MotionEvent;)Z");

			try {
				// The event is passed as a JValue holding its Java handle, and a null event
				// becomes a null Java reference.
				if (((object) this).GetType () == ThresholdType)
					return JNIEnv.CallBooleanMethod (Handle, id_onTouchEvent_Landroid_view_MotionEvent_, new JValue (p0));
				else
					return JNIEnv.CallNonvirtualBooleanMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "onTouchEvent", "(Landroid/view/MotionEvent;)Z"), new JValue (p0));
			} finally {
			}
		}

		static Delegate cb_resetState;
#pragma warning disable 0169
		static Delegate GetResetStateHandler ()
		{
			if (cb_resetState == null)
				cb_resetState = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr>) n_ResetState);
			return cb_resetState;
		}

		/// <summary>
		/// ResetState is protected, so only subclasses can call it from C#, while a Java call
		/// reaches any managed override through this callback.
		/// </summary>
		static void n_ResetState (IntPtr jnienv, IntPtr native__this)
		{
			global::Com.Drasavan.Android.Multitouch.Gesturedetectors.BaseGestureDetector __this = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.BaseGestureDetector> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			__this.ResetState ();
		}
#pragma warning restore 0169

		static IntPtr id_resetState;
		// Metadata.xml XPath method reference: path="/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='BaseGestureDetector']/method[@name='resetState' and count(parameter)=0]"
		[Register ("resetState", "()V", "GetResetStateHandler")]
		protected virtual unsafe void ResetState ()
		{
			if (id_resetState == IntPtr.Zero)
				id_resetState = JNIEnv.GetMethodID (class_ref, "resetState", "()V");

			try {
				// The wrapper has no arguments or result, so the only work is choosing between a
				// virtual and a non-virtual call by the same type check as the other wrappers.
				if (((object) this).GetType () == ThresholdType)
					JNIEnv.CallVoidMethod (Handle, id_resetState);
				else
					JNIEnv.CallNonvirtualVoidMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "resetState", "()V"));
			} finally {
			}
		}

		static Delegate cb_updateStateByEvent_Landroid_view_MotionEvent_;
#pragma warning disable 0169
		static Delegate GetUpdateStateByEvent_Landroid_view_MotionEvent_Handler ()
		{
			if (cb_updateStateByEvent_Landroid_view_MotionEvent_ == null)
				cb_updateStateByEvent_Landroid_view_MotionEvent_ = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, IntPtr>) n_UpdateStateByEvent_Landroid_view_MotionEvent_);
			return cb_updateStateByEvent_Landroid_view_MotionEvent_;
		}

		static void n_UpdateStateByEvent_Landroid_view_MotionEvent_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
		{
			global::Com.Drasavan.Android.Multitouch.Gesturedetectors.BaseGestureDetector __this = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.BaseGestureDetector> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			global::Android.Views.MotionEvent p0 = global::Java.Lang.Object.GetObject<global::Android.Views.MotionEvent> (native_p0, JniHandleOwnership.DoNotTransfer);
			// A managed override of UpdateStateByEvent receives the event wrapped without
			// ownership, so the reference stays with the calling Java frame.
			__this.UpdateStateByEvent (p0);
		}
#pragma warning restore 0169

		static IntPtr id_updateStateByEvent_Landroid_view_MotionEvent_;
		// Metadata.xml XPath method reference: path="/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='BaseGestureDetector']/method[@name='updateStateByEvent' and count(parameter)=1 and parameter[1][@type='android.view.MotionEvent']]"
		[Register ("updateStateByEvent", "(Landroid/view/MotionEvent;)V", "GetUpdateStateByEvent_Landroid_view_MotionEvent_Handler")]
		public virtual unsafe void UpdateStateByEvent (global::Android.Views.MotionEvent p0)
		{
			if (id_updateStateByEvent_Landroid_view_MotionEvent_ == IntPtr.Zero)
				id_updateStateByEvent_Landroid_view_MotionEvent_ = JNIEnv.GetMethodID (class_ref, "updateStateByEvent", "(Landroid/view/MotionEvent;)V");

			try {
				// Uses the same dispatch rule as OnTouchEvent and discards nothing, since the Java
				// method returns void.
				if (((object) this).GetType () == ThresholdType)
					JNIEnv.CallVoidMethod (Handle, id_updateStateByEvent_Landroid_view_MotionEvent_, new JValue (p0));
				else
					JNIEnv.CallNonvirtualVoidMethod (Handle, ThresholdClass, JNIEnv.GetMethodID (ThresholdClass, "updateStateByEvent", "(Landroid/view/MotionEvent;)V"), new JValue (p0));
			} finally {
			}
		}

	}

	/// <summary>
	/// The runtime can instantiate this concrete type to wrap a Java BaseGestureDetector object,
	/// since the abstract class itself cannot be instantiated.
	/// </summary>
	[global::Android.Runtime.Register ("com/drasavan/android/multitouch/gesturedetectors/BaseGestureDetector", DoNotGenerateAcw=true)]
	internal class BaseGestureDetectorInvoker : BaseGestureDetector {
		/// <summary>
		/// This constructor only wraps an existing handle and never creates a Java object.
		/// </summary>
		public BaseGestureDetectorInvoker (IntPtr handle, JniHandleOwnership transfer) : base (handle, transfer) {
		}

		/// <summary>
		/// Returning the invoker type keeps the inherited wrappers on the virtual-call path for
		/// invoker instances, so the Java object's own overrides run.
		/// </summary>
		protected override global::System.Type ThresholdType {
			get { return typeof (BaseGestureDetectorInvoker); }
		}

		static IntPtr id_handleInProgressEvent_ILandroid_view_MotionEvent_;
#pragma warning disable 0169
		// Metadata.xml XPath method reference: path="/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='BaseGestureDetector']/method[@name='handleInProgressEvent' and count(parameter)=2 and parameter[1][@type='int'] and parameter[2][@type='android.view.MotionEvent']]"
		[Register ("handleInProgressEvent", "(ILandroid/view/MotionEvent;)V", "GetHandleInProgressEvent_ILandroid_view_MotionEvent_Handler")]
		#pragma warning restore 0169
		protected override unsafe void HandleInProgressEvent (int p0, global::Android.Views.MotionEvent p1)
		{
			// The method ID is looked up from the base Java class once and cached, and the virtual
			// call still lands on the Java object's concrete implementation.
			if (id_handleInProgressEvent_ILandroid_view_MotionEvent_ == IntPtr.Zero)
				id_handleInProgressEvent_ILandroid_view_MotionEvent_ = JNIEnv.GetMethodID (class_ref, "handleInProgressEvent", "(ILandroid/view/MotionEvent;)V");

			try {
				// Both arguments travel as JValues, so the int is passed as-is and the event as
				// its Java handle, or null; unlike the base wrappers, this method has no
				// non-virtual branch.
				JNIEnv.CallVoidMethod (Handle, id_handleInProgressEvent_ILandroid_view_MotionEvent_, new JValue (p0), new JValue (p1));
			} finally {
			}
		}

		static IntPtr id_handleStartProgressEvent_ILandroid_view_MotionEvent_;
#pragma warning disable 0169
		// Metadata.xml XPath method reference: path="/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='BaseGestureDetector']/method[@name='handleStartProgressEvent' and count(parameter)=2 and parameter[1][@type='int'] and parameter[2][@type='android.view.MotionEvent']]"
		[Register ("handleStartProgressEvent", "(ILandroid/view/MotionEvent;)V", "GetHandleStartProgressEvent_ILandroid_view_MotionEvent_Handler")]
		#pragma warning restore 0169
		protected override unsafe void HandleStartProgressEvent (int p0, global::Android.Views.MotionEvent p1)
		{
			if (id_handleStartProgressEvent_ILandroid_view_MotionEvent_ == IntPtr.Zero)
				id_handleStartProgressEvent_ILandroid_view_MotionEvent_ = JNIEnv.GetMethodID (class_ref, "handleStartProgressEvent", "(ILandroid/view/MotionEvent;)V");

			try {
				// Invokes Java virtually in the same way as the in-progress handler, forwarding
				// the int and the event unchanged.
				JNIEnv.CallVoidMethod (Handle, id_handleStartProgressEvent_ILandroid_view_MotionEvent_, new JValue (p0), new JValue (p1));
			} finally {
			}
		}

	}

}
