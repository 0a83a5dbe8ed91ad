/*
 * Binds Gson's Until annotation; Value, a Java double, is the version from which the member is
 * left out when Gson has a version set.
 */
using System;
using Android.Runtime;

namespace Google.Gson.Annotations {
	[Register ("com/google/gson/annotations/Until", "", "Google.Gson.Annotations.IUntilInvoker")]
	public interface IUntil : Java.Lang.Annotation.IAnnotation, IJavaObject, IDisposable {
		[Register ("value", "()D", "GetValueHandler:Google.Gson.Annotations.IUntilInvoker, MapBoxSDK")]
		double Value ();
	}
}
