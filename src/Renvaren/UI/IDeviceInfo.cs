/*
 * Device identity; Name, OSVersion, Model and BuildInfo are marked for JSON, Platform is not.
 */
namespace Renvaren.UI
{
    public interface IDeviceInfo
    {
        [JsonProperty]
        string Name { get; }

        [JsonProperty]
        string OSVersion { get; }

        [JsonProperty]
        string Model { get; }

        [JsonProperty]
        string BuildInfo { get; }

        string Platform { get; }
    }
}
