using System;

namespace Renvaren.UI
{
	/// <summary>
	/// Script calls on an <see cref="IJavascriptBridge"/> with one callback for both outcomes.
	/// </summary>
	public static class JavascriptBridgeExtensions
	{
		/// <summary>
		/// Runs the script; callback gets (result, null) when it ends, or (null, error message) when it fails.
		/// </summary>
		/// <summary>
		/// Runs the script without waiting for its result.
		/// </summary>
		public static void InvokeScript(this IJavascriptBridge bridge, string jsScript)
		{
			bridge.InvokeScript(jsScript, null);
		}

		public static void InvokeScriptWithAsyncResult(this IJavascriptBridge bridge, string jsScript, Action<object, string> callback)
		{
			bridge.InvokeScript(jsScript, result => callback(result, null), error => callback(null, error));
		}
	}
}
