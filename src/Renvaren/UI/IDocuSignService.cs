/*
 * Builds a signing request from untyped parts: CreateTab results go into CreateRecipient, and the
 * objects from CreateDocument, CreateRecipient and CreateCustomTextField are then passed to
 * SignEnvelope, while Login supplies tokens and IsAuthenticated reports the session.
 */
using System;
using System.Collections.Generic;

namespace Renvaren.UI
{
    public interface IDocuSignService
    {
        bool IsAuthenticated { get; }

        Object CreateDocument(String name, Int64 id, String filePath);

        Object CreateRecipient(Int32 order, String signerName, String signerEmail, IEnumerable<Object> tabs);

        Object CreateTab(Int64 documentId, Int64 recipientId, Int32? pageNumber, Int32? xPos, Int32? yPos, Int32? width, Int32? height);
        
        Object CreateCustomTextField(Int64 fieldId, String name, String value);

        void Login(String accessToken, String refreshToken, DateTime utcExpiration, bool clearCachedData = false);

        String SignEnvelope(String name, Object document, IEnumerable<Object> signers, IEnumerable<Object> customTextFields);

        void SyncAllEnvelopes(SyncAllEnvelopesCallback callback, bool deleteCachedEnvelopes);
    }
}
