/*
 * Four application lifecycle states: Started 0, Stopped 1, Paused 2 and Resumed 3.
 */
namespace Renvaren.UI
{
    public enum ApplicationState
    {
        Started,
        Stopped,
        Paused,
        Resumed
    }
}
