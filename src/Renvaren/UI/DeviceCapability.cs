/*
 * Two capability enums: DeviceCapability is a flag set whose distinct bits are powers of two from
 * 1 to 2048, with Geolocation, Holographic and PhoneCalls as aliases of existing bits, while
 * DeviceCapabilityPermission numbers permission kinds from Camera 0 to Video 4.
 */
using System;

namespace Renvaren.UI
{
    [Flags]
    public enum DeviceCapability
    {
        None = 0,
        MakePhoneCalls = 1,
        HasMapView = 2,
        HasListInlineButtons = 4,
        HasTouchId = 8,
        HasHolographicScene = 16,
        HasHoustonCalls = 32,
        // Names the callers use.
        DoubleBuffering = 64,
        SoftKeyWithClearText = 128,
        DynamicStyleChange = 256,
        Location = 512,
        Geolocation = Location,
        Holographic = HasHolographicScene,
        PhoneCalls = MakePhoneCalls,
        Browsing = 1024,
        Email = 2048,
    }

    public enum DeviceCapabilityPermission
    {
        Camera,
        Microphone,
        Gallery,
        // Names the callers use for the same values.
        DeviceCapabilityRequiredCamera = Camera,
        Voice = Microphone,
        Location = 3,
        Video = 4,
    }
}
