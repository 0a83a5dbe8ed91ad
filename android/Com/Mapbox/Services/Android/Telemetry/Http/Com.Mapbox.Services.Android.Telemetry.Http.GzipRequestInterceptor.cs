/*
 * Lets .NET code create a Java OkHttp request interceptor and call its intercept method through
 * JNI. The managed object holds a handle to its Java peer. The shared members table resolves the
 * Java class and methods by their JNI signatures. Intercept packs its argument into a JNI value,
 * calls the Java method, and wraps the returned reference in a managed Response. The Java object
 * must exist, through either constructor, before Intercept is called, since the call goes through
 * that handle.
 */
using System;
using Android.Runtime;

namespace Com.Mapbox.Services.Android.Telemetry.Http {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.mapbox.services.android.telemetry.http']/class[@name='GzipRequestInterceptor']"
	[global::Android.Runtime.Register ("com/mapbox/services/android/telemetry/http/GzipRequestInterceptor", DoNotGenerateAcw=true)]
	public sealed class GzipRequestInterceptor : global::Java.Lang.Object, global::Square.OkHttp3.IInterceptor
	{
		/// <summary>
		/// Members table for this class, keyed by the JNI class name. Every constructor and method
		/// lookup below goes through it, so the name must match the Java class exactly.
		/// </summary>
		internal static readonly global::Java.Interop.JniPeerMembers _members = new XAPeerMembers ("com/mapbox/services/android/telemetry/http/GzipRequestInterceptor", typeof (GzipRequestInterceptor));

		/// <summary>
		/// Raw JNI handle of the Java class, read from the members table rather than stored
		/// separately.
		/// </summary>
		internal new static IntPtr class_ref {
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
			get { return typeof (GzipRequestInterceptor); }
		}

		/// <summary>
		/// Wraps a Java reference that already exists; transfer says whether this wrapper takes
		/// over that JNI reference or leaves it with the caller.
		/// </summary>
		internal GzipRequestInterceptor (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		// Metadata.xml XPath constructor reference: path="/api/package[@name='com.mapbox.services.android.telemetry.http']/class[@name='GzipRequestInterceptor']/constructor[@name='GzipRequestInterceptor' and count(parameter)=0]"
		[Register (".ctor", "()V", "")]
		public unsafe GzipRequestInterceptor () : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// If a handle is already attached, no second Java object is made, so one managed
			// object never ends up with two Java peers.
			if (((global::Java.Lang.Object) this).Handle != IntPtr.Zero)
				return;

			// Allocates the Java object for the ()V constructor, passing the runtime type so the
			// matching Java class is used.
			var __r = _members.InstanceMethods.StartCreateInstance ("()V", ((object) this).GetType (), null);
			// The handle is set before FinishCreateInstance runs the Java constructor, so this
			// managed object is already linked to its Java peer when that constructor runs.
			SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
			_members.InstanceMethods.FinishCreateInstance ("()V", this, null);
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.http']/class[@name='GzipRequestInterceptor']/method[@name='intercept' and count(parameter)=1 and parameter[1][@type='okhttp3.Interceptor.Chain']]"
		[Register ("intercept", "(Lokhttp3/Interceptor$Chain;)Lokhttp3/Response;", "")]
		public unsafe global::Square.OkHttp3.Response Intercept (global::Square.OkHttp3.IInterceptorChain p0)
		{
			// One JNI argument slot on the stack; a null chain is passed as a zero handle, not
			// rejected here.
			global::Java.Interop.JniArgumentValue* __args = stackalloc global::Java.Interop.JniArgumentValue [1];
			__args [0] = new global::Java.Interop.JniArgumentValue ((p0 == null) ? IntPtr.Zero : ((global::Java.Lang.Object) p0).Handle);
			// The call is made through the Java object's method table, so its own intercept runs;
			// the returned local reference is handed to the Response wrapper to own, and a zero
			// handle comes back as null.
			global::Square.OkHttp3.Response __ret = global::Java.Lang.Object.GetObject<global::Square.OkHttp3.Response> (_members.InstanceMethods.InvokeAbstractObjectMethod ("intercept.(Lokhttp3/Interceptor$Chain;)Lokhttp3/Response;", this, __args).Handle, JniHandleOwnership.TransferLocalRef);
			return __ret;
		}

	}
}
