using System;
using System.Collections.Generic;

namespace MobileCrm.Data.Integration.Universign
{
	/// <summary>
	/// A signature transaction (envelope): documents sent to signers, its server id, signing URL and status.
	/// </summary>
	public class Transaction
	{
		public Transaction(List<Document> documents, List<Signer> signers)
		{
			Documents = documents;
			Signers = signers;
			Status = TransactionStatus.New;
		}

		public Transaction(Document document, List<Signer> signers)
			: this(new List<Document> { document }, signers)
		{
		}

		public string Id { get; set; }
		public string ServerId { get; set; }
		public List<Document> Documents { get; private set; }
		public List<Signer> Signers { get; private set; }
		public TransactionStatus Status { get; set; }
		public string SignatureProcessUrl { get; set; }
		public Exception Exception { get; set; }

		/// <summary>
		/// The signing is done: the signed document replaces the documents sent.
		/// </summary>
		public void Complete(Document signedDocument)
		{
			Documents = new List<Document> { signedDocument };
			Status = TransactionStatus.Completed;
		}
	}
}
