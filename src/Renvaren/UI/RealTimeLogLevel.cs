/*
 * Log detail levels, with Off set to -1, below Normal at 0.
 */
namespace Renvaren.UI
{
    public enum RealTimeLogLevel
    {
        Off = -1,
        Normal = 0,
        Diagnostic = 1
    }
}
