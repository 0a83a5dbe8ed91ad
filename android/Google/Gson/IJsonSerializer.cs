/*
 * Binds Gson's JsonSerializer callback, which converts an object of the registered type into a
 * JsonElement tree.
 */
using System;
using Android.Runtime;

namespace Google.Gson {
	[Register ("com/google/gson/JsonSerializer", "", "Google.Gson.IJsonSerializerInvoker")]
	[global::Java.Interop.JavaTypeParameters (new string [] {"T"})]
	public interface IJsonSerializer : IJavaObject, IDisposable {
		// p1 is the declared source type and p2 the context for serializing nested values through
		// Gson.
		[Register ("serialize", "(Ljava/lang/Object;Ljava/lang/reflect/Type;Lcom/google/gson/JsonSerializationContext;)Lcom/google/gson/JsonElement;", "GetSerialize_Ljava_lang_Object_Ljava_lang_reflect_Type_Lcom_google_gson_JsonSerializationContext_Handler:Google.Gson.IJsonSerializerInvoker, MapBoxSDK")]
		JsonElement Serialize (Java.Lang.Object p0, Java.Lang.Reflect.IType p1, IJsonSerializationContext p2);
	}
}
