using System;

namespace MobileCrm.Data.Logging.Usage.Impl.GA
{
    /// <summary>
    /// Provides extension methods for <see cref="CustomDimensionType"/>.
    /// </summary>
    internal static class CustomDimensionTypeExtensions
    {
        /// <summary>
        /// Returns the corresponding <see cref="CustomDimensionScope"/>  for the value of an enum.
        /// </summary>
        public static CustomDimensionScope GetScope(this CustomDimensionType type)
        {
            // The attribute is looked up on the enum type, not on the individual value, so every
            // member gets the same scope.
            var scope = type.GetType().GetField(type.ToString()).GetAttribute<ScopeAttribute>();
            // If the enum has no Scope attribute, the scope is Undefined.
            return scope == null ? CustomDimensionScope.Undefined : scope.Scope;
        }
    }
}
