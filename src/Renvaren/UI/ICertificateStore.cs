/*
 * Loads client certificates, either all available ones or one by thumbprint; ClientCertificate is
 * an alias set by the using directive.
 */
using System.Collections.Generic;

namespace Renvaren.UI
{
    using ClientCertificate = Renvaren.Controls.OutlookControls.ClientCertificate;
    public interface ICertificateStore
    {
        List<ClientCertificate> LoadAvailable();
        ClientCertificate Load(string thumbprint);
    }
}
