/*
 * Binds Gson's JsonAdapter annotation: Value returns the Java class Gson instantiates to convert
 * the annotated type or field.
 */
using System;
using Android.Runtime;

namespace Google.Gson.Annotations {
	[Register ("com/google/gson/annotations/JsonAdapter", "", "Google.Gson.Annotations.IJsonAdapterInvoker")]
	public interface IJsonAdapter : Java.Lang.Annotation.IAnnotation, IJavaObject, IDisposable {
		/// <summary>
		/// When true, Gson wraps that adapter so null values are handled without reaching it.
		/// </summary>
		[Register ("nullSafe", "()Z", "GetNullSafeHandler:Google.Gson.Annotations.IJsonAdapterInvoker, MapBoxSDK")]
		bool NullSafe ();

		[Register ("value", "()Ljava/lang/Class;", "GetValueHandler:Google.Gson.Annotations.IJsonAdapterInvoker, MapBoxSDK")]
		Java.Lang.Class Value ();

	}
}
