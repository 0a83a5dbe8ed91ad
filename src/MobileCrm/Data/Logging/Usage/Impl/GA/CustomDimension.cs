/*
 * Pairs a custom dimension type with a value that is normalized by ForGA when the dimension is
 * constructed. Equality compares type and normalized value, and the hash comes from the
 * "Type=Value" text. ScopeAttribute tags enum fields with a single CustomDimensionScope.
 */
using System;

namespace MobileCrm.Data.Logging.Usage.Impl.GA
{
    internal struct CustomDimension
    {
        public CustomDimension(CustomDimensionType type, string value)
            {
            Type = type;
            // Stored already passed through ForGA, so Equals and ToString work on the converted
            // text rather than the caller's string.
            Value = value.ForGA();
            }

        public CustomDimensionType Type { get; }
        public string Value { get; }

        public override bool Equals(object obj)
            {
            if (!(obj is CustomDimension))
                return false;

            CustomDimension other = (CustomDimension)obj;
            return Type == other.Type && Value == other.Value;
            }

        public override int GetHashCode()
            {
            // Built from the same Type and Value that Equals compares, so equal dimensions always
            // produce the same text and the same hash.
            return ToString().GetHashCode();
            }

        public override string ToString()
            {
            return $"{Type}={Value}";
            }
        }

    /// <summary>
    /// AllowMultiple is false, so an enum member declares exactly one scope.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    internal sealed class ScopeAttribute : Attribute
    {
        public ScopeAttribute(CustomDimensionScope scope)
            {
            Scope = scope;
            }

        public CustomDimensionScope Scope { get; private set; }
        }
}
