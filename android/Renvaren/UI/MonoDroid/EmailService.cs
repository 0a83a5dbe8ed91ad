/*
 * Sends email on behalf of callers by passing each request, along with the activity stored at
 * construction, to Platform.SendEmail.
 */
using System.Collections.Generic;
using Android.Graphics;
using Android.App;
using Android.Content;
using Android.Net;

namespace Renvaren.UI.MonoDroid
{
	public class EmailService : IEmailService
	{
		Activity _activity;

		public EmailService(BaseActivity activity)
		{
			_activity = activity;
		}

		public void SendEmail(string address, string subject, string body, List<EmailAttachment> attachments)
		{
			Platform.SendEmail(_activity, address, subject, body, attachments);
		}
	}
}
