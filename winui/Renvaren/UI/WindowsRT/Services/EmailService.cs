/*
 * Sends an email either through the Windows compose window or by writing an Outlook .msg file and
 * opening it. SendEmail picks the route: with no attachments it goes straight to SendEmailLegacy;
 * otherwise ConstructEmail saves the message with MsgKit, and only on success does
 * OpenOutlookEmail launch that file. OpenOutlookEmail falls back to SendEmailLegacy when no app
 * can open the file. Both builders turn a ';'-separated address string into separate To
 * recipients. Exceptions go to Platform.ExceptionLogger, when one is set, instead of reaching the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;
using Windows.Storage.Streams;
using Windows.ApplicationModel.Email;
using Microsoft.Win32;
using MsgKit;
using MsgKit.Enums;

namespace Renvaren.UI.WindowsRT.Services;

internal class EmailService : IEmailService
{
	/// <summary>
	/// ConstructEmail writes this one cache file and OpenOutlookEmail reads it back, so every .msg
	/// send overwrites the file from the previous one.
	/// </summary>
	private readonly string cachedFilePath = Path.Combine(ApplicationData.Current.LocalCacheFolder.Path, "tmp.msg");

	public void SendEmail(string address, string subject, string body, List<EmailAttachment> attachments)
	{
		// A null or empty attachment list never touches the .msg file.
		if (attachments == null || attachments.Count == 0)
		{
			SendEmailLegacy(address, subject, body, attachments);
		}
		else if (ConstructEmail(address, subject, body, attachments))
		{
			OpenOutlookEmail(address, subject, body, attachments);
		}
	}

	/// <summary>
	/// Declared async void, so callers cannot await it or see its errors; every failure inside ends
	/// in the catch below.
	/// </summary>
	public async void SendEmailLegacy(string address, string subject, string body, List<EmailAttachment> attachments)
	{
		try
		{
			EmailMessage emailMessage = new EmailMessage();
			if (!string.IsNullOrEmpty(address))
			{
				string[] array = address.Split(';');
				foreach (string recipient in array)
				{
					emailMessage.To.Add(new EmailRecipient(recipient));
				}
			}
			if (!string.IsNullOrEmpty(subject))
			{
				emailMessage.Subject = subject;
			}
			if (!string.IsNullOrEmpty(body))
			{
				emailMessage.Body = body;
			}
			// The in-memory streams are kept in this list so they stay open while the compose
			// window may still read them. They are disposed only after it returns.
			List<IRandomAccessStream> list = new List<IRandomAccessStream>();
			if (attachments != null)
			{
				foreach (EmailAttachment attachment in attachments)
				{
					InMemoryRandomAccessStream inMemoryRandomAccessStream = new InMemoryRandomAccessStream();
					using (IOutputStream output = inMemoryRandomAccessStream.GetOutputStreamAt(0uL))
					{
						// Copies the attachment's byte array into the in-memory stream;
						// CopyAndCloseAsync also closes the output stream.
						await RandomAccessStream.CopyAndCloseAsync(attachment.Data.AsBuffer().AsStream().AsInputStream(), output);
						RandomAccessStreamReference streamRef = RandomAccessStreamReference.CreateFromStream(inMemoryRandomAccessStream);
						Windows.ApplicationModel.Email.EmailAttachment emailAttachment = new Windows.ApplicationModel.Email.EmailAttachment(attachment.FileName, streamRef);
						if (!string.IsNullOrEmpty(attachment.MimeType))
						{
							emailAttachment.MimeType = attachment.MimeType;
						}
						emailMessage.Attachments.Add(emailAttachment);
						list.Add(inMemoryRandomAccessStream);
					}
				}
			}
			// The awaited compose call has to finish before the attachment streams are disposed
			// below.
			await EmailManager.ShowComposeNewEmailAsync(emailMessage);
			foreach (IRandomAccessStream item in list)
			{
				item.Dispose();
			}
			emailMessage = null;
		}
		catch (Exception ex)
		{
			Action<object> exceptionLogger = Platform.ExceptionLogger;
			if (exceptionLogger != null)
			{
				exceptionLogger(ex);
			}
		}
	}

	private bool ConstructEmail(string address, string subject, string body, List<EmailAttachment> attachments)
	{
		try
		{
			// The sender name and address are left empty.
			using (Email email = new Email(new Sender(string.Empty, string.Empty, AddressType.Smtp, MessageFormat.TextAndHtml, false, true), subject, true, false, false))
			{
				if (!string.IsNullOrEmpty(address))
				{
					string[] array = address.Split(';');
					foreach (string recipient in array)
					{
						email.Recipients.AddTo(recipient);
					}
				}
				email.BodyText = body;
				// Each attachment's MemoryStream must stay open until Save has written the file,
				// so disposal waits for the finally block.
				List<MemoryStream> list = new List<MemoryStream>();
				if (attachments != null)
				{
					foreach (EmailAttachment attachment in attachments)
					{
						MemoryStream item = new MemoryStream(attachment.Data);
						list.Add(item);
						email.Attachments.Add(item, attachment.FileName, -1L);
					}
				}
				try
				{
					try
					{
						email.Save(cachedFilePath);
					}
					catch (IOException ex) when (ex.HResult == -2147024864)
					{
						// Only an IOException with this exact HResult gets the "email already
						// opened" toast and a false result. Any other exception falls through to
						// the outer catch, which also returns false.
						Platform.ExceptionLogger?.Invoke(ex);
						string localizedString = Platform.GetLocalizedString("Alert.EmailInstanceAlreadyOpened");
						FormFactory.ShowToastInfo?.Invoke(localizedString, "Cmd.Error.png");
						return false;
					}
				}
				finally
				{
					foreach (MemoryStream stream in list)
					{
						stream.Dispose();
					}
				}
				// Reached only after Save succeeded, which is the only case in which
				// OpenOutlookEmail runs.
				return true;
			}
		}
		catch (Exception ex)
		{
			Action<object> exceptionLogger = Platform.ExceptionLogger;
			if (exceptionLogger != null)
			{
				exceptionLogger(ex);
			}
			return false;
		}
	}

	private async void OpenOutlookEmail(string address, string subject, string body, List<EmailAttachment> attachments)
	{
		StorageFile file = await StorageFile.GetFileFromPathAsync(cachedFilePath);
		try
		{
			// The fallback rebuilds the message from the original arguments, not from the saved
			// file.
			if (await Launcher.QueryFileSupportAsync(file) == LaunchQuerySupportStatus.Available)
			{
				await Launcher.LaunchFileAsync(file);
			}
			else
			{
				SendEmailLegacy(address, subject, body, attachments);
			}
		}
		catch (Exception ex)
		{
			Action<object> exceptionLogger = Platform.ExceptionLogger;
			if (exceptionLogger != null)
			{
				exceptionLogger(ex);
			}
		}
	}
}
