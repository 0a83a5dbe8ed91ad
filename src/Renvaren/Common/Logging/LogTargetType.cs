/*
 * Log target kinds numbered 0 to 4; JsonFile is the default.
 */
namespace Renvaren.Common.Logging
{
    public enum LogTargetType
    {
        JsonFile = 0,

        SyncLog = 1,

        JsBridge = 2,

        Mdm = 3,

        SecMan = 4,
    }
}
