/*
 * Lets .NET code decide JSON key names: Gson passes each reflected Java field p0 to TranslateName
 * and uses the returned string as its key.
 */
using System;
using Android.Runtime;

namespace Google.Gson {
	[Register ("com/google/gson/FieldNamingStrategy", "", "Google.Gson.IFieldNamingStrategyInvoker")]
	public interface IFieldNamingStrategy : IJavaObject, IDisposable {
		[Register ("translateName", "(Ljava/lang/reflect/Field;)Ljava/lang/String;", "GetTranslateName_Ljava_lang_reflect_Field_Handler:Google.Gson.IFieldNamingStrategyInvoker, MapBoxSDK")]
		string TranslateName (Java.Lang.Reflect.Field p0);
	}
}
