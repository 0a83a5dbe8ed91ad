/*
 * Tests whether a login configuration can reach a CRM server without touching the saved settings.
 * Each Try*Connect method trims the URL, builds a temporary LoginInfo, shows a please-wait
 * indicator and runs the connection attempt on a background thread. The result comes back on the
 * UI thread through FinishTryConnect, which closes the indicator and passes the callback null on
 * success, an Exception, or an error string. OAuth mode first gets a token through an
 * authorization dialog and keeps it in Token. _callback and _pleaseWait hold a single pending
 * attempt, so a second Try call before the first finishes replaces both.
 */
using System;
using System.Threading;

using Renvaren.UI;
using MobileCrm.UI;
using System.Diagnostics;
using MobileCrm.Data.WebService;
using MobileCrm.Data;

namespace MobileCrm.Controllers
{
    public class ConnectionTester
    {
        public ConnectionTester(IForm parent)
        {
            _parent = parent;
        }

		[Conditional("DEBUG")]
		public static void Test(IForm parent)
		{
        }

		/// <summary>
		/// Each attempt starts inside the previous one's callback, so only one attempt is pending
		/// at a time on the shared instance.
		/// </summary>
		[Conditional("DEBUG")]
		static void _Test(IForm parent, UserMode mode, Action callback)
        {
            ConnectionTester dlg = new ConnectionTester(parent);
            if (mode == UserMode.OAuth2)
            {
                parent.SayText("Testing https://crm-one.example/ (OAuth) ");
                dlg.TryOAuthConnect(@"https://crm-one.example/", res4 =>
                {
                parent.SayText("Testing https://crm-two.example/ (OAuth)");
                dlg.TryOAuthConnect(@"https://crm-two.example/", res3 =>
                {
                    parent.SayText("Testing https://www.google.com/ (OAuth)");
                    dlg.TryOAuthConnect(@"https://www.google.com/", res5 =>
                    {
                        callback?.Invoke();
                    });
                });
                });
            }
            else if (mode == UserMode.CurrentUser)
            {
                parent.SayText("Testing http://192.168.11.202/crm (CurrentUser)");
                dlg.TryCurrentUserConnect(@"http://192.168.11.202/crm", res2 =>
                {
                    callback?.Invoke();
                });
            }
			else if (mode == UserMode.Standard) // Password - not supported client side (and should not).
			{
				parent.SayText("Testing https://fieldservice.crm.example/ (Standard)");
				dlg.TryStandardUserConnect(@"https://fieldservice.crm.example/", "technician@crm.example", "<password>", res11 =>
				{
					parent.SayText("Testing salesforce.com (Standard)");
					dlg.TryStandardUserConnect("salesforce.com", "salesforce.support@crm.example", "<password>", res12 =>
					{
						parent.SayText("Testing https://uitest.dev.crm.example (Standard)");
						dlg.TryStandardUserConnect(@"https://uitest.dev.crm.example", "test.user@crm.example", "BadPassword", res13 =>
						{
							callback?.Invoke();
						});
					});
				});
			}
		}

        public OAuthToken Token { get; private set; }

        /// <summary>
        /// Strips surrounding whitespace and every trailing slash or backslash, e.g. " host/crm/\ "
        /// becomes "host/crm".
        /// </summary>
        static string TrimUrl(string url)
        {
            url = url.Trim();
            while (url.EndsWith("/") || url.EndsWith(@"\"))
                url = url.Substring(0, url.Length - 1);
            return url;
        }

        public void TryCurrentUserConnect(string organizationUrl, Action<object> callback)
        {
            organizationUrl = TrimUrl(organizationUrl);

            _callback = callback;
            var tempSettings = new LoginInfo()
            {
                OrganizationUrl = organizationUrl,
                UserMode = UserMode.CurrentUser,
                Password = "??systemuserpassword",
            };

            // The handle stored here doubles as the "attempt still pending" flag checked by
            // FinishTryConnect.
            _pleaseWait = _parent.ShowPleaseWait("Testing connection");
            _TryWhoAmI(tempSettings);
        }

        public void TryStandardUserConnect(string url, string userLogin, string password, Action<object> callback)
        {
            url = TrimUrl(url);

            _callback = callback;
            var tempSettings = new LoginInfo()
            {
                Url = url,
                UserMode = UserMode.Standard,
                UserLogin = userLogin,
                Password = password
            };

            _pleaseWait = _parent.ShowPleaseWait("Testing connection");
            _TryWhoAmI(tempSettings);
        }

        public void TryOAuthConnect(string url, Action<object> callback)
        {
            url = TrimUrl(url);

            _callback = callback;
            var tempSettings = new LoginInfo()
            {
                Url = url,
                UserMode = UserMode.OAuth2,
            };

			_pleaseWait = _parent.ShowPleaseWait("Testing connection");
			// Cleared so a token from an earlier attempt on this instance cannot make a failed
			// authorization look successful.
			Token = null;
			ApplicationLoginForm.ShowAuthorizationDialog(true, _parent, (OAuthMode)tempSettings.OAuthMode, tempSettings, tempSettings, (OAuthToken token, string userName, string error) =>
			{
				// A null token leaves Token null, which reports the dialog's error text, or
				// "access denied" when none was given.
				if (token != null)
					Token = token;
				if (Token == null)
				{
					FinishTryConnect("Authentication failed: " + (string.IsNullOrEmpty(error) ? "access denied" : error));
					return;
				}
				// The token goes into the temporary settings so the connection check below
				// authenticates with it.
				tempSettings.ProtectedSettings.ServiceToken = Token;
				_TryWhoAmI(tempSettings);
			});
        }

        private void _TryWhoAmI(LoginInfo tempSettings)
        {
            // Runs on its own thread so the blocking connect does not freeze the UI.
            Thread thread = new Thread(() =>
            {
                Exception ex = null;
                try
                {
					int startTime = Environment.TickCount;

					// Progress reports from the connect call are ignored.
					CrmServiceFactory.Connect(tempSettings, (s1, s2) => { });

					// Keeps the indicator visible for about a second: a 300 ms connect sleeps 700
					// ms more, a 950 ms connect does not sleep.
					int dt = Environment.TickCount - startTime;
					if (dt < 900)
						Thread.Sleep(1000 - dt);
                }
                catch (Exception exc)
                {
                    ex = exc;
                }

				// Any exception is handed back to the UI thread as the result; null means the
				// connect succeeded.
				_parent.InvokeOnUIThread(err => FinishTryConnect((Exception)err), ex);
            });
            thread.Start();
        }

        private void FinishTryConnect(object err)
        {
            // The callback fires only while an indicator is pending, so a repeated
            // FinishTryConnect for the same attempt does nothing.
            if (_pleaseWait != null)
            {
                _pleaseWait.Dispose();
                _pleaseWait = null;
                _callback.Invoke(err);
            }
        }

        private IForm _parent;
        private Action<object> _callback;
        private IDisposable _pleaseWait;
    }
}
