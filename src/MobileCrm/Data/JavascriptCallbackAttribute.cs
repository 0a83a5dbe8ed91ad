using System;

namespace MobileCrm.Data
{
    /// <summary>
    /// Attribute which marks JS command for metadata generator.
    /// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class JavascriptCallbackAttribute : Attribute
	{
	    /// <summary>
	    /// JS command.
	    /// </summary>
		public string Command { get; private set; }
        /// <summary>
        /// Instantiates new instance.
        /// </summary>
        /// <param name="command">JS command.</param>
		public JavascriptCallbackAttribute(string command)
		{
			this.Command = command;
		}
	}

    /// <summary>
    /// Applies to properties too and is inherited, so overrides keep the setting unless they
    /// redeclare it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited = true)]
    public sealed class JavascriptInvokeAttribute : Attribute
    {
        public bool AllowInvoke { get; set; }
        /// <summary>
        /// The argument defaults to true, so using the attribute without arguments allows the call.
        /// </summary>
        public JavascriptInvokeAttribute(bool allowInvoke = true)
        {
            this.AllowInvoke = allowInvoke;
        }
    }
}
