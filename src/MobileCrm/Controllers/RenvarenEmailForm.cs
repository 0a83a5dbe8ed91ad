/*
 * Presents a modal e-mail composer, with From, To and Subject fields above an HTML editor page in
 * a web view, and sends the result through RenvarenEmailService. Recipient lists are screened for
 * two support addresses. The constructor strips them from the prefilled To text, and SendEmail
 * refuses to send while any remain. The page gets its initial body through the loademail callback.
 * On Send, the form asks the page for its HTML via saveEditor(), wraps it as a full document,
 * sends it on a background thread, and returns to the UI thread to close the form or show the
 * error.
 */
using System;
using System.Linq;
using System.Threading;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.Integration;
using MobileCrm.Data.WebService;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;

namespace MobileCrm.Controllers
{
  public class RenvarenEmailForm : FormController
  {
    private string m_body;

    private string m_sender;

    private string m_address;

    private string m_signature;

    private string m_subject;

    private IJavascriptBridge m_emailBridge;

    private IDetailView m_detailView;

    private IWebView m_view;

    public static void SendEmail(string address, string signature, string subject, string body)
    {
      new RenvarenEmailForm(Configuration.Instance.Settings.UserLogin, address, signature, subject, body).ShowModal();
    }

    public RenvarenEmailForm(string sender, string address, string signature, string subject, string body)
    {
      // An invalid sender leaves m_sender null, so the From field starts empty and shows the
      // validation error.
      if (EmailService.ValidateEmail(sender))
      {
        m_sender = sender;
      }
      m_address = RemoveForbiddenSupportEmailAddresses(address);
      m_signature = signature;
      m_subject = subject;
      m_body = body;
    }

    protected override void Initialize()
    {
      base.Initialize();
      m_form.Caption = Localization.Get("Email");
      m_view = (IWebView)m_form.CreateView(typeof(IWebView));
      m_view.LoadSettings |= WebDocumentLoadSettings.NoContentUrlCheck;
      m_detailView = (IDetailView)m_form.CreateView(typeof(IDetailView));
      IDetailViewItemStyle defaultDetailItemStyle = ControllerFactory.Instance.DefaultDetailItemStyle;
      ((IDetailItemTextBox)m_detailView.AddItem(typeof(string), "sender", "From", false, m_sender ?? string.Empty, defaultDetailItemStyle)).PlaceholderText = "E-mail is required";
      m_detailView.AddItem(typeof(string), "address", "To", false, m_address, defaultDetailItemStyle);
      m_detailView.AddItem(typeof(string), "subject", "Subject", false, m_subject, defaultDetailItemStyle);
      m_detailView.DataSource = new object();
      m_detailView.ItemChanged += new EventHandler<DetailViewItemArgs>(m_detailView_ItemChanged);
      // The initial sender is validated once so the error shows before any edit; later edits
      // arrive through ItemChanged.
      OnItemChanged(m_detailView["sender"]);
      m_view.HeaderView = m_detailView;
      m_emailBridge = m_view.CreateJavascriptBridge();
      m_emailBridge.RegisterCallback("loademail", OnHtmlEditorLoad);
      m_emailBridge.RegisterCallback("bodyChanged", OnHtmlEditorChanged);
      m_emailBridge.RegisterCallback("openUrl", OnHtmlEditorOpenUrl);
      string url = WebController.MakeFullLocalOrContentUrl("/EmailEditor/index.html", m_emailBridge);
      m_view.Load(url, "text/html", null);
      m_form.InsertView(0, m_view);
      m_form.PrimaryCommand = Command.Create(this, "Send", delegate
      {
        SendEmail();
      });
    }

    internal static System.Collections.Generic.ICollection<string> FindForbiddenSupportEmailAddresses(string addressList)
    {
      // Starts as an empty read-only array and is swapped for a HashSet on the first match, since
      // adding to the array would throw; the set also drops duplicate entries.
      System.Collections.Generic.ICollection<string> collection = Array.Empty<string>();
      if (string.IsNullOrEmpty(addressList))
      {
        return collection;
      }
      // Split on ';' or ',' and trimmed; the collected entries keep their original case and tag so
      // they can be found verbatim in the list text.
      string[] addresses = addressList.Split(new char[2] { ';', ',' }).Select((string a) => a.Trim()).ToArray();
      foreach (string address in addresses)
      {
        string normalized = address.ToLower();
        int plusIndex = normalized.IndexOf('+');
        if (plusIndex != -1)
        {
          int atIndex = normalized.IndexOf('@', plusIndex);
          if (atIndex != -1)
          {
            normalized = normalized.Remove(plusIndex, atIndex - plusIndex);
          }
        }
        if (normalized == "helpdesk@vendor.example" || normalized == "support@vendor.example")
        {
          if (collection.Count == 0)
          {
            collection = new System.Collections.Generic.HashSet<string>();
          }
          collection.Add(address);
        }
      }
      return collection;
    }

    internal static string RemoveForbiddenSupportEmailAddresses(string addressList)
    {
      if (string.IsNullOrEmpty(addressList))
      {
        return addressList;
      }
      System.Collections.Generic.ICollection<string> collection = RenvarenEmailForm.FindForbiddenSupportEmailAddresses(addressList);
      if (collection.Count > 0)
      {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(addressList);
        foreach (string item in collection)
        {
          stringBuilder.Replace(item, string.Empty);
        }
        addressList = stringBuilder.ToString();
      }
      return addressList;
    }

    private void m_detailView_ItemChanged(object sender, DetailViewItemArgs e)
    {
      OnItemChanged(e.Item);
    }

    private void OnItemChanged(IDetailItem item)
    {
      if (item.Name == "sender")
      {
        bool ok = EmailService.ValidateEmail(item.Value as string);
        item.ErrorMessage = (ok ? null : "Please provide a valid e-mail");
      }
    }

    private void OnHtmlEditorLoad(string options, Action<string> success, Action<string> failure)
    {
      // A marker of "R" plus a 32-hex-digit GUID is passed to the converter and also returned to
      // the page as the fourth array element.
      string randomString = "R" + Guid.NewGuid().ToString("N");
      string body = Controllers.Activity.EmailForm.ConvertTextToHtml(m_body, randomString);
      string text = "1";
      success(Json.Stringify(new string[5]
      {
        text,
        body,
        string.Empty,
        randomString,
        string.Empty
      }));
    }

    private void OnHtmlEditorChanged(string options, Action<string> success, Action<string> failure)
    {
    }

    private void OnHtmlEditorOpenUrl(string options, Action<string> success, Action<string> failure)
    {
    }

    private void SendEmail()
    {
      IDetailItem senderItem = m_detailView["sender"];
      string errorMessage = senderItem.ErrorMessage;
      // The error set by OnItemChanged blocks sending, so the sender is checked before anything
      // else.
      if (!string.IsNullOrEmpty(errorMessage))
      {
        m_form.SayText(errorMessage);
        return;
      }
      string sender = (string)senderItem.Value;
      string address = (string)m_detailView["address"].Value;
      if (string.IsNullOrEmpty(address))
      {
        m_form.SayLocalizedText("NoEmailRecipient");
        return;
      }
      // The To text is checked again because the user may have typed a forbidden address after the
      // constructor cleaned the list.
      string forbiddenAddress = FindForbiddenSupportEmailAddresses(address).FirstOrDefault();
      if (forbiddenAddress != null)
      {
        m_form.SayText(Localization.Format("Alert.ForbiddenSupportMail", forbiddenAddress));
        return;
      }
      string subject = (string)m_detailView["subject"].Value;
      // The wait indicator stays up across the script call and the background send, and is
      // disposed only in the UI-thread callback.
      IDisposable waiting = m_form.ShowLocalizedWait("Msg.SendingEmail");
      m_emailBridge.InvokeScript("saveEditor()", delegate(object text)
      {
        string html = ((text != null) ? ((string)text).Trim() : string.Empty);
        // An outer div becomes the body element: "<div class=x>hi</div>" keeps " class=x>hi</" and
        // yields "<body class=x>hi</body>".
        if (html.StartsWith("<div", StringComparison.OrdinalIgnoreCase) && html.EndsWith("div>", StringComparison.OrdinalIgnoreCase))
        {
          html = "<body" + html.Substring(4, html.Length - 8) + "body>";
        }
        // Empty editor output stays empty instead of getting a wrapper document with no content.
        if (!string.IsNullOrEmpty(html))
        {
          html = "<html><head><meta http-equiv=\"content-type\" content=\"text/html; charset=utf-8\"><meta charset=\"UTF-8\"></head>" + html + "</html>";
        }
        // The send runs on a new thread so it does not block the UI thread; any exception is
        // captured and handed back rather than thrown on that thread.
        Thread thread = new Thread((ThreadStart)delegate
        {
          Exception ex = null;
          try
          {
            using (RenvarenEmailService renvarenEmailService = new RenvarenEmailService())
            {
              renvarenEmailService.SendEmail(sender, address, m_signature, subject, html);
            }
          }
          catch (Exception ex2)
          {
            ex = ex2;
          }
          // Disposing the wait, showing the error and closing the form all happen on the UI
          // thread, and the form closes only when the send raised no exception.
          m_form.InvokeOnUIThread(delegate
          {
            waiting.Dispose();
            if (ex != null)
            {
              m_form.SayError(ex);
            }
            else
            {
              m_form.Close();
            }
          });
        });
        thread.Start();
      });
    }
  }
}
