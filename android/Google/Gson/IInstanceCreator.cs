/*
 * Binds Gson's InstanceCreator, which Gson calls to build objects of a type it cannot construct by
 * itself.
 */
using System;
using Android.Runtime;

namespace Google.Gson {
	[global::Java.Interop.JavaTypeParameters (new string [] {"T"})]
	[Register ("com/google/gson/InstanceCreator", "", "Google.Gson.IInstanceCreatorInvoker")]
	public interface IInstanceCreator : IJavaObject, IDisposable {

		// Returns Java.Lang.Object because T is erased in the JNI signature; p0 is the exact
		// requested type, possibly generic.
		[Register ("createInstance", "(Ljava/lang/reflect/Type;)Ljava/lang/Object;", "GetCreateInstance_Ljava_lang_reflect_Type_Handler:Google.Gson.IInstanceCreatorInvoker, MapBoxSDK")]
		Java.Lang.Object CreateInstance (Java.Lang.Reflect.IType p0);
	}
}
