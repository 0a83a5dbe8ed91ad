/*
 * Binds Gson's Expose annotation, whose Deserialize and Serialize flags ("()Z", a Java boolean)
 * tell Gson separately whether a marked field may be read from or written to JSON.
 */
using System;
using Android.Runtime;

namespace Google.Gson.Annotations {
	[Register ("com/google/gson/annotations/Expose", "", "Google.Gson.Annotations.IExposeInvoker")]
	public interface IExpose : Java.Lang.Annotation.IAnnotation, IJavaObject, IDisposable {

		[Register ("deserialize", "()Z", "GetDeserializeHandler:Google.Gson.Annotations.IExposeInvoker, MapBoxSDK")]
		bool Deserialize ();

		[Register ("serialize", "()Z", "GetSerializeHandler:Google.Gson.Annotations.IExposeInvoker, MapBoxSDK")]
		bool Serialize ();

	}
}
