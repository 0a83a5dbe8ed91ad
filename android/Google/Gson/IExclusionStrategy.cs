/*
 * Lets .NET code supply a Gson exclusion rule: Gson asks ShouldSkipClass for each type and
 * ShouldSkipField for each field, and drops whatever returns true.
 */
using System;
using Android.Runtime;

namespace Google.Gson {
	[Register ("com/google/gson/ExclusionStrategy", "", "Google.Gson.IExclusionStrategyInvoker")]
	public interface IExclusionStrategy : IJavaObject, IDisposable {
		[Register ("shouldSkipClass", "(Ljava/lang/Class;)Z", "GetShouldSkipClass_Ljava_lang_Class_Handler:Google.Gson.IExclusionStrategyInvoker, MapBoxSDK")]
		bool ShouldSkipClass (Java.Lang.Class p0);

		/// <summary>
		/// p0 describes the field, so the decision can rest on its name, type or annotations.
		/// </summary>
		[Register ("shouldSkipField", "(Lcom/google/gson/FieldAttributes;)Z", "GetShouldSkipField_Lcom_google_gson_FieldAttributes_Handler:Google.Gson.IExclusionStrategyInvoker, MapBoxSDK")]
		bool ShouldSkipField (FieldAttributes p0);
	}
}
