/*
 * Binds the generic Java ResultCallback interface, whose type parameter R is bounded by Result, as
 * a non-generic managed interface with one notification method.
 */
using System;
using Android.Runtime;

namespace Com.Elrevex.Android.Lost.Api
{
	// Metadata.xml XPath interface reference: path="/api/package[@name='com.elrevex.android.lost.api']/interface[@name='ResultCallback']"
	[global::Java.Interop.JavaTypeParameters (new string [] {"R extends com.elrevex.android.lost.api.Result"})]
	[global::Android.Runtime.Register ("com/elrevex/android/lost/api/ResultCallback", "", "Com.Elrevex.Android.Lost.Api.IResultCallbackInvoker")]
	public interface IResultCallback : global::Android.Runtime.IJavaObject, IDisposable {

		// R is erased to its bound in the descriptor, so p0 arrives as Java.Lang.Object. To reach
		// Status, convert it to IResult first, for example with JavaCast.
		[global::Android.Runtime.Register ("onResult", "(Lcom/elrevex/android/lost/api/Result;)V", "GetOnResult_Lcom_elrevex_android_lost_api_Result_Handler:Com.Elrevex.Android.Lost.Api.IResultCallbackInvoker, ElrevexLost")]
		void OnResult (global::Java.Lang.Object p0);
	}
}
