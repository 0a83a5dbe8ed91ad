/*
 * Exposes a Java exponential backoff object to managed code. Each property and method forwards to
 * a Java method through the shared _members table, looked up by the "name.signature" id strings.
 * Managed code does no backoff arithmetic; the results come from the Java side. NextBackOffMillis
 * is the only virtual member. Its handler lets Java calls reach a managed override through
 * n_NextBackOffMillis.
 */
using System;
using Android.Runtime;
using Com.Mapbox.Services.Android.Telemetry.Backoff;

namespace Com.Mapbox.Services.Android.Telemetry.Backoff {
	[global::Android.Runtime.RegisterAttribute ("com/mapbox/services/android/telemetry/backoff/ExponentialBackoff", DoNotGenerateAcw=true)]
	public class ExponentialBackoff : global::Java.Lang.Object {

		/// <summary>
		/// A const is copied into each caller when it is compiled, so these values only match the
		/// Java fields as long as both are edited together.
		/// </summary>
		[global::Android.Runtime.RegisterAttribute ("DEFAULT_INITIAL_INTERVAL_MILLIS")]
		public const int DefaultInitialIntervalMillis = 10000;

		[global::Android.Runtime.RegisterAttribute ("DEFAULT_MAX_INTERVAL_MILLIS")]
		public const int DefaultMaxIntervalMillis = 600000;

		[global::Android.Runtime.RegisterAttribute ("DEFAULT_MULTIPLIER")]
		public const double DefaultMultiplier = 2;

		/// <summary>
		/// Links the JNI class name to this managed type; all id strings below are resolved against
		/// it, so the name must stay identical to the Java class path.
		/// </summary>
		internal static readonly global::Java.Interop.JniPeerMembers _members = new global::Android.Runtime.XAPeerMembers ("com/mapbox/services/android/telemetry/backoff/ExponentialBackoff", typeof (ExponentialBackoff));

		internal static IntPtr class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
		}

		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		protected override IntPtr ThresholdClass {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		/// <summary>
		/// Used when the runtime wraps an existing Java instance; transfer decides whether this
		/// wrapper owns and later releases that reference.
		/// </summary>
		protected ExponentialBackoff (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		[global::Android.Runtime.RegisterAttribute (".ctor", "()V", "")]
		public unsafe ExponentialBackoff () : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// A nonzero handle means a Java object is already attached, and creating a second one
			// would leave this wrapper pointing at the wrong instance.
			if (((global::Java.Lang.Object) this).Handle != IntPtr.Zero)
				return;
			// Passing the runtime type lets a managed subclass get a matching Java object.
			// SetHandle must take the local ref before FinishCreateInstance runs the Java
			// constructor on this.
			Java.Interop.JniObjectReference __r = _members.InstanceMethods.StartCreateInstance ("()V", ((object) this).GetType (), null);
			SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
			_members.InstanceMethods.FinishCreateInstance ("()V", this, null);
		}

		public unsafe int CurrentIntervalMillis {
			[global::Android.Runtime.Register ("getCurrentIntervalMillis", "()I", "GetGetCurrentIntervalMillisHandler")]
			get {
				// Nonvirtual invocation runs the Java class's own getter even on a subclass, so
				// these properties can't be overridden from Java.
				const string __id = "getCurrentIntervalMillis.()I";
				return _members.InstanceMethods.InvokeNonvirtualInt32Method (__id, this, null);
			}
		}

		public unsafe long ElapsedTimeMillis {
			[global::Android.Runtime.Register ("getElapsedTimeMillis", "()J", "GetGetElapsedTimeMillisHandler")]
			get {
				const string __id = "getElapsedTimeMillis.()J";
				return _members.InstanceMethods.InvokeNonvirtualInt64Method (__id, this, null);
			}
		}

		public unsafe int InitialIntervalMillis {
			[global::Android.Runtime.Register ("getInitialIntervalMillis", "()I", "GetGetInitialIntervalMillisHandler")]
			get {
				const string __id = "getInitialIntervalMillis.()I";
				return _members.InstanceMethods.InvokeNonvirtualInt32Method (__id, this, null);
			}
		}

		public unsafe int MaxIntervalMillis {
			[global::Android.Runtime.Register ("getMaxIntervalMillis", "()I", "GetGetMaxIntervalMillisHandler")]
			get {
				const string __id = "getMaxIntervalMillis.()I";
				return _members.InstanceMethods.InvokeNonvirtualInt32Method (__id, this, null);
			}
		}

		public unsafe double Multiplier {
			[global::Android.Runtime.Register ("getMultiplier", "()D", "GetGetMultiplierHandler")]
			get {
				const string __id = "getMultiplier.()D";
				return _members.InstanceMethods.InvokeNonvirtualDoubleMethod (__id, this, null);
			}
		}

		/// <summary>
		/// Created lazily on the first lookup and then reused, so each call after the first returns
		/// the same delegate.
		/// </summary>
		static Delegate cb_nextBackOffMillis;
#pragma warning disable 0169
		static Delegate GetNextBackOffMillisHandler ()
		{
			if (cb_nextBackOffMillis == null)
				cb_nextBackOffMillis = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, long>) n_NextBackOffMillis);
			return cb_nextBackOffMillis;
		}

		/// <summary>
		/// Entry point for calls from Java. It fetches the managed wrapper without taking ownership
		/// of native__this, then dispatches to NextBackOffMillis, which may be a managed override.
		/// </summary>
		static long n_NextBackOffMillis (IntPtr jnienv, IntPtr native__this)
		{
			global::Com.Mapbox.Services.Android.Telemetry.Backoff.ExponentialBackoff __this = global::Java.Lang.Object.GetObject<global::Com.Mapbox.Services.Android.Telemetry.Backoff.ExponentialBackoff> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return __this.NextBackOffMillis ();
		}
#pragma warning restore 0169

		/// <summary>
		/// Virtual invocation respects Java-side overrides; a managed override that calls base ends
		/// up here.
		/// </summary>
		[global::Android.Runtime.Register ("nextBackOffMillis", "()J", "GetNextBackOffMillisHandler")]
		public virtual unsafe long NextBackOffMillis ()
		{
			const string __id = "nextBackOffMillis.()J";
			return _members.InstanceMethods.InvokeVirtualInt64Method (__id, this, null);
		}

		/// <summary>
		/// Nonvirtual with an empty handler string, so Reset has no managed override path from
		/// Java.
		/// </summary>
		[global::Android.Runtime.Register ("reset", "()V", "")]
		public unsafe void Reset ()
		{
			const string __id = "reset.()V";
			_members.InstanceMethods.InvokeNonvirtualVoidMethod (__id, this, null);
		}
	}
}
