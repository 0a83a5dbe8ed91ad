/*
 * Binds the context Gson passes to custom serializers so child objects are converted with the same
 * Gson settings and adapters.
 */
using System;
using Android.Runtime;

namespace Google.Gson {
	[Register ("com/google/gson/JsonSerializationContext", "", "Google.Gson.IJsonSerializationContextInvoker")]
	public interface IJsonSerializationContext : IJavaObject, IDisposable {

		[Register ("serialize", "(Ljava/lang/Object;)Lcom/google/gson/JsonElement;", "GetSerialize_Ljava_lang_Object_Handler:Google.Gson.IJsonSerializationContextInvoker, MapBoxSDK")]
		JsonElement Serialize (Java.Lang.Object p0);


		/// <summary>
		/// Passing p1 makes Gson use that declared type, generics included, rather than the runtime
		/// class of p0.
		/// </summary>
		[Register ("serialize", "(Ljava/lang/Object;Ljava/lang/reflect/Type;)Lcom/google/gson/JsonElement;", "GetSerialize_Ljava_lang_Object_Ljava_lang_reflect_Type_Handler:Google.Gson.IJsonSerializationContextInvoker, MapBoxSDK")]
		JsonElement Serialize (Java.Lang.Object p0, Java.Lang.Reflect.IType p1);

	}
}
