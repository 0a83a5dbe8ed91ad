/*
 * Sends one email to an address with a subject, body and attachments.
 */
using System.Collections.Generic;

namespace Renvaren.UI
{
    public interface IEmailService
    {
        void SendEmail(string address, string subject, string body, List<EmailAttachment> attachments);
    }
}
