/*
 * Exposes a Java two-finger rotation detector, its listener interface and a listener base class to
 * .NET through JNI. Managed calls on RotateGestureDetector and SimpleOnRotateGestureListener reach
 * Java by method IDs that are looked up on first use and cached. Each call picks a virtual call
 * when the object's runtime type is exactly the bound type, and a nonvirtual call on
 * ThresholdClass when it is a managed subclass. Java reaches managed overrides through static n_
 * methods, whose delegates are built once by the Get...Handler methods. A listener implemented in
 * Java is wrapped by IOnRotateGestureListenerInvoker, while IOnRotateGestureListenerImplementor
 * turns the three callbacks into .NET event handler calls.
 */
using System;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Java.Lang;

namespace Com.Drasavan.Android.Multitouch.Gesturedetectors
{
    // Metadata.xml XPath class reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='RotateGestureDetector']"
    [global::Android.Runtime.Register("com/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector", DoNotGenerateAcw = true)]
    public class RotateGestureDetector : global::Com.Drasavan.Android.Multitouch.Gesturedetectors.TwoFingerGestureDetector {
        /// <summary>
        /// Holds the JNI class reference for this Java class. FindClass gets it by ref so it can
        /// store the lookup result there. The `new` modifier hides the base detector's field of the
        /// same name, so this type resolves its own Java class rather than the parent's.
        /// </summary>
        internal static new IntPtr java_class_handle;
        /// <summary>
        /// Java class of the detector, used for every method and constructor ID lookup in this type
        /// and returned as ThresholdClass.
        /// </summary>
        internal static new IntPtr class_ref {
            get {
                return JNIEnv.FindClass ("com/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector", ref java_class_handle);
            }
        }

        /// <summary>
        /// The runtime compares the object's managed type with ThresholdType to decide whether a
        /// call must bypass Java virtual dispatch. ThresholdClass is the Java class used for those
        /// nonvirtual calls.
        /// </summary>
        protected override IntPtr ThresholdClass {
            get { return class_ref; }
        }

        /// <summary>
        /// Only an object whose runtime type equals this exact type takes the plain virtual JNI
        /// path in the members below. Any managed subclass takes the nonvirtual path.
        /// </summary>
        protected override global::System.Type ThresholdType {
            get { return typeof (RotateGestureDetector); }
        }

        /// <summary>
        /// Reads the Java getRotationDegreesDelta() float. For a managed subclass, the call is made
        /// nonvirtually on ThresholdClass so the Java implementation itself runs. A virtual call
        /// there could reach the subclass's Java peer, come back through n_GetRotationDegreesDelta
        /// into a managed override, and loop if that override reads base.RotationDegreesDelta.
        /// </summary>
        public virtual unsafe float RotationDegreesDelta {
            [Register ("getRotationDegreesDelta", "()F", "GetGetRotationDegreesDeltaHandler")]
            get {
                // A zero ID means the method has not been looked up yet. The ID is fetched once
                // from class_ref and reused by every later exact-type call.
                if (id_getRotationDegreesDelta == IntPtr.Zero)
                    id_getRotationDegreesDelta = JNIEnv.GetMethodID (class_ref, "getRotationDegreesDelta", "()F");
                try {
                    // The nonvirtual branch looks the method ID up on ThresholdClass at the time
                    // of the call rather than using the cached field.
                    if (((object) this).GetType () == ThresholdType)
                        return JNIEnv.CallFloatMethod  (((global::Java.Lang.Object) this).Handle, id_getRotationDegreesDelta);
                    else
                        return JNIEnv.CallNonvirtualFloatMethod  (((global::Java.Lang.Object) this).Handle, ThresholdClass, global::Android.Runtime.JNIEnv.GetMethodID (ThresholdClass, "getRotationDegreesDelta", "()F"));
                } finally {
                }
            }
        }

        /// <summary>
        /// Holds the native-callable delegate in a static field, so it is created only once and
        /// stays reachable after it has been handed out.
        /// </summary>
        static Delegate cb_getRotationDegreesDelta;
#pragma warning disable 0169
        /// <summary>
        /// Named in the property's Register attribute as the handler. It returns the delegate Java
        /// uses to call n_GetRotationDegreesDelta, creating the wrapper on the first request.
        /// </summary>
        static Delegate GetGetRotationDegreesDeltaHandler ()
        {
            if (cb_getRotationDegreesDelta == null)
                cb_getRotationDegreesDelta = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, float>) n_GetRotationDegreesDelta);
            return cb_getRotationDegreesDelta;
        }

        /// <summary>
        /// Entry point from Java. It maps the Java object to its managed peer without taking
        /// ownership of the caller's JNI reference, then reads the virtual property so a managed
        /// override is what answers.
        /// </summary>
        static float n_GetRotationDegreesDelta (IntPtr jnienv, IntPtr native__this)
        {
            global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector __this = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return __this.RotationDegreesDelta;
        }
#pragma warning restore 0169

        /// <summary>
        /// Cached JNI method ID for getRotationDegreesDelta; it stays zero until the getter first
        /// runs.
        /// </summary>
        static IntPtr id_getRotationDegreesDelta;

        /// <summary>
        /// Wraps a Java object that already exists instead of creating one. The transfer argument
        /// decides whether the wrapper takes over the given reference or leaves it to the caller.
        /// </summary>
        protected RotateGestureDetector (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
        {
        }

        /// <summary>
        /// Wraps a listener object that lives in Java, so managed code can call its three callbacks
        /// through JNI. The runtime reaches it through the type name given in the interface's
        /// Register attribute.
        /// </summary>
        [global::Android.Runtime.Register("com/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector$OnRotateGestureListener", DoNotGenerateAcw=true)]
        internal class IOnRotateGestureListenerInvoker : global::Java.Lang.Object, IOnRotateGestureListener {
            /// <summary>
            /// The listener interface's Java class. Validate is its only user, to check incoming
            /// handles; it is resolved once for the type.
            /// </summary>
            static IntPtr java_class_ref = JNIEnv.FindClass ("com/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector$OnRotateGestureListener");
            /// <summary>
            /// Returns the per-instance class_ref, which is the concrete Java class of the wrapped
            /// object and not the interface.
            /// </summary>
            protected override IntPtr ThresholdClass {
                get { return class_ref; }
            }

            protected override global::System.Type ThresholdType {
                get { return typeof (IOnRotateGestureListenerInvoker); }
            }

            /// <summary>
            /// Global reference to the wrapped object's class. This instance owns it: it is created
            /// in the constructor and released in Dispose, and all callback method IDs are looked
            /// up on it.
            /// </summary>
            IntPtr class_ref;

            /// <summary>
            /// Returns the managed object registered for a Java handle, typed as the listener
            /// interface. The `new` modifier hides the inherited static GetObject.
            /// </summary>
            public static new IOnRotateGestureListener GetObject (IntPtr handle, global::Android.Runtime.JniHandleOwnership transfer)
            {
                return global::Java.Lang.Object.GetObject<Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector.IOnRotateGestureListener> (handle, transfer);
            }

            /// <summary>
            /// Runs inside the base constructor call, so a handle whose object does not implement
            /// the Java listener interface throws InvalidCastException before the wrapper takes
            /// over that handle. The message names the object's actual Java class.
            /// </summary>
            static IntPtr Validate (IntPtr handle)
            {
                if (!JNIEnv.IsInstanceOf (handle, java_class_ref))
                    throw new InvalidCastException (  string.Format ("Unable to convert instance of type '{0}' to type '{1}'.", 
                            JNIEnv.GetClassNameFromInstance (handle), "com.drasavan.android.multitouch.gesturedetectors.RotateGestureDetector.OnRotateGestureListener"));
                return handle;
            }

            /// <summary>
            /// Deletes the class global reference before the base dispose, then zeroes the field,
            /// so a second Dispose skips the delete instead of freeing the same reference twice.
            /// </summary>
            protected override void Dispose (bool disposing)
            {
                if (this.class_ref != IntPtr.Zero)
                    JNIEnv.DeleteGlobalRef (this.class_ref);
                this.class_ref = IntPtr.Zero;
                base.Dispose (disposing);
            }

            /// <summary>
            /// Validate(handle) runs before the base constructor. By the time this body runs,
            /// Handle is a checked listener object.
            /// </summary>
            public IOnRotateGestureListenerInvoker (IntPtr handle, JniHandleOwnership transfer) : base (Validate (handle), transfer)
            {
                // GetObjectClass returns only a local reference, valid in the current JNI frame.
                // It is promoted to a global reference so later callback calls can still use it,
                // and the local one is freed at once so it does not take up a local-reference
                // slot.
                IntPtr local_ref = JNIEnv.GetObjectClass (((global::Java.Lang.Object) this).Handle);
                this.class_ref = JNIEnv.NewGlobalRef (local_ref);
                JNIEnv.DeleteLocalRef (local_ref);
            }

            /// <summary>
            /// Per-instance method ID for onRotate, since it is looked up on this object's own
            /// class_ref. It stays zero until OnRotate is first called.
            /// </summary>
            IntPtr id_onRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_;
            // Metadata.xml XPath method reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='RotateGestureDetector.OnRotateGestureListener']/method[@name='onRotate' and count(parameter)=1 and parameter[1][@type='com.drasavan.android.multitouch.gesturedetectors.RotateGestureDetector']]"
            public bool OnRotate (global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0)
            {
                // Looks the ID up on the concrete class with the Java signature taking a
                // RotateGestureDetector and returning boolean.
                if (id_onRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ == IntPtr.Zero)
                    id_onRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ = JNIEnv.GetMethodID (class_ref, "onRotate", "(Lcom/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector;)Z");

                // Creates a local JNI reference for the detector argument. It is deleted in the
                // finally block, so it is released even when the Java call throws.
                IntPtr native_p0 = JNIEnv.ToLocalJniHandle (p0);
                try {

                    // Passes the single argument as one JValue and returns the Java listener's
                    // boolean result unchanged.
                    return JNIEnv.CallBooleanMethod (Handle, id_onRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_, new JValue (native_p0));
                } finally {
                JNIEnv.DeleteLocalRef (native_p0);
                }
            }
            /// <summary>
            /// Static delegate cache for the onRotate native entry point, created once on the first
            /// request.
            /// </summary>
            static Delegate cb_onRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_;
#pragma warning disable 0169
            /// <summary>
            /// The interface's Register attribute names this handler, so a managed class
            /// implementing the listener gets Java's onRotate routed to n_OnRotate....
            /// </summary>
            static Delegate GetOnRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_Handler ()
            {
                if (cb_onRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ == null)
                    cb_onRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr, bool>) n_OnRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_);
                return cb_onRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_;
            }

            /// <summary>
            /// Called from Java on a managed listener. It resolves both the listener and the
            /// detector argument to managed objects without taking ownership of either JNI
            /// reference, calls OnRotate, and hands its boolean back to Java.
            /// </summary>
            static bool n_OnRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
            {
                global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector.IOnRotateGestureListener __this = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector.IOnRotateGestureListener> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
                global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0 = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector> (native_p0, JniHandleOwnership.DoNotTransfer);
                bool __ret = __this.OnRotate (p0);
                return __ret;
            }
#pragma warning restore 0169

            /// <summary>
            /// Per-instance method ID for onRotateBegin, zero until OnRotateBegin first runs.
            /// </summary>
            IntPtr id_onRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_;
            // Metadata.xml XPath method reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='RotateGestureDetector.OnRotateGestureListener']/method[@name='onRotateBegin' and count(parameter)=1 and parameter[1][@type='com.drasavan.android.multitouch.gesturedetectors.RotateGestureDetector']]"
            public bool OnRotateBegin (global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0)
            {
                // Resolved on the wrapped object's class with the boolean-returning signature,
                // like onRotate.
                if (id_onRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ == IntPtr.Zero)
                    id_onRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ = JNIEnv.GetMethodID (class_ref, "onRotateBegin", "(Lcom/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector;)Z");

                // The detector's local reference lives only for this call and is freed in the
                // finally block.
                IntPtr native_p0 = JNIEnv.ToLocalJniHandle (p0);
                try {

                    // Returns the Java listener's answer for the start of a rotation.
                    return JNIEnv.CallBooleanMethod (Handle, id_onRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_, new JValue (native_p0));
                } finally {
                JNIEnv.DeleteLocalRef (native_p0);
                }
            }
            /// <summary>
            /// Delegate cache for the onRotateBegin native entry point.
            /// </summary>
            static Delegate cb_onRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_;
#pragma warning disable 0169
            /// <summary>
            /// Creates the onRotateBegin wrapper on the first request and returns the cached one
            /// after that.
            /// </summary>
            static Delegate GetOnRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_Handler ()
            {
                if (cb_onRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ == null)
                    cb_onRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr, bool>) n_OnRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_);
                return cb_onRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_;
            }

            /// <summary>
            /// Java-to-managed path for onRotateBegin. It resolves both objects without ownership
            /// transfer and returns the managed listener's boolean.
            /// </summary>
            static bool n_OnRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
            {
                global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector.IOnRotateGestureListener __this = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector.IOnRotateGestureListener> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
                global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0 = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector> (native_p0, JniHandleOwnership.DoNotTransfer);
                bool __ret = __this.OnRotateBegin (p0);
                return __ret;
            }
#pragma warning restore 0169

            /// <summary>
            /// Per-instance method ID for onRotateEnd, whose Java signature returns void.
            /// </summary>
            IntPtr id_onRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_;
            // Metadata.xml XPath method reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='RotateGestureDetector.OnRotateGestureListener']/method[@name='onRotateEnd' and count(parameter)=1 and parameter[1][@type='com.drasavan.android.multitouch.gesturedetectors.RotateGestureDetector']]"
            public unsafe void OnRotateEnd (global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0)
            {
                // The signature ends in V, so the call below uses CallVoidMethod and nothing is
                // returned.
                if (id_onRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ == IntPtr.Zero)
                    id_onRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ = JNIEnv.GetMethodID (class_ref, "onRotateEnd", "(Lcom/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector;)V");

                // Local reference for the detector argument, freed in the finally block whether or
                // not the call succeeds.
                IntPtr native_p0 = JNIEnv.ToLocalJniHandle (p0);
                try {
                    // The argument array is stack-allocated, so it is valid only until this method
                    // returns. That is long enough because the JNI call completes before the
                    // finally block runs.
                    JValue* __args = stackalloc JValue [1];
                    __args [0] = new JValue (native_p0);
                        // Invokes the listener virtually through the wrapped object's handle, so
                        // the Java object's own override runs.
                        JNIEnv.CallVoidMethod (Handle, id_onRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_, __args);
                } finally {
                JNIEnv.DeleteLocalRef (native_p0);
                }
            }
            /// <summary>
            /// Delegate cache for onRotateEnd. It is an Action because the callback returns
            /// nothing.
            /// </summary>
            static Delegate cb_onRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_;
#pragma warning disable 0169
            /// <summary>
            /// Builds the void-returning native wrapper once and returns it on every later request.
            /// </summary>
            static Delegate GetOnRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_Handler ()
            {
                // The Action<IntPtr, IntPtr, IntPtr> shape matches the JNI environment, the target
                // object and the single detector argument.
                if (cb_onRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ == null)
                    cb_onRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, IntPtr>) n_OnRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_);
                return cb_onRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_;
            }

            /// <summary>
            /// Java-to-managed path for onRotateEnd. It resolves both objects without taking
            /// ownership and calls the managed listener.
            /// </summary>
            static void n_OnRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
            {
                global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector.IOnRotateGestureListener __this = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector.IOnRotateGestureListener> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
                global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0 = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector> (native_p0, JniHandleOwnership.DoNotTransfer);
                __this.OnRotateEnd (p0);
            }
#pragma warning restore 0169

        }

        // Metadata.xml XPath method reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='RotateGestureDetector']/method[@name='handleInProgressEvent' and count(parameter)=2 and parameter[1][@type='int'] and parameter[2][@type='android.view.MotionEvent']]"
        [Register ("handleInProgressEvent", "(ILandroid/view/MotionEvent;)V", "GetHandleInProgressEvent_ILandroid_view_MotionEvent_Handler")]
        protected virtual unsafe void HandleInProgressEvent (int p0, global::Android.Views.MotionEvent p1)
        {
            // Forwards to Java handleInProgressEvent(int, MotionEvent). The method ID is looked up
            // once on class_ref and cached.
            if (id_handleInProgressEvent_ILandroid_view_MotionEvent_ == IntPtr.Zero)
                id_handleInProgressEvent_ILandroid_view_MotionEvent_ = JNIEnv.GetMethodID (class_ref, "handleInProgressEvent", "(ILandroid/view/MotionEvent;)V");
            // Only the MotionEvent needs a JNI reference. The int argument is passed by value in
            // the JValue array.
            IntPtr native_p1 = JNIEnv.ToLocalJniHandle (p1);
            try {
                // The argument order must follow the Java signature
                // "(ILandroid/view/MotionEvent;)": the int goes in slot 0 and the event in slot 1.
                JValue* __args = stackalloc JValue [2];
                __args [0] = new JValue (p0);
                __args [1] = new JValue (native_p1);
                // An exact RotateGestureDetector uses a virtual call. A managed subclass calls the
                // Java implementation nonvirtually, so a managed override that calls base does not
                // come back to itself.
                if (((object) this).GetType () == ThresholdType)
                    JNIEnv.CallVoidMethod  (((global::Java.Lang.Object) this).Handle, id_handleInProgressEvent_ILandroid_view_MotionEvent_, __args);
                else
                    JNIEnv.CallNonvirtualVoidMethod  (((global::Java.Lang.Object) this).Handle, ThresholdClass, global::Android.Runtime.JNIEnv.GetMethodID (ThresholdClass, "handleInProgressEvent", "(ILandroid/view/MotionEvent;)V"), __args);
            } finally {
            // Frees the MotionEvent local reference even if the Java method throws.
            JNIEnv.DeleteLocalRef (native_p1);
            }
        }

        /// <summary>
        /// Static cache for the handleInProgressEvent native entry delegate.
        /// </summary>
        static Delegate cb_handleInProgressEvent_ILandroid_view_MotionEvent_;
#pragma warning disable 0169
        /// <summary>
        /// Named in the method's Register attribute. It lets a managed override of
        /// HandleInProgressEvent be reached from Java.
        /// </summary>
        static Delegate GetHandleInProgressEvent_ILandroid_view_MotionEvent_Handler ()
        {
            // The Action<IntPtr, IntPtr, int, IntPtr> shape matches the JNI environment, the
            // target, the int and the MotionEvent reference.
            if (cb_handleInProgressEvent_ILandroid_view_MotionEvent_ == null)
                cb_handleInProgressEvent_ILandroid_view_MotionEvent_ = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, int, IntPtr>) n_HandleInProgressEvent_ILandroid_view_MotionEvent_);
            return cb_handleInProgressEvent_ILandroid_view_MotionEvent_;
        }

        /// <summary>
        /// Called from Java. It maps the detector and the MotionEvent to managed objects without
        /// ownership transfer and calls the virtual method, so an override receives the event.
        /// </summary>
        static void n_HandleInProgressEvent_ILandroid_view_MotionEvent_ (IntPtr jnienv, IntPtr native__this, int p0, IntPtr native_p1)
        {
            global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector __this = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            global::Android.Views.MotionEvent p1 = global::Java.Lang.Object.GetObject<global::Android.Views.MotionEvent> (native_p1, JniHandleOwnership.DoNotTransfer);
            __this.HandleInProgressEvent (p0, p1);
        }
#pragma warning restore 0169

        /// <summary>
        /// Cached method ID for handleInProgressEvent; zero until the first call.
        /// </summary>
        static IntPtr id_handleInProgressEvent_ILandroid_view_MotionEvent_;
        // Metadata.xml XPath method reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='RotateGestureDetector']/method[@name='handleStartProgressEvent' and count(parameter)=2 and parameter[1][@type='int'] and parameter[2][@type='android.view.MotionEvent']]"
        [Register ("handleStartProgressEvent", "(ILandroid/view/MotionEvent;)V", "GetHandleStartProgressEvent_ILandroid_view_MotionEvent_Handler")]
        protected virtual unsafe void HandleStartProgressEvent (int p0, global::Android.Views.MotionEvent p1)
        {
            // Forwards to Java handleStartProgressEvent(int, MotionEvent), with its method ID
            // looked up once and cached.
            if (id_handleStartProgressEvent_ILandroid_view_MotionEvent_ == IntPtr.Zero)
                id_handleStartProgressEvent_ILandroid_view_MotionEvent_ = JNIEnv.GetMethodID (class_ref, "handleStartProgressEvent", "(ILandroid/view/MotionEvent;)V");
            // Local reference for the MotionEvent. The int needs none.
            IntPtr native_p1 = JNIEnv.ToLocalJniHandle (p1);
            try {
                // Slot 0 holds the int and slot 1 the event, matching the JNI signature.
                JValue* __args = stackalloc JValue [2];
                __args [0] = new JValue (p0);
                __args [1] = new JValue (native_p1);
                // Same exact-type check as the other forwarding members, deciding between virtual
                // and nonvirtual dispatch.
                if (((object) this).GetType () == ThresholdType)
                    JNIEnv.CallVoidMethod  (((global::Java.Lang.Object) this).Handle, id_handleStartProgressEvent_ILandroid_view_MotionEvent_, __args);
                else
                    JNIEnv.CallNonvirtualVoidMethod  (((global::Java.Lang.Object) this).Handle, ThresholdClass, global::Android.Runtime.JNIEnv.GetMethodID (ThresholdClass, "handleStartProgressEvent", "(ILandroid/view/MotionEvent;)V"), __args);
            } finally {
            // Releases the event's local reference even when the call fails.
            JNIEnv.DeleteLocalRef (native_p1);
            }
        }

        /// <summary>
        /// Static cache for the handleStartProgressEvent native entry delegate.
        /// </summary>
        static Delegate cb_handleStartProgressEvent_ILandroid_view_MotionEvent_;
#pragma warning disable 0169
        /// <summary>
        /// Returns the wrapper that routes Java's handleStartProgressEvent to a managed override.
        /// </summary>
        static Delegate GetHandleStartProgressEvent_ILandroid_view_MotionEvent_Handler ()
        {
            // Created on the first request only; later requests reuse the same delegate.
            if (cb_handleStartProgressEvent_ILandroid_view_MotionEvent_ == null)
                cb_handleStartProgressEvent_ILandroid_view_MotionEvent_ = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, int, IntPtr>) n_HandleStartProgressEvent_ILandroid_view_MotionEvent_);
            return cb_handleStartProgressEvent_ILandroid_view_MotionEvent_;
        }

        /// <summary>
        /// Called from Java. It resolves the detector and the event without taking ownership, then
        /// dispatches to the virtual managed method.
        /// </summary>
        static void n_HandleStartProgressEvent_ILandroid_view_MotionEvent_ (IntPtr jnienv, IntPtr native__this, int p0, IntPtr native_p1)
        {
            global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector __this = global::Java.Lang.Object.GetObject<global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            global::Android.Views.MotionEvent p1 = global::Java.Lang.Object.GetObject<global::Android.Views.MotionEvent> (native_p1, JniHandleOwnership.DoNotTransfer);
            __this.HandleStartProgressEvent (p0, p1);
        }
#pragma warning restore 0169

        /// <summary>
        /// Cached method ID for handleStartProgressEvent.
        /// </summary>
        static IntPtr id_handleStartProgressEvent_ILandroid_view_MotionEvent_;
        /// <summary>
        /// Cached ID of the Java constructor taking a Context and a listener. It is used only when
        /// the exact RotateGestureDetector type is being built.
        /// </summary>
        static IntPtr id_ctor_Landroid_content_Context_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_OnRotateGestureListener_;
        // Metadata.xml XPath constructor reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='RotateGestureDetector']/constructor[@name='RotateGestureDetector' and count(parameter)=2 and parameter[1][@type='android.content.Context'] and parameter[2][@type='com.drasavan.android.multitouch.gesturedetectors.RotateGestureDetector.OnRotateGestureListener']]"
        [Register (".ctor", "(Landroid/content/Context;Lcom/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector$OnRotateGestureListener;)V", "")]
        public unsafe RotateGestureDetector (global::Android.Content.Context p0, global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector.IOnRotateGestureListener p1) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
        {
            // If a handle is already set, the Java object already exists, and creating it again
            // would make a second peer.
            if (((global::Java.Lang.Object) this).Handle != IntPtr.Zero)
                return;

            // Creation is split into StartCreateInstance, which allocates the Java object, and
            // FinishCreateInstance, which runs its constructor. The handle is set in between, so
            // this managed object is already linked to it while the Java constructor runs.
            try {
                JValue* __args = stackalloc JValue [2];
                // Each JValue takes the Java handle of the Context and of the listener, in the
                // order of the constructor signature.
                __args [0] = new JValue (p0);
                __args [1] = new JValue (p1);
                // A managed subclass must be created as its own Java peer class, so allocation
                // goes by the managed type and the same constructor signature, not by class_ref.
                if (((object) this).GetType () != typeof (RotateGestureDetector)) {
                    // TransferLocalRef lets the wrapper take over the new local reference rather
                    // than leaving it for the caller to delete.
                    SetHandle (
                        global::Android.Runtime.JNIEnv.StartCreateInstance (((object) this).GetType (), "(Landroid/content/Context;Lcom/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector$OnRotateGestureListener;)V", __args),
                        JniHandleOwnership.TransferLocalRef);
                    // Runs the Java constructor with the same two arguments on the object just
                    // allocated, then returns so the exact-type path below is skipped.
                    global::Android.Runtime.JNIEnv.FinishCreateInstance (((global::Java.Lang.Object) this).Handle, "(Landroid/content/Context;Lcom/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector$OnRotateGestureListener;)V", __args);
                    return;
                }

                // Exact-type path: the constructor ID is looked up once on class_ref and reused.
                if (id_ctor_Landroid_content_Context_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_OnRotateGestureListener_ == IntPtr.Zero)
                    id_ctor_Landroid_content_Context_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_OnRotateGestureListener_ = JNIEnv.GetMethodID (class_ref, "<init>", "(Landroid/content/Context;Lcom/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector$OnRotateGestureListener;)V");
                // Allocates the plain Java detector and makes this wrapper the owner of its
                // reference.
                SetHandle (
                    global::Android.Runtime.JNIEnv.StartCreateInstance (class_ref, id_ctor_Landroid_content_Context_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_OnRotateGestureListener_, __args),
                    JniHandleOwnership.TransferLocalRef);
                // Invokes the Java constructor through the cached ID, completing the two-step
                // creation.
                JNIEnv.FinishCreateInstance (((global::Java.Lang.Object) this).Handle, class_ref, id_ctor_Landroid_content_Context_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_OnRotateGestureListener_, __args);
            } finally {
            }
        }

        // Metadata.xml XPath class reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='RotateGestureDetector.OnRotateGestureListener']"
        [global::Android.Runtime.Register ("com/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector$OnRotateGestureListener", "", "Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector/IOnRotateGestureListenerInvoker")]
        public interface IOnRotateGestureListener : global::Android.Runtime.IJavaObject, IDisposable {
            // Metadata.xml XPath method reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='RotateGestureDetector.OnRotateGestureListener']/method[@name='onRotate' and count(parameter)=1 and parameter[1][@type='com.drasavan.android.multitouch.gesturedetectors.RotateGestureDetector']]"
            [Register ("onRotate", "(Lcom/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector;)Z", "GetOnRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_Handler:Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector/IOnRotateGestureListenerInvoker, MapBoxSDK")]
            bool OnRotate (global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0);

            // Metadata.xml XPath method reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='RotateGestureDetector.OnRotateGestureListener']/method[@name='onRotateBegin' and count(parameter)=1 and parameter[1][@type='com.drasavan.android.multitouch.gesturedetectors.RotateGestureDetector']]"
            [Register ("onRotateBegin", "(Lcom/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector;)Z", "GetOnRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_Handler:Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector/IOnRotateGestureListenerInvoker, MapBoxSDK")]
            bool OnRotateBegin (global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0);

            // Metadata.xml XPath method reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='RotateGestureDetector.OnRotateGestureListener']/method[@name='onRotateEnd' and count(parameter)=1 and parameter[1][@type='com.drasavan.android.multitouch.gesturedetectors.RotateGestureDetector']]"
            [Register ("onRotateEnd", "(Lcom/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector;)V", "GetOnRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_Handler:Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector/IOnRotateGestureListenerInvoker, MapBoxSDK")]
            void OnRotateEnd (global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0);

        }

        /// <summary>
        /// Event data for the rotate callback. It carries the detector and a Handled flag that the
        /// Implementor returns to Java as onRotate's result.
        /// </summary>
        public class RotateEventArgs : global::System.EventArgs {
            /// <summary>
            /// The Implementor passes true for handled, so the Java side gets true unless a handler
            /// sets Handled to false.
            /// </summary>
            public RotateEventArgs (bool handled, global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0)
            {
                this.handled = handled;
                this.p0 = p0;
            }
            bool handled;
            /// <summary>
            /// Writable so a handler can change the result that goes back to Java.
            /// </summary>
            public bool Handled {
                get { return handled; }
                set { handled = value; }
            }

            global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0;
            /// <summary>
            /// The detector that raised the callback, fixed at construction.
            /// </summary>
            public global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector P0 {
                get { return p0; }
            }
        }

        /// <summary>
        /// Event data for the rotation-start callback. Its Handled value becomes the boolean that
        /// onRotateBegin returns to Java.
        /// </summary>
        public class RotateBeginEventArgs : global::System.EventArgs {
            /// <summary>
            /// Constructed by the Implementor with handled set to true.
            /// </summary>
            public RotateBeginEventArgs (bool handled, global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0)
            {
                this.handled = handled;
                this.p0 = p0;
            }
            bool handled;
            /// <summary>
            /// A handler sets this to false to make onRotateBegin return false.
            /// </summary>
            public bool Handled {
                get { return handled; }
                set { handled = value; }
            }

            global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0;
            /// <summary>
            /// The detector whose rotation is starting.
            /// </summary>
            public global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector P0 {
                get { return p0; }
            }
        }

        /// <summary>
        /// Event data for the end callback. It has no Handled flag because onRotateEnd returns
        /// nothing to Java.
        /// </summary>
        public class RotateEndEventArgs : global::System.EventArgs {
            /// <summary>
            /// Takes only the detector, since there is no result to carry back.
            /// </summary>
            public RotateEndEventArgs (global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0)
            {
                this.p0 = p0;
            }

            global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0;
            /// <summary>
            /// The detector whose rotation ended.
            /// </summary>
            public global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector P0 {
                get { return p0; }
            }
        }

        /// <summary>
        /// A listener backed by a Java class registered under its own name. Each callback raises
        /// the matching delegate field with the stored sender, so .NET code can take part through
        /// event handlers instead of implementing the interface itself.
        /// </summary>
        [global::Android.Runtime.Register ("mono/com/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector_OnRotateGestureListenerImplementor")]
        internal sealed class IOnRotateGestureListenerImplementor : global::Java.Lang.Object, IOnRotateGestureListener {

			/// <summary>
			/// The object handed to every handler as its sender argument. It is set once in the
			/// constructor.
			/// </summary>
			object sender;

			/// <summary>
			/// Creates the Java instance of the implementor class through its no-argument
			/// constructor before the body runs, so Handle is valid when sender is stored.
			/// </summary>
			public IOnRotateGestureListenerImplementor (object sender)
				: base (
					global::Android.Runtime.JNIEnv.StartCreateInstance ("mono/com/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector_OnRotateGestureListenerImplementor", "()V"),
					JniHandleOwnership.TransferLocalRef)
			{
				// Runs the no-argument Java constructor on the object allocated in the base call.
				global::Android.Runtime.JNIEnv.FinishCreateInstance (((global::Java.Lang.Object) this).Handle, "()V");
				this.sender = sender;
			}

			/// <summary>
			/// Returns false when no handler is attached. Otherwise it returns the Handled value
			/// left after all handlers ran, starting from true. For example, with two handlers
			/// where the second sets Handled = false, onRotate returns false.
			/// </summary>
			public bool OnRotate (global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0)
			{
				// Copies the delegate into a local first, so a handler removed between the null
				// check and the call cannot cause a null invocation.
				var __h = OnRotateHandler;
				if (__h == null)
					return default (bool);
				// One shared args object is passed to every handler in the delegate chain, so the
				// last handler to write Handled decides the result.
				var __e = new RotateGestureDetector.RotateEventArgs (true, p0);
				__h (sender, __e);
				return __e.Handled;
			}

			/// <summary>
			/// Same rule for the start of a rotation: false with no handlers, otherwise the final
			/// Handled value, which starts at true.
			/// </summary>
			public bool OnRotateBegin (global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0)
			{
				// Reads the field once into a local, so the check and the call both use the same
				// delegate.
				var __h = OnRotateBeginHandler;
				if (__h == null)
					return default (bool);
				// Every attached handler receives this one args instance.
				var __e = new RotateGestureDetector.RotateBeginEventArgs (true, p0);
				__h (sender, __e);
				return __e.Handled;
			}

			/// <summary>
			/// Raises the end event only if a handler is attached. With none, the callback does
			/// nothing.
			/// </summary>
			public void OnRotateEnd (global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0)
			{
				// Local copy so the null check and the invocation see the same delegate.
				var __h = OnRotateEndHandler;
				if (__h != null)
					__h (sender, new RotateGestureDetector.RotateEndEventArgs (p0));
			}

			/// <summary>
			/// True only when none of the three handler fields holds a delegate. It becomes false
			/// as soon as any one callback has a subscriber.
			/// </summary>
			internal static bool __IsEmpty (IOnRotateGestureListenerImplementor value)
			{
				return value.OnRotateHandler == null &&
					value.OnRotateBeginHandler == null &&
					value.OnRotateEndHandler == null 
					? true : false;
			}

			/// <summary>
			/// Public delegate fields. Adding handlers with += builds a multicast chain that the
			/// matching callback invokes in order.
			/// </summary>
			public EventHandler<RotateEventArgs> OnRotateHandler;
			/// <summary>
			/// Read only by OnRotateBegin and __IsEmpty.
			/// </summary>
			public EventHandler<RotateBeginEventArgs> OnRotateBeginHandler;
			/// <summary>
			/// Read only by OnRotateEnd and __IsEmpty.
			/// </summary>
			public EventHandler<RotateEndEventArgs> OnRotateEndHandler;
		}

        // Metadata.xml XPath class reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='RotateGestureDetector.SimpleOnRotateGestureListener']"
        [global::Android.Runtime.Register ("com/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector$SimpleOnRotateGestureListener", DoNotGenerateAcw=true)]
        public class SimpleOnRotateGestureListener : global::Java.Lang.Object, global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector.IOnRotateGestureListener {
            /// <summary>
            /// Holds this class's own JNI class reference. The `new` modifier hides the inherited
            /// field of the same name.
            /// </summary>
            internal static new IntPtr java_class_handle;
            /// <summary>
            /// Java class of the listener base class, used for its constructor and callback method
            /// ID lookups.
            /// </summary>
            internal static new IntPtr class_ref {
                get {
                    return JNIEnv.FindClass ("com/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector$SimpleOnRotateGestureListener", ref java_class_handle);
                }
            }

            /// <summary>
            /// Nonvirtual calls made for managed subclasses target this Java class.
            /// </summary>
            protected override IntPtr ThresholdClass {
                get { return class_ref; }
            }

            /// <summary>
            /// Objects of exactly this type use virtual calls. Subclasses use nonvirtual ones.
            /// </summary>
            protected override global::System.Type ThresholdType {
                get { return typeof (SimpleOnRotateGestureListener); }
            }

            /// <summary>
            /// Wraps an existing Java listener object, with the transfer argument deciding
            /// reference ownership.
            /// </summary>
            protected SimpleOnRotateGestureListener (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
            {
            }

            /// <summary>
            /// Cached ID of the Java no-argument constructor. It is used only when the exact type
            /// is created.
            /// </summary>
            static IntPtr id_ctor;
            // Metadata.xml XPath constructor reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='RotateGestureDetector.SimpleOnRotateGestureListener']/constructor[@name='RotateGestureDetector.SimpleOnRotateGestureListener' and count(parameter)=0]"
            [Register (".ctor", "()V", "")]
            public SimpleOnRotateGestureListener () : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
            {
                // Skips creation if a Java object is already attached.
                if (Handle != IntPtr.Zero)
                    return;

                try {
                    // A managed subclass is allocated as its own Java peer type, then its
                    // no-argument constructor runs, and the exact-type path is skipped.
                    if (GetType () != typeof (SimpleOnRotateGestureListener)) {
                        SetHandle (
                            global::Android.Runtime.JNIEnv.StartCreateInstance (GetType (), "()V"),
                            JniHandleOwnership.TransferLocalRef);
                        JNIEnv.FinishCreateInstance (Handle, "()V");
                        return;
                    }

                    // Exact type: the constructor ID is fetched once from class_ref.
                    if (id_ctor == IntPtr.Zero)
                        id_ctor = JNIEnv.GetMethodID (class_ref, "<init>", "()V");
                    // Allocates the Java object and hands ownership of the new local reference to
                    // this wrapper.
                    SetHandle (
                        global::Android.Runtime.JNIEnv.StartCreateInstance (class_ref, id_ctor),
                        JniHandleOwnership.TransferLocalRef);
                    // Runs the Java constructor on the allocated object, completing creation.
                    JNIEnv.FinishCreateInstance (Handle, class_ref, id_ctor);
                } finally {
                }
            }

            // Metadata.xml XPath method reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='RotateGestureDetector.SimpleOnRotateGestureListener']/method[@name='onRotate' and count(parameter)=1 and parameter[1][@type='com.drasavan.android.multitouch.gesturedetectors.RotateGestureDetector']]"
            [Register ("onRotate", "(Lcom/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector;)Z", "GetOnRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_Handler")]
            public virtual unsafe bool OnRotate (global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0)
            {
                // The virtual method IDs are static here and looked up on class_ref, the same
                // class ThresholdClass returns. The nonvirtual branch can therefore reuse the
                // cached ID.
                if (id_onRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ == IntPtr.Zero)
                    id_onRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ = JNIEnv.GetMethodID (class_ref, "onRotate", "(Lcom/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector;)Z");

				// Local reference for the detector argument, released in the finally block.
				IntPtr native_p0 = JNIEnv.ToLocalJniHandle (p0);
				try {
					// An exact type dispatches virtually. A subclass calls the Java class's own
					// onRotate directly, so a managed override calling base does not loop back.
					if (GetType () == ThresholdType)
						return JNIEnv.CallBooleanMethod  (Handle, id_onRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_, new JValue (native_p0));
					else
						return JNIEnv.CallNonvirtualBooleanMethod  (Handle, ThresholdClass, id_onRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_, new JValue (native_p0));
				} finally {
					JNIEnv.DeleteLocalRef (native_p0);
				}
            }

            /// <summary>
            /// Delegate cache for the native entry that Java uses to reach a managed OnRotate
            /// override.
            /// </summary>
            static Delegate cb_onRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_;
#pragma warning disable 0169
            /// <summary>
            /// Named in the method's Register attribute. It builds the wrapper on the first
            /// request.
            /// </summary>
            static Delegate GetOnRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_Handler ()
            {
                if (cb_onRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ == null)
                    cb_onRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr, bool>) n_OnRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_);
                return cb_onRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_;
            }

            /// <summary>
            /// Called from Java. It resolves the listener and the detector without taking ownership
            /// and returns the virtual OnRotate result.
            /// </summary>
            static bool n_OnRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
            {
                global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector.SimpleOnRotateGestureListener __this = global::Java.Lang.Object.GetObject<Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector.SimpleOnRotateGestureListener> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
                global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0 = global::Java.Lang.Object.GetObject<Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector> (native_p0, JniHandleOwnership.DoNotTransfer);
                bool __ret = __this.OnRotate (p0);
                return __ret;
            }
#pragma warning restore 0169

            /// <summary>
            /// Cached onRotate method ID, shared by every instance of this class.
            /// </summary>
            static IntPtr id_onRotate_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_;
            // Metadata.xml XPath method reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='RotateGestureDetector.SimpleOnRotateGestureListener']/method[@name='onRotateBegin' and count(parameter)=1 and parameter[1][@type='com.drasavan.android.multitouch.gesturedetectors.RotateGestureDetector']]"
            [Register ("onRotateBegin", "(Lcom/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector;)Z", "GetOnRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_Handler")]
            public virtual unsafe bool OnRotateBegin (global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0)
            {
                // Looked up once on class_ref with the boolean-returning signature.
                if (id_onRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ == IntPtr.Zero)
                    id_onRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ = JNIEnv.GetMethodID (class_ref, "onRotateBegin", "(Lcom/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector;)Z");

				// Local reference for the detector, freed even if the call throws.
				IntPtr native_p0 = JNIEnv.ToLocalJniHandle (p0);
				try {
					// Chooses virtual or nonvirtual dispatch, as OnRotate does.
					if (GetType () == ThresholdType)
						return JNIEnv.CallBooleanMethod  (Handle, id_onRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_, new JValue (native_p0));
					else
						return JNIEnv.CallNonvirtualBooleanMethod  (Handle, ThresholdClass, id_onRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_, new JValue (native_p0));
				} finally {
					JNIEnv.DeleteLocalRef (native_p0);
				}
            }

            /// <summary>
            /// Delegate cache for the onRotateBegin native entry.
            /// </summary>
            static Delegate cb_onRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_;
#pragma warning disable 0169
            /// <summary>
            /// Returns the wrapper that routes Java's onRotateBegin to a managed override.
            /// </summary>
            static Delegate GetOnRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_Handler ()
            {
                if (cb_onRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ == null)
                    cb_onRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr, bool>) n_OnRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_);
                return cb_onRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_;
            }

            /// <summary>
            /// Resolves both objects without ownership transfer and returns the managed
            /// OnRotateBegin result to Java.
            /// </summary>
            static bool n_OnRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
            {
                global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector.SimpleOnRotateGestureListener __this = global::Java.Lang.Object.GetObject<Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector.SimpleOnRotateGestureListener> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
                global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0 = global::Java.Lang.Object.GetObject<Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector> (native_p0, JniHandleOwnership.DoNotTransfer);
                bool __ret = __this.OnRotateBegin (p0);
                return __ret;
            }
#pragma warning restore 0169

            /// <summary>
            /// Cached onRotateBegin method ID.
            /// </summary>
            static IntPtr id_onRotateBegin_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_;
            // Metadata.xml XPath method reference: path="/api/package[@name='com.drasavan.android.multitouch.gesturedetectors']/class[@name='RotateGestureDetector.SimpleOnRotateGestureListener']/method[@name='onRotateEnd' and count(parameter)=1 and parameter[1][@type='com.drasavan.android.multitouch.gesturedetectors.RotateGestureDetector']]"
            [Register ("onRotateEnd", "(Lcom/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector;)V", "GetOnRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_Handler")]
            public virtual unsafe void OnRotateEnd (global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0)
            {
                // Looked up once with the void-returning signature.
                if (id_onRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ == IntPtr.Zero)
                    id_onRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ = JNIEnv.GetMethodID (class_ref, "onRotateEnd", "(Lcom/drasavan/android/multitouch/gesturedetectors/RotateGestureDetector;)V");

				// Local reference for the detector, released in the finally block.
				IntPtr native_p0 = JNIEnv.ToLocalJniHandle (p0);
				try {
					// One-element stack array, valid only during this call. That is enough for the
					// synchronous JNI invocation.
					JValue* __args = stackalloc JValue [1];
					__args [0] = new JValue (native_p0);
					// An exact type calls virtually. A subclass calls the Java onRotateEnd
					// nonvirtually through the cached ID.
					if (GetType () == ThresholdType)
						JNIEnv.CallVoidMethod  (Handle, id_onRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_, __args);
					else
						JNIEnv.CallNonvirtualVoidMethod  (Handle, ThresholdClass, id_onRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_, __args);
				} finally {
					JNIEnv.DeleteLocalRef (native_p0);
				}
            }

            /// <summary>
            /// Delegate cache for the onRotateEnd native entry.
            /// </summary>
            static Delegate cb_onRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_;
#pragma warning disable 0169
            /// <summary>
            /// Builds the void-returning wrapper once and returns it on later requests.
            /// </summary>
            static Delegate GetOnRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_Handler ()
            {
                if (cb_onRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ == null)
                    cb_onRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, IntPtr>) n_OnRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_);
                return cb_onRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_;
            }

            /// <summary>
            /// Called from Java. It maps both references to managed objects without taking
            /// ownership and calls the virtual OnRotateEnd.
            /// </summary>
            static void n_OnRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
            {
                global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector.SimpleOnRotateGestureListener __this = global::Java.Lang.Object.GetObject<Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector.SimpleOnRotateGestureListener> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
                global::Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector p0 = global::Java.Lang.Object.GetObject<Com.Drasavan.Android.Multitouch.Gesturedetectors.RotateGestureDetector> (native_p0, JniHandleOwnership.DoNotTransfer);
                __this.OnRotateEnd (p0);
            }
#pragma warning restore 0169

            /// <summary>
            /// Cached onRotateEnd method ID, zero until the first call.
            /// </summary>
            static IntPtr id_onRotateEnd_Lcom_drasavan_android_multitouch_gesturedetectors_RotateGestureDetector_;
        }

    }
}
