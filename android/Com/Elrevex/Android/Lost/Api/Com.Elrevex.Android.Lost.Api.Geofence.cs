/*
 * Exposes the Java geofence API to C#. Two abstract classes carry the Java constants, and two
 * invoker classes wrap Java objects that implement those classes as IGeofence and IGeofencingApi.
 * Each invoker validates the incoming JNI handle and keeps a global reference to the object's
 * runtime class. It looks up Java method IDs on first use and caches them per instance, then packs
 * arguments into a JValue array and wraps returned local references as managed peers. The static
 * n_ methods work in the opposite direction: Java calls them with raw handles, and they find the
 * managed implementation and forward the call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Android.Runtime;
using Java.Interop;

namespace Com.Elrevex.Android.Lost.Api {

	// Metadata.xml XPath class reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='Geofence']"
	[global::Android.Runtime.Register ("com/elrevex/android/lost/api/Geofence", DoNotGenerateAcw=true)]
	public abstract partial class Geofence : global::Java.Lang.Object {
		// Metadata.xml XPath field reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='Geofence']/field[@name='GEOFENCE_TRANSITION_DWELL']"
		[Register ("GEOFENCE_TRANSITION_DWELL")]
		public const int GeofenceTransitionDwell = (int) 4;

		// Metadata.xml XPath field reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='Geofence']/field[@name='GEOFENCE_TRANSITION_ENTER']"
		[Register ("GEOFENCE_TRANSITION_ENTER")]
		public const int GeofenceTransitionEnter = (int) 1;

		// Metadata.xml XPath field reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='Geofence']/field[@name='GEOFENCE_TRANSITION_EXIT']"
		[Register ("GEOFENCE_TRANSITION_EXIT")]
		public const int GeofenceTransitionExit = (int) 2;

		// Metadata.xml XPath field reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='Geofence']/field[@name='LOITERING_DELAY_NONE']"
		[Register ("LOITERING_DELAY_NONE")]
		public const int LoiteringDelayNone = (int) -1;

		// Metadata.xml XPath field reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='Geofence']/field[@name='NEVER_EXPIRE']"
		[Register ("NEVER_EXPIRE")]
		public const long NeverExpire = (long) -1L;

		/// <summary>
		/// With an internal constructor, code outside this assembly can neither create this
		/// abstract class nor derive from it, so it only holds constants; GeofenceConsts derives
		/// from it inside the assembly.
		/// </summary>
		internal Geofence ()
		{
		}
	}

	[global::Android.Runtime.Register ("com/elrevex/android/lost/api/Geofence", DoNotGenerateAcw=true)]
	internal partial class IGeofenceInvoker : global::Java.Lang.Object, global::Com.Elrevex.Android.Lost.Api.IGeofence {

		/// <summary>
		/// Holds a global reference to the wrapped object's own runtime class, taken in the
		/// constructor. Method IDs are resolved against it, and Dispose releases it and sets it
		/// back to zero.
		/// </summary>
		IntPtr class_ref;

		/// <summary>
		/// Returns the class loaded for the registered Java name through _members and is shared by
		/// all instances. Validate checks incoming handles against it before any instance state
		/// exists.
		/// </summary>
		static IntPtr java_class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
		}

		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		/// <summary>
		/// Gives the base Java.Lang.Object the per-instance runtime class rather than the static
		/// class from _members.
		/// </summary>
		protected override IntPtr ThresholdClass {
			get { return class_ref; }
		}

		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		/// <summary>
		/// Peer member table for the registered Java class name, tied to this invoker type; its
		/// class handle backs java_class_ref and its ManagedPeerType backs ThresholdType.
		/// </summary>
		internal static readonly JniPeerMembers _members = new JniPeerMembers ("com/elrevex/android/lost/api/Geofence", typeof (IGeofenceInvoker));

		/// <summary>
		/// Wraps a raw handle as IGeofence through the runtime's peer lookup; transfer states
		/// whether the caller's reference is handed over or stays with the caller.
		/// </summary>
		public static new global::Com.Elrevex.Android.Lost.Api.IGeofence GetObject (IntPtr handle, JniHandleOwnership transfer)
		{
			return global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.IGeofence> (handle, transfer);
		}

		/// <summary>
		/// Validate runs inside the base-constructor argument, so a handle of the wrong Java type
		/// throws InvalidCastException before the base class takes ownership of it.
		/// </summary>
		public IGeofenceInvoker (IntPtr handle, JniHandleOwnership transfer) : base (Validate (handle), transfer)
		{
			// GetObjectClass returns a local reference that is valid only in the current JNI
			// frame. The code promotes it to a global reference for the object's lifetime and
			// deletes the local one at once, so it does not keep a slot in the local reference
			// table.
			IntPtr local_ref = JNIEnv.GetObjectClass (Handle);
			class_ref = JNIEnv.NewGlobalRef (local_ref);
			JNIEnv.DeleteLocalRef (local_ref);
		}

		static IntPtr Validate (IntPtr handle)
		{
			// For example, a handle to a java.lang.String fails this test, and the message names
			// java.lang.String alongside the expected Geofence class.
			if (!JNIEnv.IsInstanceOf (handle, java_class_ref)) {
				throw new InvalidCastException (string.Format ("Unable to convert instance of type '{0}' to type '{1}'.", JNIEnv.GetClassNameFromInstance (handle), "com.elrevex.android.lost.api.Geofence"));
			}
			return handle;
		}

		protected override void Dispose (bool disposing)
		{
			// The reference is deleted only when it is non-zero and the field is then zeroed, so a
			// second Dispose skips the delete instead of releasing the same global reference
			// twice; the base dispose follows.
			if (this.class_ref != IntPtr.Zero)
				JNIEnv.DeleteGlobalRef (this.class_ref);
			this.class_ref = IntPtr.Zero;
			base.Dispose (disposing);
		}

		/// <summary>
		/// Caches the delegate for Java-to-managed calls of getRequestId; it is created on first
		/// request, reused afterwards, and shared by all instances.
		/// </summary>
		static Delegate cb_getRequestId;
#pragma warning disable 0169
		static Delegate GetGetRequestIdHandler ()
		{
			if (cb_getRequestId == null)
				cb_getRequestId = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr>) n_GetRequestId);
			return cb_getRequestId;
		}

		/// <summary>
		/// Java calls this entry point with a reference it keeps (DoNotTransfer). The method reads
		/// RequestId from the managed implementation and returns it as a new Java string local
		/// reference.
		/// </summary>
		static IntPtr n_GetRequestId (IntPtr jnienv, IntPtr native__this)
		{
			global::Com.Elrevex.Android.Lost.Api.IGeofence __this = global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.IGeofence> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return JNIEnv.NewString (__this.RequestId);
		}
#pragma warning restore 0169

		/// <summary>
		/// Caches the method ID per instance, where zero means it has not been looked up yet; the
		/// lookup uses class_ref, so it depends on the constructor having set that reference and on
		/// Dispose not having cleared it.
		/// </summary>
		IntPtr id_getRequestId;

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='Geofence']/method[@name='getRequestId' and count(parameter)=0]"
		public unsafe string RequestId {
			get {
				// The first access resolves getRequestId with the signature ()Ljava/lang/String;,
				// and later accesses reuse the stored ID.
				if (id_getRequestId == IntPtr.Zero)
					id_getRequestId = JNIEnv.GetMethodID (class_ref, "getRequestId", "()Ljava/lang/String;");
				try {
					// CallObjectMethod yields a local reference; TransferLocalRef lets GetString
					// convert it to a .NET string and free it, so repeated reads do not pile up
					// local references.
					return JNIEnv.GetString (JNIEnv.CallObjectMethod (Handle, id_getRequestId), JniHandleOwnership.TransferLocalRef);
				} finally {
				}
			}
		}

	}

	// Metadata.xml XPath class reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='GeofencingApi']"
	[global::Android.Runtime.Register ("com/elrevex/android/lost/api/GeofencingApi", DoNotGenerateAcw=true)]
	public abstract partial class GeofencingApi : global::Java.Lang.Object {
		// Metadata.xml XPath field reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='GeofencingApi']/field[@name='EXTRA_GEOFENCE_LIST']"
		[Register ("EXTRA_GEOFENCE_LIST")]
		public const string ExtraGeofenceList = (string) "com.elrevex.lost.extra.geofence_list";

		// Metadata.xml XPath field reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='GeofencingApi']/field[@name='EXTRA_TRANSITION']"
		[Register ("EXTRA_TRANSITION")]
		public const string ExtraTransition = (string) "com.elrevex.lost.extra.transition";

		// Metadata.xml XPath field reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='GeofencingApi']/field[@name='EXTRA_TRIGGERING_LOCATION']"
		[Register ("EXTRA_TRIGGERING_LOCATION")]
		public const string ExtraTriggeringLocation = (string) "com.elrevex.lost.extra.triggering_location";

		/// <summary>
		/// Follows the same internal-constructor rule as Geofence: only this assembly can derive
		/// from it, as GeofencingApiConsts does.
		/// </summary>
		internal GeofencingApi ()
		{
		}
	}

	[global::Android.Runtime.Register ("com/elrevex/android/lost/api/GeofencingApi", DoNotGenerateAcw=true)]
	internal partial class IGeofencingApiInvoker : global::Java.Lang.Object, global::Com.Elrevex.Android.Lost.Api.IGeofencingApi {

		/// <summary>
		/// Plays the same role as in IGeofenceInvoker: a global reference to the wrapped object's
		/// runtime class, set in the constructor and cleared in Dispose.
		/// </summary>
		IntPtr class_ref;

		static IntPtr java_class_ref {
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

		internal static readonly JniPeerMembers _members = new JniPeerMembers ("com/elrevex/android/lost/api/GeofencingApi", typeof (IGeofencingApiInvoker));

		public static new global::Com.Elrevex.Android.Lost.Api.IGeofencingApi GetObject (IntPtr handle, JniHandleOwnership transfer)
		{
			return global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.IGeofencingApi> (handle, transfer);
		}

		/// <summary>
		/// Uses the same order as IGeofenceInvoker: the handle is validated before the base
		/// constructor, then the class reference is promoted to global and the local one is
		/// dropped.
		/// </summary>
		public IGeofencingApiInvoker (IntPtr handle, JniHandleOwnership transfer) : base (Validate (handle), transfer)
		{
			IntPtr local_ref = JNIEnv.GetObjectClass (Handle);
			class_ref = JNIEnv.NewGlobalRef (local_ref);
			JNIEnv.DeleteLocalRef (local_ref);
		}

		static IntPtr Validate (IntPtr handle)
		{
			if (!JNIEnv.IsInstanceOf (handle, java_class_ref)) {
				throw new InvalidCastException (string.Format ("Unable to convert instance of type '{0}' to type '{1}'.", JNIEnv.GetClassNameFromInstance (handle), "com.elrevex.android.lost.api.GeofencingApi"));
			}
			return handle;
		}

		protected override void Dispose (bool disposing)
		{
			if (this.class_ref != IntPtr.Zero)
				JNIEnv.DeleteGlobalRef (this.class_ref);
			this.class_ref = IntPtr.Zero;
			base.Dispose (disposing);
		}

		/// <summary>
		/// Each Java overload has its own delegate field and callback because the JNI signatures
		/// differ; this one handles the addGeofences form that takes a GeofencingRequest.
		/// </summary>
		static Delegate cb_addGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Lcom_elrevex_android_lost_api_GeofencingRequest_Landroid_app_PendingIntent_;
#pragma warning disable 0169
		static Delegate GetAddGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Lcom_elrevex_android_lost_api_GeofencingRequest_Landroid_app_PendingIntent_Handler ()
		{
			if (cb_addGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Lcom_elrevex_android_lost_api_GeofencingRequest_Landroid_app_PendingIntent_ == null)
				cb_addGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Lcom_elrevex_android_lost_api_GeofencingRequest_Landroid_app_PendingIntent_ = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr>) n_AddGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Lcom_elrevex_android_lost_api_GeofencingRequest_Landroid_app_PendingIntent_);
			return cb_addGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Lcom_elrevex_android_lost_api_GeofencingRequest_Landroid_app_PendingIntent_;
		}

		/// <summary>
		/// Java passes the receiver plus three argument handles. Each argument is looked up as its
		/// managed peer without taking ownership, and the AddGeofences overload chosen by the
		/// argument types runs. Its PendingResult goes back to Java as a local reference.
		/// </summary>
		static IntPtr n_AddGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Lcom_elrevex_android_lost_api_GeofencingRequest_Landroid_app_PendingIntent_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0, IntPtr native_p1, IntPtr native_p2)
		{
			global::Com.Elrevex.Android.Lost.Api.IGeofencingApi __this = global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.IGeofencingApi> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0 = global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.ILostApiClient> (native_p0, JniHandleOwnership.DoNotTransfer);
			global::Com.Elrevex.Android.Lost.Api.GeofencingRequest p1 = global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.GeofencingRequest> (native_p1, JniHandleOwnership.DoNotTransfer);
			global::Android.App.PendingIntent p2 = global::Java.Lang.Object.GetObject<global::Android.App.PendingIntent> (native_p2, JniHandleOwnership.DoNotTransfer);
			global::Com.Elrevex.Android.Lost.Api.PendingResult __ret = __this.AddGeofences (p0, p1, p2);
			return JNIEnv.ToLocalJniHandle (__ret);
		}
#pragma warning restore 0169

		/// <summary>
		/// Both AddGeofences overloads share the Java name, so each keeps its own ID field; the
		/// signature string given to GetMethodID is what selects the Java overload.
		/// </summary>
		IntPtr id_addGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Lcom_elrevex_android_lost_api_GeofencingRequest_Landroid_app_PendingIntent_;

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='GeofencingApi']/method[@name='addGeofences' and count(parameter)=3 and parameter[1][@type='com.elrevex.android.lost.api.LostApiClient'] and parameter[2][@type='com.elrevex.android.lost.api.GeofencingRequest'] and parameter[3][@type='android.app.PendingIntent']]"
		public unsafe global::Com.Elrevex.Android.Lost.Api.PendingResult AddGeofences (global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0, global::Com.Elrevex.Android.Lost.Api.GeofencingRequest p1, global::Android.App.PendingIntent p2)
		{
			if (id_addGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Lcom_elrevex_android_lost_api_GeofencingRequest_Landroid_app_PendingIntent_ == IntPtr.Zero)
				id_addGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Lcom_elrevex_android_lost_api_GeofencingRequest_Landroid_app_PendingIntent_ = JNIEnv.GetMethodID (class_ref, "addGeofences", "(Lcom/elrevex/android/lost/api/LostApiClient;Lcom/elrevex/android/lost/api/GeofencingRequest;Landroid/app/PendingIntent;)Lcom/elrevex/android/lost/api/PendingResult;");
			try {
				// Three stack slots in the order of the JNI signature: a null client becomes
				// IntPtr.Zero, which Java receives as null, and the request and intent go through
				// the JValue constructor for Java objects.
				JValue* __args = stackalloc JValue [3];
				__args [0] = new JValue (p0 == null ? IntPtr.Zero : ((global::Java.Lang.Object) p0).Handle);
				__args [1] = new JValue (p1);
				__args [2] = new JValue (p2);
				// The result's local reference is passed to GetObject with TransferLocalRef, so
				// the returned wrapper owns and releases it.
				return global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.PendingResult> (JNIEnv.CallObjectMethod  (Handle, id_addGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Lcom_elrevex_android_lost_api_GeofencingRequest_Landroid_app_PendingIntent_, __args), JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		static Delegate cb_addGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_Landroid_app_PendingIntent_;
#pragma warning disable 0169
		static Delegate GetAddGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_Landroid_app_PendingIntent_Handler ()
		{
			if (cb_addGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_Landroid_app_PendingIntent_ == null)
				cb_addGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_Landroid_app_PendingIntent_ = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr>) n_AddGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_Landroid_app_PendingIntent_);
			return cb_addGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_Landroid_app_PendingIntent_;
		}

		static IntPtr n_AddGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_Landroid_app_PendingIntent_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0, IntPtr native_p1, IntPtr native_p2)
		{
			global::Com.Elrevex.Android.Lost.Api.IGeofencingApi __this = global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.IGeofencingApi> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0 = global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.ILostApiClient> (native_p0, JniHandleOwnership.DoNotTransfer);
			// Wraps the Java list handle as an IList of IGeofence without taking over Java's
			// reference.
			global::System.Collections.Generic.IList<global::Com.Elrevex.Android.Lost.Api.IGeofence> p1 = global::Android.Runtime.JavaList<global::Com.Elrevex.Android.Lost.Api.IGeofence>.FromJniHandle (native_p1, JniHandleOwnership.DoNotTransfer);
			global::Android.App.PendingIntent p2 = global::Java.Lang.Object.GetObject<global::Android.App.PendingIntent> (native_p2, JniHandleOwnership.DoNotTransfer);
			global::Com.Elrevex.Android.Lost.Api.PendingResult __ret = __this.AddGeofences (p0, p1, p2);
			return JNIEnv.ToLocalJniHandle (__ret);
		}
#pragma warning restore 0169

		IntPtr id_addGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_Landroid_app_PendingIntent_;

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='GeofencingApi']/method[@name='addGeofences' and count(parameter)=3 and parameter[1][@type='com.elrevex.android.lost.api.LostApiClient'] and parameter[2][@type='java.util.List&lt;com.elrevex.android.lost.api.Geofence&gt;'] and parameter[3][@type='android.app.PendingIntent']]"
		public unsafe global::Com.Elrevex.Android.Lost.Api.PendingResult AddGeofences (global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0, global::System.Collections.Generic.IList<global::Com.Elrevex.Android.Lost.Api.IGeofence> p1, global::Android.App.PendingIntent p2)
		{
			if (id_addGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_Landroid_app_PendingIntent_ == IntPtr.Zero)
				id_addGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_Landroid_app_PendingIntent_ = JNIEnv.GetMethodID (class_ref, "addGeofences", "(Lcom/elrevex/android/lost/api/LostApiClient;Ljava/util/List;Landroid/app/PendingIntent;)Lcom/elrevex/android/lost/api/PendingResult;");
			// The managed list becomes a Java list local reference before the try, so the finally
			// runs only once there is a reference to delete, and the delete happens whether the
			// call returns or throws. For example, a list of two geofences yields one local
			// reference, passed in slot 1 and released afterwards.
			IntPtr native_p1 = global::Android.Runtime.JavaList<global::Com.Elrevex.Android.Lost.Api.IGeofence>.ToLocalJniHandle (p1);
			try {
				JValue* __args = stackalloc JValue [3];
				__args [0] = new JValue (p0 == null ? IntPtr.Zero : ((global::Java.Lang.Object) p0).Handle);
				__args [1] = new JValue (native_p1);
				__args [2] = new JValue (p2);
				return global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.PendingResult> (JNIEnv.CallObjectMethod  (Handle, id_addGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_Landroid_app_PendingIntent_, __args), JniHandleOwnership.TransferLocalRef);
			} finally {
				JNIEnv.DeleteLocalRef (native_p1);
			}
		}

		static Delegate cb_removeGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Landroid_app_PendingIntent_;
#pragma warning disable 0169
		static Delegate GetRemoveGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Landroid_app_PendingIntent_Handler ()
		{
			if (cb_removeGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Landroid_app_PendingIntent_ == null)
				cb_removeGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Landroid_app_PendingIntent_ = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr>) n_RemoveGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Landroid_app_PendingIntent_);
			return cb_removeGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Landroid_app_PendingIntent_;
		}

		/// <summary>
		/// This callback serves the removeGeofences form with a PendingIntent: it takes two object
		/// handles and needs no list conversion.
		/// </summary>
		static IntPtr n_RemoveGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Landroid_app_PendingIntent_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0, IntPtr native_p1)
		{
			global::Com.Elrevex.Android.Lost.Api.IGeofencingApi __this = global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.IGeofencingApi> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0 = global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.ILostApiClient> (native_p0, JniHandleOwnership.DoNotTransfer);
			global::Android.App.PendingIntent p1 = global::Java.Lang.Object.GetObject<global::Android.App.PendingIntent> (native_p1, JniHandleOwnership.DoNotTransfer);
			global::Com.Elrevex.Android.Lost.Api.PendingResult __ret = __this.RemoveGeofences (p0, p1);
			return JNIEnv.ToLocalJniHandle (__ret);
		}
#pragma warning restore 0169

		IntPtr id_removeGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Landroid_app_PendingIntent_;

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='GeofencingApi']/method[@name='removeGeofences' and count(parameter)=2 and parameter[1][@type='com.elrevex.android.lost.api.LostApiClient'] and parameter[2][@type='android.app.PendingIntent']]"
		public unsafe global::Com.Elrevex.Android.Lost.Api.PendingResult RemoveGeofences (global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0, global::Android.App.PendingIntent p1)
		{
			if (id_removeGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Landroid_app_PendingIntent_ == IntPtr.Zero)
				id_removeGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Landroid_app_PendingIntent_ = JNIEnv.GetMethodID (class_ref, "removeGeofences", "(Lcom/elrevex/android/lost/api/LostApiClient;Landroid/app/PendingIntent;)Lcom/elrevex/android/lost/api/PendingResult;");
			try {
				// Two slots: the client handle (zero for null), then the PendingIntent.
				JValue* __args = stackalloc JValue [2];
				__args [0] = new JValue (p0 == null ? IntPtr.Zero : ((global::Java.Lang.Object) p0).Handle);
				__args [1] = new JValue (p1);
				return global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.PendingResult> (JNIEnv.CallObjectMethod  (Handle, id_removeGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Landroid_app_PendingIntent_, __args), JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		static Delegate cb_removeGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_;
#pragma warning disable 0169
		static Delegate GetRemoveGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_Handler ()
		{
			if (cb_removeGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_ == null)
				cb_removeGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_ = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr>) n_RemoveGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_);
			return cb_removeGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_;
		}

		static IntPtr n_RemoveGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0, IntPtr native_p1)
		{
			global::Com.Elrevex.Android.Lost.Api.IGeofencingApi __this = global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.IGeofencingApi> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0 = global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.ILostApiClient> (native_p0, JniHandleOwnership.DoNotTransfer);
			// The incoming Java list is wrapped as an IList of string over Java's reference,
			// without ownership.
			global::System.Collections.Generic.IList<string> p1 = global::Android.Runtime.JavaList<string>.FromJniHandle (native_p1, JniHandleOwnership.DoNotTransfer);
			global::Com.Elrevex.Android.Lost.Api.PendingResult __ret = __this.RemoveGeofences (p0, p1);
			return JNIEnv.ToLocalJniHandle (__ret);
		}
#pragma warning restore 0169

		IntPtr id_removeGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_;

		// Metadata.xml XPath method reference: path="/api/package[@name='com.elrevex.android.lost.api']/class[@name='GeofencingApi']/method[@name='removeGeofences' and count(parameter)=2 and parameter[1][@type='com.elrevex.android.lost.api.LostApiClient'] and parameter[2][@type='java.util.List&lt;java.lang.String&gt;']]"
		public unsafe global::Com.Elrevex.Android.Lost.Api.PendingResult RemoveGeofences (global::Com.Elrevex.Android.Lost.Api.ILostApiClient p0, global::System.Collections.Generic.IList<string> p1)
		{
			if (id_removeGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_ == IntPtr.Zero)
				id_removeGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_ = JNIEnv.GetMethodID (class_ref, "removeGeofences", "(Lcom/elrevex/android/lost/api/LostApiClient;Ljava/util/List;)Lcom/elrevex/android/lost/api/PendingResult;");
			// As in the list form of AddGeofences, the string list becomes a Java list local
			// reference and is deleted in finally after the call.
			IntPtr native_p1 = global::Android.Runtime.JavaList<string>.ToLocalJniHandle (p1);
			try {
				JValue* __args = stackalloc JValue [2];
				__args [0] = new JValue (p0 == null ? IntPtr.Zero : ((global::Java.Lang.Object) p0).Handle);
				__args [1] = new JValue (native_p1);
				return global::Java.Lang.Object.GetObject<global::Com.Elrevex.Android.Lost.Api.PendingResult> (JNIEnv.CallObjectMethod  (Handle, id_removeGeofences_Lcom_elrevex_android_lost_api_LostApiClient_Ljava_util_List_, __args), JniHandleOwnership.TransferLocalRef);
			} finally {
				JNIEnv.DeleteLocalRef (native_p1);
			}
		}

	}
}
