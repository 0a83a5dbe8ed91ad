/*
 * Three connection stages in numeric order: None 0, Connecting 1, Connected 2.
 */
namespace Renvaren.UI
{
    public enum ConnectionState
    {
        None,
        Connecting,
        Connected
    }
}
