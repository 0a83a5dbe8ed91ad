using System;

namespace Renvaren.UI
{
    /// <summary>
    /// Specifies that a property should be transferred to JSON object.
    /// </summary>
    /// <remarks>
    /// The android library uses this class to serialize/deserialize property values.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Method	| AttributeTargets.Property, Inherited = true)]
    public sealed class JsonPropertyAttribute : Attribute
    {

        /// <summary>
        /// Name of the property in JSON object.
        /// </summary>
        public string PropertyName { get; private set; }

        /// <summary>
        /// Optional. Type in which to serialize the value.
        /// </summary>
        public Type[] SerializedAs { get; set; }

        public bool IgnoreNull { get; set;}

        /// <summary>
        /// Leaves PropertyName null.
        /// </summary>
        public JsonPropertyAttribute() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonPropertyAttribute"/> class.
        /// </summary>
        /// <param name="propName">See <see cref="PropertyName"/>.</param>
		public JsonPropertyAttribute(string propName)
		{
			this.PropertyName = propName;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="JsonPropertyAttribute"/> class.
		/// </summary>
		/// <param name="propName">See <see cref="PropertyName"/>.</param>
		/// <param name="ignoreNull">See <see cref="IgnoreNull"/>.</param>
		public JsonPropertyAttribute(string propName, bool ignoreNull)
		{
			this.PropertyName = propName;
			this.IgnoreNull = ignoreNull;
		}

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonPropertyAttribute"/> class.
        /// </summary>
        /// <param name="propName">See <see cref="PropertyName"/>.</param>
        /// <param name="serializeAs">If specified the <see cref="SerializedAs"/> is set.</param>
		public JsonPropertyAttribute(string propName, params Type[] serializeAs)
		{
			this.PropertyName = propName;
			this.SerializedAs = serializeAs;
		}
	}

    /// <summary>
    /// Specifies whether the Javascript Bridge is able to invoke this method or property.
    /// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited = true)]
	public sealed class JSBridgeInvokeAttribute : Attribute
	{
		public bool AllowInvoke { get; set; }

		/// <summary>
		/// The parameterless attribute usage allows invocation.
		/// </summary>
		public JSBridgeInvokeAttribute(bool allowInvoke = true, bool mainThread = false)
		{
			this.AllowInvoke = allowInvoke;
			this.MainThread = mainThread;
		}

		/// <summary>
		/// Invocation is allowed only to a user licensed for the product.
		/// </summary>
		public JSBridgeInvokeAttribute(Renvaren.Common.LicenseProduct product) : this(true)
		{
			this.Product = product;
		}

		/// <summary>
		/// The product licence that the invocation needs; null when it needs none.
		/// </summary>
		public Renvaren.Common.LicenseProduct? Product { get; private set; }

		/// <summary>
		/// The invocation must run on the UI thread.
		/// </summary>
		public bool MainThread { get; private set; }
	}
}
