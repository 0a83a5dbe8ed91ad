/*
 * Binds Gson's Since annotation; Value, a Java double, is the version from which the member is
 * included once Gson has a version set.
 */
using System;
using Android.Runtime;

namespace Google.Gson.Annotations {
	[Register ("com/google/gson/annotations/Since", "", "Google.Gson.Annotations.ISinceInvoker")]
	public interface ISince : Java.Lang.Annotation.IAnnotation, IJavaObject, IDisposable {
		[Register ("value", "()D", "GetValueHandler:Google.Gson.Annotations.ISinceInvoker, MapBoxSDK")]
		double Value ();
	}
}
