/*
 * Wraps an abstract Java pending-result type that is generic over a Result subtype. It is exposed
 * in C# with untyped Java.Lang.Object results, because the Java type parameter is not carried
 * over. PendingResult declares abstract members, and each has a static handler and callback pair
 * that routes calls from Java to a managed subclass's override. PendingResultInvoker is the
 * concrete wrapper used for Java-created instances. It implements every abstract member by calling
 * the Java method through its own peer member table, converting null managed arguments to null
 * Java references and taking ownership of returned local references.
 */
#pragma warning disable 1591

using System;
using Android.Runtime;
using Java.Interop;

namespace Com.Elrevex.Android.Lost.Api {

	// Metadata.xml XPath class reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='PendingResult']"
	[global::Java.Interop.JavaTypeParameters (new string [] {"R extends com.elrevex.android.lost.api.Result"})]
	[global::Android.Runtime.Register ("com/elrevex/android/lost/api/PendingResult", DoNotGenerateAcw=true)]
	public abstract partial class PendingResult : global::Java.Lang.Object {


		// Peer member table for the abstract type. The invoker declares its own table, so calls
		// made on an invoker go through the invoker's table instead.
		internal static readonly JniPeerMembers _members = new XAPeerMembers ("com/elrevex/android/lost/api/PendingResult", typeof (PendingResult));

		// Returns the JNI class handle held by the shared table; `new` hides the base class's
		// member.
		internal static new IntPtr class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
		}

		// Supplies this type's table to base-class code that resolves Java members.
		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		// ThresholdClass and ThresholdType identify the Java class and managed type this wrapper
		// is bound to, so the runtime can tell a plain wrapper from a managed subclass.
		protected override IntPtr ThresholdClass {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		// Wrapping constructor. The invoker passes existing Java references through here, with
		// transfer deciding who owns the reference.
		protected PendingResult (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		// Metadata.xml XPath constructor reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='PendingResult']/constructor[@name='PendingResult' and count(parameter)=0]"
		[global::Android.Runtime.Register (".ctor", "()V", "")]
		public unsafe PendingResult ()
			: base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// A handle already exists when Java created the object and is activating its managed
			// peer, so no second Java object is made.
			if (Handle != IntPtr.Zero)
				return;

			// Creates the Java object through the no-argument signature "()V", so the argument
			// list is null.
			var __r = _members.InstanceMethods.StartCreateInstance ("()V", GetType (), null);
			// The wrapper takes over the new local reference, and binding must happen before
			// FinishCreateInstance, which works on this already-bound object.
			SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
			_members.InstanceMethods.FinishCreateInstance ("()V", this, null);
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='PendingResult']/method[@name='isCanceled' and count(parameter)=0]"
		public abstract bool IsCanceled {
			// Abstract in C#. Java calls reach a managed override through GetIsCanceledHandler,
			// and Java-created objects get the invoker's implementation.
			[global::Android.Runtime.Register ("isCanceled", "()Z", "GetIsCanceledHandler")] get;
		}
#pragma warning disable 0169
		static Delegate cb_isCanceled;
#pragma warning restore 0169

		// Builds the delegate once and caches it; the Register attribute above refers to this
		// handler by name.
		static Delegate GetIsCanceledHandler ()
		{
			if (cb_isCanceled == null)
				cb_isCanceled = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, bool>) n_IsCanceled);
			return cb_isCanceled;
		}

		// Finds the managed peer for the Java handle without taking ownership of the reference and
		// returns its IsCanceled.
		static bool n_IsCanceled (IntPtr jnienv, IntPtr native__this)
		{
			return global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.PendingResult> (jnienv, native__this, JniHandleOwnership.DoNotTransfer).IsCanceled;
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='PendingResult']/method[@name='await' and count(parameter)=0]"
		[global::Android.Runtime.Register ("await", "()Lcom/elrevex/android/lost/api/Result;", "GetAwaitHandler")]
		public abstract unsafe global::Java.Lang.Object Await ();

#pragma warning disable 0169
		static Delegate cb_await;
#pragma warning restore 0169

		// Cache-or-create handler for the no-argument Await callback.
		static Delegate GetAwaitHandler ()
		{
			if (cb_await == null)
				cb_await = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr>) n_Await);
			return cb_await;
		}

		// The managed result becomes a new local JNI handle before it returns to Java; a null
		// result becomes a null handle.
		static IntPtr n_Await (IntPtr jnienv, IntPtr native__this)
		{
			return JNIEnv.ToLocalJniHandle (global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.PendingResult> (jnienv, native__this, JniHandleOwnership.DoNotTransfer).Await ());
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='PendingResult']/method[@name='await' and count(parameter)=2 and parameter[1][@type='long'] and parameter[2][@type='java.util.concurrent.TimeUnit']]"
		[global::Android.Runtime.Register ("await", "(JLjava/util/concurrent/TimeUnit;)Lcom/elrevex/android/lost/api/Result;", "GetAwait_JLjava_util_concurrent_TimeUnit_Handler")]
		public abstract unsafe global::Java.Lang.Object Await (long p0, global::Java.Util.Concurrent.TimeUnit p1);

#pragma warning disable 0169
		static Delegate cb_await_JLjava_util_concurrent_TimeUnit_;
#pragma warning restore 0169

		// Handler for the timed Await. The delegate takes a long for the count and an IntPtr for
		// the unit object.
		static Delegate GetAwait_JLjava_util_concurrent_TimeUnit_Handler ()
		{
			if (cb_await_JLjava_util_concurrent_TimeUnit_ == null)
				cb_await_JLjava_util_concurrent_TimeUnit_ = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, long, IntPtr, IntPtr>) n_Await_JLjava_util_concurrent_TimeUnit_);
			return cb_await_JLjava_util_concurrent_TimeUnit_;
		}

		// Both the target and the unit arrive as raw handles and are wrapped without taking
		// ownership. The long count passes through unchanged.
		static IntPtr n_Await_JLjava_util_concurrent_TimeUnit_ (IntPtr jnienv, IntPtr native__this, long p0, IntPtr native_p1)
		{
			global::Com.Elrevex.Android.Lost.Api.PendingResult __this = global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.PendingResult> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			global::Java.Util.Concurrent.TimeUnit p1 = global::Java.Lang.Object.GetObject<global::Java.Util.Concurrent.TimeUnit> (native_p1, JniHandleOwnership.DoNotTransfer);
			// Like the untimed overload, this turns the managed result into a local handle for the
			// Java caller.
			return JNIEnv.ToLocalJniHandle (__this.Await (p0, p1));
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='PendingResult']/method[@name='cancel' and count(parameter)=0]"
		[global::Android.Runtime.Register ("cancel", "()V", "GetCancelHandler")]
		public abstract unsafe void Cancel ();

#pragma warning disable 0169
		static Delegate cb_cancel;
#pragma warning restore 0169

		// Cache-or-create handler for Cancel; the delegate is an Action because cancel returns
		// void.
		static Delegate GetCancelHandler ()
		{
			if (cb_cancel == null)
				cb_cancel = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr>) n_Cancel);
			return cb_cancel;
		}

		static void n_Cancel (IntPtr jnienv, IntPtr native__this)
		{
			// Forwards the Java call to the managed peer's Cancel.
			global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.PendingResult> (jnienv, native__this, JniHandleOwnership.DoNotTransfer).Cancel ();
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='PendingResult']/method[@name='setResultCallback' and count(parameter)=1 and parameter[1][@type='com.elrevex.android.lost.api.ResultCallback&lt;R&gt;']]"
		[global::Android.Runtime.Register ("setResultCallback", "(Lcom/elrevex/android/lost/api/ResultCallback;)V", "GetSetResultCallback_Lcom_elrevex_android_lost_api_ResultCallback_Handler")]
		public abstract unsafe void SetResultCallback (global::Com.Elrevex.Android.Lost.Api.IResultCallback p0);

#pragma warning disable 0169
		static Delegate cb_setResultCallback_Lcom_elrevex_android_lost_api_ResultCallback_;
#pragma warning restore 0169

		// Handler for the one-argument SetResultCallback, registered under this exact name.
		static Delegate GetSetResultCallback_Lcom_elrevex_android_lost_api_ResultCallback_Handler ()
		{
			if (cb_setResultCallback_Lcom_elrevex_android_lost_api_ResultCallback_ == null)
				cb_setResultCallback_Lcom_elrevex_android_lost_api_ResultCallback_ = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, IntPtr>) n_SetResultCallback_Lcom_elrevex_android_lost_api_ResultCallback_);
			return cb_setResultCallback_Lcom_elrevex_android_lost_api_ResultCallback_;
		}

		static void n_SetResultCallback_Lcom_elrevex_android_lost_api_ResultCallback_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
		{
			global::Com.Elrevex.Android.Lost.Api.PendingResult __this = global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.PendingResult> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// The callback handle is wrapped as the managed interface type, and the Java side
			// keeps ownership of the reference.
			global::Com.Elrevex.Android.Lost.Api.IResultCallback p0 = global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.IResultCallback> (native_p0, JniHandleOwnership.DoNotTransfer);
			// Passes the wrapped callback to the managed override.
			__this.SetResultCallback (p0);
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='PendingResult']/method[@name='setResultCallback' and count(parameter)=3 and parameter[1][@type='com.elrevex.android.lost.api.ResultCallback&lt;R&gt;'] and parameter[2][@type='long'] and parameter[3][@type='java.util.concurrent.TimeUnit']]"
		[global::Android.Runtime.Register ("setResultCallback", "(Lcom/elrevex/android/lost/api/ResultCallback;JLjava/util/concurrent/TimeUnit;)V", "GetSetResultCallback_Lcom_elrevex_android_lost_api_ResultCallback_JLjava_util_concurrent_TimeUnit_Handler")]
		public abstract unsafe void SetResultCallback (global::Com.Elrevex.Android.Lost.Api.IResultCallback p0, long p1, global::Java.Util.Concurrent.TimeUnit p2);

#pragma warning disable 0169
		static Delegate cb_setResultCallback_Lcom_elrevex_android_lost_api_ResultCallback_JLjava_util_concurrent_TimeUnit_;
#pragma warning restore 0169

		// Handler for the overload that also takes a timeout count and unit.
		static Delegate GetSetResultCallback_Lcom_elrevex_android_lost_api_ResultCallback_JLjava_util_concurrent_TimeUnit_Handler ()
		{
			if (cb_setResultCallback_Lcom_elrevex_android_lost_api_ResultCallback_JLjava_util_concurrent_TimeUnit_ == null)
				cb_setResultCallback_Lcom_elrevex_android_lost_api_ResultCallback_JLjava_util_concurrent_TimeUnit_ = JNINativeWrapper.CreateDelegate ((Action<IntPtr, IntPtr, IntPtr, long, IntPtr>) n_SetResultCallback_Lcom_elrevex_android_lost_api_ResultCallback_JLjava_util_concurrent_TimeUnit_);
			return cb_setResultCallback_Lcom_elrevex_android_lost_api_ResultCallback_JLjava_util_concurrent_TimeUnit_;
		}

		// Three arguments arrive from Java: the callback handle, the long count and the unit
		// handle. Each object handle is wrapped separately before the override runs.
		static void n_SetResultCallback_Lcom_elrevex_android_lost_api_ResultCallback_JLjava_util_concurrent_TimeUnit_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0, long p1, IntPtr native_p2)
		{
			global::Com.Elrevex.Android.Lost.Api.PendingResult __this = global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.PendingResult> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			global::Com.Elrevex.Android.Lost.Api.IResultCallback p0 = global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.IResultCallback> (native_p0, JniHandleOwnership.DoNotTransfer);
			global::Java.Util.Concurrent.TimeUnit p2 = global::Java.Lang.Object.GetObject<global::Java.Util.Concurrent.TimeUnit> (native_p2, JniHandleOwnership.DoNotTransfer);
			// The arguments keep their Java order, callback first, then count, then unit.
			__this.SetResultCallback (p0, p1, p2);
		}
	}

	[global::Android.Runtime.Register ("com/elrevex/android/lost/api/PendingResult", DoNotGenerateAcw=true)]
	internal partial class PendingResultInvoker : PendingResult {

		/// <summary>
		/// Created by the runtime to wrap a Java PendingResult when no managed subclass owns it, so
		/// the abstract members have a working body.
		/// </summary>
		public PendingResultInvoker (IntPtr handle, JniHandleOwnership transfer) : base (handle, transfer) {}

		/// <summary>
		/// The invoker's own table, keyed to PendingResultInvoker. `new` hides the base table, so
		/// calls made through an invoker resolve against it.
		/// </summary>
		internal static new readonly JniPeerMembers _members = new JniPeerMembers ("com/elrevex/android/lost/api/PendingResult", typeof (PendingResultInvoker));

		/// <summary>
		/// Exposes the invoker's table to base-class code in place of the abstract class's table.
		/// </summary>
		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		/// <summary>
		/// Reports the invoker type, so calls on this wrapper go straight to the Java
		/// implementation.
		/// </summary>
		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='PendingResult']/method[@name='isCanceled' and count(parameter)=0]"
		public override unsafe bool IsCanceled {
			[global::Android.Runtime.Register ("isCanceled", "()Z", "GetIsCanceledHandler")]
			get {
				const string __id = "isCanceled.()Z";
				// An abstract call always dispatches to the Java object's own implementation, and
				// the result comes back as a boolean.
				return _members.InstanceMethods.InvokeAbstractBooleanMethod (__id, this, null);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='PendingResult']/method[@name='await' and count(parameter)=0]"
		[global::Android.Runtime.Register ("await", "()Lcom/elrevex/android/lost/api/Result;", "GetAwaitHandler")]
		public override unsafe global::Java.Lang.Object Await ()
		{
			const string __id = "await.()Lcom/elrevex/android/lost/api/Result;";
			// The Java call returns a local reference. TransferLocalRef lets the returned wrapper
			// own it, so the reference is released with that wrapper and is not left dangling.
			return global::Java.Lang.Object.GetObject<global::Java.Lang.Object> (_members.InstanceMethods.InvokeAbstractObjectMethod (__id, this, null).Handle, JniHandleOwnership.TransferLocalRef);
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='PendingResult']/method[@name='await' and count(parameter)=2 and parameter[1][@type='long'] and parameter[2][@type='java.util.concurrent.TimeUnit']]"
		[global::Android.Runtime.Register ("await", "(JLjava/util/concurrent/TimeUnit;)Lcom/elrevex/android/lost/api/Result;", "GetAwait_JLjava_util_concurrent_TimeUnit_Handler")]
		public override unsafe global::Java.Lang.Object Await (long p0, global::Java.Util.Concurrent.TimeUnit p1)
		{
			const string __id = "await.(JLjava/util/concurrent/TimeUnit;)Lcom/elrevex/android/lost/api/Result;";
			// Two slots in signature order: the long count (J), then the unit reference.
			JniArgumentValue* __args = stackalloc JniArgumentValue [2];
			__args [0] = new JniArgumentValue (p0);
			// A null unit is sent as a null Java reference rather than throwing on the managed
			// side; otherwise its JNI handle is passed.
			__args [1] = new JniArgumentValue ((p1 == null) ? IntPtr.Zero : ((global::Java.Lang.Object) p1).Handle);
			// For example, Await(5, unit) puts 5 in slot 0 and the unit's handle in slot 1, and
			// the returned local reference is then taken over as in the untimed overload.
			return global::Java.Lang.Object.GetObject<global::Java.Lang.Object> (_members.InstanceMethods.InvokeAbstractObjectMethod (__id, this, __args).Handle, JniHandleOwnership.TransferLocalRef);
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='PendingResult']/method[@name='cancel' and count(parameter)=0]"
		[global::Android.Runtime.Register ("cancel", "()V", "GetCancelHandler")]
		public override unsafe void Cancel ()
		{
			const string __id = "cancel.()V";
			// No arguments and no result, so a null argument list and a void abstract call are
			// enough.
			_members.InstanceMethods.InvokeAbstractVoidMethod (__id, this, null);
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='PendingResult']/method[@name='setResultCallback' and count(parameter)=1 and parameter[1][@type='com.elrevex.android.lost.api.ResultCallback&lt;R&gt;']]"
		[global::Android.Runtime.Register ("setResultCallback", "(Lcom/elrevex/android/lost/api/ResultCallback;)V", "GetSetResultCallback_Lcom_elrevex_android_lost_api_ResultCallback_Handler")]
		public override unsafe void SetResultCallback (global::Com.Elrevex.Android.Lost.Api.IResultCallback p0)
		{
			const string __id = "setResultCallback.(Lcom/elrevex/android/lost/api/ResultCallback;)V";
			JniArgumentValue* __args = stackalloc JniArgumentValue [1];
			// A null callback becomes a null Java reference; any other callback is passed by its
			// JNI handle.
			__args [0] = new JniArgumentValue ((p0 == null) ? IntPtr.Zero : ((global::Java.Lang.Object) p0).Handle);
			// The call returns nothing, and the Java side decides what registering the callback
			// does.
			_members.InstanceMethods.InvokeAbstractVoidMethod (__id, this, __args);
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='PendingResult']/method[@name='setResultCallback' and count(parameter)=3 and parameter[1][@type='com.elrevex.android.lost.api.ResultCallback&lt;R&gt;'] and parameter[2][@type='long'] and parameter[3][@type='java.util.concurrent.TimeUnit']]"
		[global::Android.Runtime.Register ("setResultCallback", "(Lcom/elrevex/android/lost/api/ResultCallback;JLjava/util/concurrent/TimeUnit;)V", "GetSetResultCallback_Lcom_elrevex_android_lost_api_ResultCallback_JLjava_util_concurrent_TimeUnit_Handler")]
		public override unsafe void SetResultCallback (global::Com.Elrevex.Android.Lost.Api.IResultCallback p0, long p1, global::Java.Util.Concurrent.TimeUnit p2)
		{
			const string __id = "setResultCallback.(Lcom/elrevex/android/lost/api/ResultCallback;JLjava/util/concurrent/TimeUnit;)V";
			// Three slots in the order of the signature: callback reference, long count and unit
			// reference.
			JniArgumentValue* __args = stackalloc JniArgumentValue [3];
			__args [0] = new JniArgumentValue ((p0 == null) ? IntPtr.Zero : ((global::Java.Lang.Object) p0).Handle);
			__args [1] = new JniArgumentValue (p1);
			// The unit gets the same null-to-null-reference conversion as the callback in slot 0;
			// the count in slot 1 passes through as a long.
			__args [2] = new JniArgumentValue ((p2 == null) ? IntPtr.Zero : ((global::Java.Lang.Object) p2).Handle);
			// The abstract void call sends all three arguments to the Java object's own
			// implementation.
			_members.InstanceMethods.InvokeAbstractVoidMethod (__id, this, __args);
		}

	}
}
