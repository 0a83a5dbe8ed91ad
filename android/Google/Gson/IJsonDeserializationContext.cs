/*
 * Binds the context Gson passes into custom deserializers so nested JSON can go back through
 * Gson's registered adapters.
 */
using System;
using Android.Runtime;

namespace Google.Gson {
	[Register ("com/google/gson/JsonDeserializationContext", "", "Google.Gson.IJsonDeserializationContextInvoker")]
	public interface IJsonDeserializationContext : IJavaObject, IDisposable {

		/// <summary>
		/// p1 carries the full target type, generics included, and the result comes back as
		/// Java.Lang.Object for the caller to cast.
		/// </summary>
		[global::Java.Interop.JavaTypeParameters (new string [] {"T"})]
		[Register ("deserialize", "(Lcom/google/gson/JsonElement;Ljava/lang/reflect/Type;)Ljava/lang/Object;", "GetDeserialize_Lcom_google_gson_JsonElement_Ljava_lang_reflect_Type_Handler:Google.Gson.IJsonDeserializationContextInvoker, MapBoxSDK")]
		Java.Lang.Object Deserialize (JsonElement p0, Java.Lang.Reflect.IType p1);

	}
}
