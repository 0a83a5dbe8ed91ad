/*
 * Binds Gson's SerializedName annotation, which replaces a field's JSON key with Value.
 */
using System;
using Android.Runtime;

namespace Google.Gson.Annotations {
	[Register ("com/google/gson/annotations/SerializedName", "", "Google.Gson.Annotations.ISerializedNameInvoker")]
	public interface ISerializedName : Java.Lang.Annotation.IAnnotation, IJavaObject, IDisposable {
		/// <summary>
		/// The "()[Ljava/lang/String;" signature maps to a string array; these extra keys are
		/// accepted only when reading JSON, never written.
		/// </summary>
		[Register ("alternate", "()[Ljava/lang/String;", "GetAlternateHandler:Google.Gson.Annotations.ISerializedNameInvoker, MapBoxSDK")]
		string[] Alternate ();

		[Register ("value", "()Ljava/lang/String;", "GetValueHandler:Google.Gson.Annotations.ISerializedNameInvoker, MapBoxSDK")]
		string Value ();

	}
}
