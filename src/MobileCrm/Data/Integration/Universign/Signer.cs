/*
 * Holds a signer's email, first and last name, optional order and optional signature field, with a
 * display name built from the two names.
 */
namespace MobileCrm.Data.Integration.Universign
{
	/// <summary>
	/// A person who signs a document of a signature transaction, in signing order.
	/// </summary>
	public class Signer
	{
		public Signer(string email, string firstname, string lastname, uint? order = null, SignatureField signatureField = null)
		{
			Email = email;
			Firstname = firstname;
			Lastname = lastname;
			Order = order;
			SignatureField = signatureField;
		}

		public string Email { get; private set; }
		public string Firstname { get; private set; }
		public string Lastname { get; private set; }
		public uint? Order { get; private set; }
		public SignatureField SignatureField { get; private set; }

		public string Name
		{
			// Null parts concatenate as empty, and Trim drops the joining space when one name is
			// missing: null and "Doe" give "Doe".
			get { return (Firstname + " " + Lastname).Trim(); }
		}

		public void RemoveSignatureField()
		{
			SignatureField = null;
		}
	}
}
