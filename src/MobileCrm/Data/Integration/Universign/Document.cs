using System.Collections.Generic;

namespace MobileCrm.Data.Integration.Universign
{
	/// <summary>
	/// A document to sign (or signed): its name, content, MIME type and signature fields.
	/// </summary>
	public class Document
	{
		public Document(string name, string content, string mimeType, List<SignatureField> signatureFields = null)
		{
			Name = name;
			Content = content;
			MimeType = mimeType;
			SignatureFields = signatureFields;
		}

		public string Name { get; private set; }
		/// <summary>
		/// The content, base64 encoded.
		/// </summary>
		public string Content { get; set; }
		public string MimeType { get; private set; }
		public List<SignatureField> SignatureFields { get; private set; }

		/// <summary>
		/// Makes sure there is a list of signature fields to add to.
		/// </summary>
		public void InitializeSignatureFields()
		{
			if (SignatureFields == null)
				SignatureFields = new List<SignatureField>();
		}
	}
}
