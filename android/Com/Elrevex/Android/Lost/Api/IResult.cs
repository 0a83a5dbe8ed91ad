using System;
using Android.Runtime;

namespace Com.Elrevex.Android.Lost.Api
{
	// Metadata.xml XPath interface reference: path="/api/package[@name='com.elrevex.android.lost.api']/interface[@name='Result']"
	[global::Android.Runtime.Register ("com/elrevex/android/lost/api/Result", "", "Com.Elrevex.Android.Lost.Api.IResultInvoker")]
	public interface IResult : global::Android.Runtime.IJavaObject, IDisposable {
		
		/// <summary>
		/// Property type ApiStatus binds to the Java class com.elrevex.android.lost.api.Status, as
		/// the getStatus descriptor shows.
		/// </summary>
		global::Com.Elrevex.Android.Lost.Api.ApiStatus Status {
			[global::Android.Runtime.Register ("getStatus", "()Lcom/elrevex/android/lost/api/Status;", "GetGetStatusHandler:Com.Elrevex.Android.Lost.Api.IResultInvoker, ElrevexLost")] get;
		}

	}
}
