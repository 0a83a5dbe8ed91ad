/*
 * Adds DocuSign signing state to a Signer: the signer's JSON payload, the signing URL, and a
 * signed flag that starts false.
 */
namespace MobileCrm.Data.Integration.Universign
{
    public class DocusignSigner : Signer
    {
        /// <summary>
        /// Holds the constructor's payload, or null when none was passed.
        /// </summary>
        public string SignerJson;
        public string SigningUrl;
        public bool HasSigned;
        public DocusignSigner(string email, string firstname, string lastname, uint? order = null,
            SignatureField signatureField = null, string jsonPayload = null, string signingUrl = null) : base(
            email, firstname, lastname, order, signatureField)
        {
            SignerJson = jsonPayload;
            SigningUrl = signingUrl;
            HasSigned = false;
        }
    }
}
