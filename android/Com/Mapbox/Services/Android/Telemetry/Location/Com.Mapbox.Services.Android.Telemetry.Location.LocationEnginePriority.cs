/*
 * Publishes the Java location priority levels as int constants, from NoPower = 0 through LowPower
 * = 1 and BalancedPowerAccuracy = 2 to HighAccuracy = 3. Priority on LocationEngine takes these
 * plain ints. Because these are C# consts, their values are built into calling code at compile
 * time rather than read from Java at run time. The class can also wrap or create an instance of
 * the Java class, using the same members-table pattern as the other bindings.
 */
using System;
using Android.Runtime;

namespace Com.Mapbox.Services.Android.Telemetry.Location {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEnginePriority']"
	[global::Android.Runtime.Register ("com/mapbox/services/android/telemetry/location/LocationEnginePriority", DoNotGenerateAcw=true)]
	public class LocationEnginePriority : global::Java.Lang.Object {
		// Metadata.xml XPath field reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEnginePriority']/field[@name='BALANCED_POWER_ACCURACY']"
		[Register ("BALANCED_POWER_ACCURACY")]
		public const int BalancedPowerAccuracy = (int) 2;

		// Metadata.xml XPath field reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEnginePriority']/field[@name='HIGH_ACCURACY']"
		[Register ("HIGH_ACCURACY")]
		public const int HighAccuracy = (int) 3;

		// Metadata.xml XPath field reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEnginePriority']/field[@name='LOW_POWER']"
		[Register ("LOW_POWER")]
		public const int LowPower = (int) 1;

		// Metadata.xml XPath field reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEnginePriority']/field[@name='NO_POWER']"
		[Register ("NO_POWER")]
		public const int NoPower = (int) 0;

		/// <summary>
		/// Members table for the Java class; the constructor below resolves through it.
		/// </summary>
		internal static readonly global::Java.Interop.JniPeerMembers _members = new XAPeerMembers ("com/mapbox/services/android/telemetry/location/LocationEnginePriority", typeof (LocationEnginePriority));

		/// <summary>
		/// JNI class handle, looked up through the members table each time.
		/// </summary>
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
			get { return typeof (LocationEnginePriority); }
		}

		/// <summary>
		/// Wraps an existing Java reference; transfer sets who owns it.
		/// </summary>
		protected LocationEnginePriority (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		// Metadata.xml XPath constructor reference: path="/api/package[@name='com.mapbox.services.android.telemetry.location']/class[@name='LocationEnginePriority']/constructor[@name='LocationEnginePriority' and count(parameter)=0]"
		[Register (".ctor", "()V", "")]
		public unsafe LocationEnginePriority () : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// Skips creation when a Java peer is already attached, so only one exists.
			if (((global::Java.Lang.Object) this).Handle != IntPtr.Zero)
				return;

			// Allocates the Java object for the runtime type, so a managed subclass gets its
			// matching Java class.
			var __r = _members.InstanceMethods.StartCreateInstance ("()V", GetType (), null);
			SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
			// Runs the Java ()V constructor after the handle is set, so the managed object is
			// linked before the constructor runs.
			_members.InstanceMethods.FinishCreateInstance ("()V", this, null);
		}

	}
}
