/*
 * Extends Signer with the organization and phone number of a Universign signer, both set only at
 * construction.
 */
namespace MobileCrm.Data.Integration.Universign
{
    public class UniversignSigner : Signer
    {
        public UniversignSigner(string email, string firstname, string lastname, uint? order = null,
            SignatureField signatureField = null, string organization = null, string phoneNumber = null) : base(
            email, firstname, lastname, order, signatureField)
        {
            PhoneNumber = phoneNumber;
            Organization = organization;
        }

        /// <summary>
        /// Private setters keep both values as the constructor received them, which is null by
        /// default.
        /// </summary>
        public string Organization { get; private set; }

        public string PhoneNumber { get; private set; }
    }
}
