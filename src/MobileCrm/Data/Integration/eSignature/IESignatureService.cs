/*
 * E-signature contract: trade an authorization code for an access token, read the user name, open
 * a transaction for a document and signers, and fetch the signed document for a transaction.
 */
using System.Collections.Generic;
using MobileCrm.Data.Integration.Universign;

namespace MobileCrm.Data.Integration.eSignature;
public interface IESignatureService
{
    string GetAccessToken(string code, string clientId, string clientSecret, string redirectUri);
    string GetUserName(string accessToken);
    Transaction CreateTransaction(Document document, List<Signer> signers, string language = null, string authHeader = null);
    Document RequestSignedDocument(Transaction transaction, string authHeader = null);
}
