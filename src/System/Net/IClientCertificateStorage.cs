/*
 * Exposes a settable client certificate collection; DotNetHttpWebRequest implements it.
 */
using System.Security.Cryptography.X509Certificates;

namespace System.Net
{
    public interface IClientCertificateStorage
    {
        X509CertificateCollection ClientCertificates { get; set; }
    }
}
