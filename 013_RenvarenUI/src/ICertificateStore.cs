using System.Collections.Generic;

namespace Renvaren.UI
{
    /// <summary>
    /// Certificates are looked up by thumbprint.
    /// </summary>
    public interface ICertificateStore
    {
        List<ClientCertificate> LoadAvailable();
        ClientCertificate Load(string thumbprint);
    }
}
