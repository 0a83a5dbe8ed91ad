/*
 * Holds one feature flag's on/off state and optional string value; ToString renders both, showing
 * "null" when there is no value.
 */
namespace MobileCrm.Features
{
    internal sealed class FeatureFlagValue
    {
        public FeatureFlagValue(bool enabled, string value = null)
        {
            Enabled = enabled;
            Value = value;
        }
        
        public bool Enabled { get; }
        public string Value { get; }

        public override string ToString()
        {
            return $"{Enabled}:{Value ?? "null"}";
        }
    }
}
