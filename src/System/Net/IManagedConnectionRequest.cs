/*
 * Declares GetConnection, which returns a disposable handle for a given key object.
 */
namespace System.Net
{
    public interface IManagedConnectionRequest
    {
        IDisposable GetConnection(object key);
    }
}
