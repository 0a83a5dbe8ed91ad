/*
 * Binds Gson's JsonDeserializer callback, which turns a parsed JsonElement back into an object of
 * the registered type.
 */
using System;
using Android.Runtime;

namespace Google.Gson {
	[Register ("com/google/gson/JsonDeserializer", "", "Google.Gson.IJsonDeserializerInvoker")]
	[global::Java.Interop.JavaTypeParameters (new string [] {"T"})]
	public interface IJsonDeserializer : IJavaObject, IDisposable {
		// p1 is the requested type and p2 the context for delegating child elements back to Gson
		// instead of parsing them by hand.
		[Register ("deserialize", "(Lcom/google/gson/JsonElement;Ljava/lang/reflect/Type;Lcom/google/gson/JsonDeserializationContext;)Ljava/lang/Object;", "GetDeserialize_Lcom_google_gson_JsonElement_Ljava_lang_reflect_Type_Lcom_google_gson_JsonDeserializationContext_Handler:Google.Gson.IJsonDeserializerInvoker, MapBoxSDK")]
		Java.Lang.Object Deserialize (JsonElement p0, Java.Lang.Reflect.IType p1, IJsonDeserializationContext p2);
	}
}
