/*
 * Looks up the signed-in user's Glympse credentials in the CRM and logs the Glympse en-route
 * service in with them. The CRM lookups run on a background thread in two steps: the user's
 * bookable resource first, then the Glympse agent linked to that resource. Starting the service
 * and logging in are marshalled to the UI thread. The outcome reaches the caller through completed
 * on the UI thread: null on success, otherwise an error message.
 */
using System;
using System.Linq;
using System.Threading;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.WebService;

namespace MobileCrm.Controllers
{
	internal static class GlympseSetup
	{
		/// <summary>
		/// True only when the platform supplies the service and it reports being logged in; the
		/// AppSettings flag that Disable clears is not read here.
		/// </summary>
		public static bool IsEnabled
		{
			get
			{
				var service = Platform.GetService<IGlympseEnRouteService>();
				return service != null && service.IsLoggedIn;
			}
		}

		public static void Enable(Action<object> completed)
		{
			// The settings are captured on the calling thread before the worker starts, and the
			// worker uses them for the connection and for SystemUserId.
			var login = Configuration.Instance.Settings;
			var thread = new Thread(() =>
			{
				// This default message is what completed receives if either lookup finds no row or
				// anything throws, because the empty catch falls through to the final callback.
				var msg = "Glympse is not configured for this Organization";
				try
				{
					using (var svc = CrmServiceFactory.Connect(login, (user, pass) => { }))
					{
						const string bookableFetch =
							"<fetch>\r\n\t<entity name='bookableresource'>\r\n\t\t<attribute name='bookableresourceid'/>\r\n\t\t<filter>\r\n\t\t\t<condition attribute='userid' operator='eq' value='{0}' />\r\n\t\t</filter>\r\n\t</entity></fetch>";
						// get bookable resource for login.SystemUserId
						var bookable = svc.ExecuteFetch(String.Format(bookableFetch, login.SystemUserId), new FetchRequestParams()).FirstOrDefault();

						if (bookable != null)
						{
							const string agentsFetch =
								"<fetch>\r\n\t<entity name='msdyn_glympseagent'>\r\n\t\t<attribute name='msdyn_glympseusername'/>\r\n\t\t<attribute name='msdyn_glympsepassword'/>\r\n\t\t<filter>\r\n\t\t\t<condition attribute='msdyn_foreignid' operator='eq' value='{0}' />\r\n\t\t</filter>\r\n\t</entity></fetch>";
							// The bookable resource id becomes the msdyn_foreignid filter, so the
							// agent row must reference that resource.
							var fetch = String.Format(agentsFetch, bookable["bookableresourceid"]);
							// get glympse for bookable resource
							var gl = svc.ExecuteFetch(fetch, new FetchRequestParams()).FirstOrDefault();
							if (gl != null)
							{
								var userName = (string)gl["msdyn_glympseusername"];
								var password = (string)gl["msdyn_glympsepassword"];
								// Cleared before the UI hop so that a successful login passes null
								// to completed.
								msg = null;

								HomeForm.Instance.m_form.InvokeOnUIThread(o =>
								{
									var glympseService = Platform.GetService<IGlympseEnRouteService>();
									if (glympseService != null && glympseService.Start())
										glympseService.Login(userName, password, r =>
										                                         {
											// msg is the captured local, so a failed login
											// replaces the null with this message.
											if (!r)
												msg = "Glympse login failed";
											HomeForm.Instance.m_form.InvokeOnUIThread (completed, msg);
										});

									else
										HomeForm.Instance.m_form.InvokeOnUIThread(completed, "Failed to initialize Glympse");
								}, null);
								// Returning here keeps the fallback callback below from also
								// firing; completed is then invoked only from the UI-thread
								// branches.
								return;
							}
						}
					}
				}
				catch { }
				HomeForm.Instance.m_form.InvokeOnUIThread(completed, msg);
			});
			thread.Start();
		}

		public static void Disable()
		{
			// Only the setting is cleared; nothing is said to the Glympse service itself.
			AppSettings.Instance.IsGlympseEnabled = false;
		}
	}
}
