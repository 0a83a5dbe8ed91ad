// Stand-in for the Renvaren.Controls.OutlookControls toolkit library: the client certificate wrapper
// (its own file, so the WinUI build compiles it too).
using System.Security.Cryptography.X509Certificates;

namespace Renvaren.Controls.OutlookControls
{
    /// <summary>A certificate of the user's store offered for client authentication.</summary>
    public class ClientCertificate
    {
        /// <summary>The client-authentication application policy.</summary>
        public const string OID = "1.3.6.1.5.5.7.3.2";
        public ClientCertificate(string name, string thumbprint, X509Certificate2 certificate) { Name = name; Thumbprint = thumbprint; Certificate = certificate; }
        public string Name { get; }
        public string Thumbprint { get; }
        public X509Certificate2 Certificate { get; }
        public override string ToString() => Name;
    }
}
