/*
 * Declares one method that takes a client certificate password string.
 */
namespace System.Net
{
    public interface IClientCertificateFactory
    {
        void SetClientCertificatePassword(string password);
    }
}
