/*
 * Binds Gson's TypeAdapterFactory, through which Gson asks for a TypeAdapter for each type it must
 * convert.
 */
using System;
using Google.Gson.Reflect;
using Android.Runtime;

namespace Google.Gson {
	[Register ("com/google/gson/TypeAdapterFactory", "", "Google.Gson.ITypeAdapterFactoryInvoker")]
	public interface ITypeAdapterFactory : IJavaObject, IDisposable {

		/// <summary>
		/// Returning null means this factory does not handle p1, and Gson moves on to its next
		/// factory.
		/// </summary>
		[global::Java.Interop.JavaTypeParameters (new string [] {"T"})]
		[Register ("create", "(Lcom/google/gson/Gson;Lcom/google/gson/reflect/TypeToken;)Lcom/google/gson/TypeAdapter;", "GetCreate_Lcom_google_gson_Gson_Lcom_google_gson_reflect_TypeToken_Handler:Google.Gson.ITypeAdapterFactoryInvoker, MapBoxSDK")]
		TypeAdapter Create (Gson p0, TypeToken p1);
	}
}
