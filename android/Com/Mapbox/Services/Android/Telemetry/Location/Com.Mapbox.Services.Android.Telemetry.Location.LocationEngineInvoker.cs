/*
 * Gives the abstract LocationEngine wrapper a concrete type, so an existing Java object of that
 * class can be wrapped and used from .NET. Each abstract member is implemented by calling the
 * matching Java method on the wrapped object. Members that LocationEngine already implements are
 * inherited and still go through the base class's own members table. This type only wraps objects
 * that Java created; it has no constructor that makes a new Java instance.
 */
using System;
using Android.Runtime;

namespace Com.Mapbox.Services.Android.Telemetry.Location {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']"
	[global::Android.Runtime.Register ("com/mapbox/services/android/telemetry/location/LocationEngine", DoNotGenerateAcw=true)]
	internal class LocationEngineInvoker : LocationEngine {

		/// <summary>
		/// Only wraps an existing handle; transfer decides whether this wrapper owns the JNI
		/// reference.
		/// </summary>
		public LocationEngineInvoker (IntPtr handle, JniHandleOwnership transfer) : base (handle, transfer) {}

		/// <summary>
		/// A separate members table that hides the base one and is tied to this type, so the
		/// abstract-method calls below resolve through it.
		/// </summary>
		internal static new readonly global::Java.Interop.JniPeerMembers _members = new global::Java.Interop.JniPeerMembers ("com/mapbox/services/android/telemetry/location/LocationEngine", typeof (LocationEngineInvoker));

		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		/// <summary>
		/// Reports the managed type recorded in the members table, which is this invoker, instead
		/// of the abstract base.
		/// </summary>
		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		public override unsafe bool IsConnected {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/method[@name='isConnected' and count(parameter)=0]"
			[Register ("isConnected", "()Z", "GetIsConnectedHandler")]
			get {
				// Calls the Java object's own isConnected; the result comes straight from Java.
				return _members.InstanceMethods.InvokeAbstractBooleanMethod ("isConnected.()Z", this, null);
			}
		}

		public override unsafe global::Android.Locations.Location LastLocation {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/method[@name='getLastLocation' and count(parameter)=0]"
			[Register ("getLastLocation", "()Landroid/location/Location;", "GetGetLastLocationHandler")]
			get {
				// The returned local reference is owned by the new Location wrapper; a zero handle
				// comes back as null.
				return global::Java.Lang.Object.GetObject<global::Android.Locations.Location> (_members.InstanceMethods.InvokeAbstractObjectMethod ("getLastLocation.()Landroid/location/Location;", this, null).Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/method[@name='activate' and count(parameter)=0]"
		[Register ("activate", "()V", "GetActivateHandler")]
		public override unsafe void Activate ()
		{
			// Runs the wrapped Java object's activate; any effects happen on the Java side.
			_members.InstanceMethods.InvokeAbstractVoidMethod ("activate.()V", this, null);
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/method[@name='deactivate' and count(parameter)=0]"
		[Register ("deactivate", "()V", "GetDeactivateHandler")]
		public override unsafe void Deactivate ()
		{
			// Runs the wrapped Java object's deactivate.
			_members.InstanceMethods.InvokeAbstractVoidMethod ("deactivate.()V", this, null);
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/method[@name='removeLocationUpdates' and count(parameter)=0]"
		[Register ("removeLocationUpdates", "()V", "GetRemoveLocationUpdatesHandler")]
		public override unsafe void RemoveLocationUpdates ()
		{
			// Calls removeLocationUpdates on the wrapped Java object; no managed state changes
			// here.
			_members.InstanceMethods.InvokeAbstractVoidMethod ("removeLocationUpdates.()V", this, null);
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEngine']/method[@name='requestLocationUpdates' and count(parameter)=0]"
		[Register ("requestLocationUpdates", "()V", "GetRequestLocationUpdatesHandler")]
		public override unsafe void RequestLocationUpdates ()
		{
			// Calls requestLocationUpdates on the wrapped Java object; updates then reach .NET
			// only through listeners registered on it.
			_members.InstanceMethods.InvokeAbstractVoidMethod ("requestLocationUpdates.()V", this, null);
		}

	}
}
