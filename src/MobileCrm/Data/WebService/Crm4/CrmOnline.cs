/*
 * Signs a user in to a hosted service and returns a ready service client. Login picks a partner
 * host from the login URL's suffix or, failing that, from the authentication type, and gets a
 * ticket from LiveIdTicketManager. It then asks the discovery service for the user's organizations
 * and for a CRM ticket for the chosen one. Connect builds the client with that token, checks it
 * with a WhoAmI call and writes the user id, organization id and server version back into the
 * LoginInfo. The endpoint is tried first from the login URL, then from the URL the discovery reply
 * gives.
 */
using System;
using MobileCrm.Data.MsCrm;

namespace MobileCrm.Data.WebService.Crm4
{
    class CrmOnline
    {
        private static string _policy = "MBI_SSL";
        /// <summary>
        /// Array order matters: the first suffix match wins, index 0 is the default host, and
        /// indexes 1 and 2 are tied to the EMEA and APAC authentication types below.
        /// </summary>
        private static string[] _partners = new string[] { "crm.dynamics.com", "crm4.dynamics.com", "crm5.dynamics.com" };
        private static LiveIdTicketManager.LiveIdEnvironment _environment = LiveIdTicketManager.LiveIdEnvironment.PROD;

        private static string MakeDevicePassword(string userName)
        {
            return Configuration.CalculateHash("Renvaren MobileCRM User ", userName);
        }

        public static MobileCrm.DynamicsCrm.CrmService Login(LoginInfo login)
        {
            var partner = "";
            var url = login.Url;
            if (!string.IsNullOrEmpty(url))
            {
                url = url.TrimEnd('/');
                foreach (var p in _partners)
                {
                    if (url.EndsWith(p, StringComparison.OrdinalIgnoreCase))
                    {
                        partner = p; break;
                    }
                }
            }

            // No URL or no suffix match: the host is chosen from the authentication type alone.
            if (partner == "")
            {
                partner = _partners[0];
                if (login.AuthenticationType == AuthenticationType.PassportEMEA)
                    partner = _partners[1];
                else if (login.AuthenticationType == AuthenticationType.PassportAPAC)
                    partner = _partners[2];
            }

            var ticket = LiveIdTicketManager.RetrieveTicket(login, partner, _policy, _environment);

            using (var svc = new MobileCrm.Data.DynamicsCrmDiscovery.CrmDiscoveryService())
            {
                svc.Url = string.Format("https://{0}/MSCRMServices/2007/{1}/CrmDiscoveryService.asmx", ("dev." + partner), "Passport");
                var request = new MobileCrm.Data.DynamicsCrmDiscovery.RetrieveOrganizationsRequest();
                request.PassportTicket = ticket;
                var response = (MobileCrm.Data.DynamicsCrmDiscovery.RetrieveOrganizationsResponse)svc.Execute(request);

                MobileCrm.Data.DynamicsCrmDiscovery.OrganizationDetail org = null;
                // The first organization matching by id, by friendly name (ignoring case) or by a
                // web URL containing the login URL wins; the URL test is skipped when the login
                // URL is empty.
                foreach (var o in response.OrganizationDetails)
                {
                    if (login.OrganizationId == o.OrganizationId ||
                        string.Compare(o.FriendlyName, login.Organization, StringComparison.OrdinalIgnoreCase) == 0 ||
                        !string.IsNullOrEmpty(login.Url) && o.WebApplicationUrl.IndexOf(login.Url, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        org = o;
                        break;
                    }
                }
                // A lone organization is accepted even if nothing matched; zero or several with no
                // match fail.
                if (org == null)
                {
                    if (response.OrganizationDetails.Length == 1)
                        org = response.OrganizationDetails[0];
                    else
                        throw new InvalidOperationException("Invalid Organization");
                }

                // The same discovery client and user ticket are reused to get the
                // organization-specific ticket.
                var ticketRequest = new MobileCrm.Data.DynamicsCrmDiscovery.RetrieveCrmTicketRequest();
                ticketRequest.OrganizationName = org.OrganizationName;
                ticketRequest.PassportTicket = ticket;
                var ticketResponse = (MobileCrm.Data.DynamicsCrmDiscovery.RetrieveCrmTicketResponse)svc.Execute(ticketRequest);

                var token = new MobileCrm.DynamicsCrm.CrmAuthenticationToken();
                token.AuthenticationType = 1;
                token.CrmTicket = ticketResponse.CrmTicket;
                token.OrganizationName = ticketResponse.OrganizationDetail.OrganizationName;

                var serviceUrl = login.Url + "/MSCrmServices/2007/CrmService.asmx ";
                // Pass 0 tries the URL built from the login; its failure is swallowed and the
                // discovery reply's CrmServiceUrl is used instead. A failure on pass 1 is
                // rethrown.
                for (int i = 0; i < 2; i++)
                {
                    try { return Connect(login, org, token, serviceUrl); }
                    catch { if (i > 0) throw; }
                    serviceUrl = ticketResponse.OrganizationDetail.CrmServiceUrl;
                }

                throw new InvalidOperationException("Cannot connect to " + login.Url);
            }
        }

        private static MobileCrm.DynamicsCrm.CrmService Connect(LoginInfo login, MobileCrm.Data.DynamicsCrmDiscovery.OrganizationDetail org, MobileCrm.DynamicsCrm.CrmAuthenticationToken token, string serviceUrl)
        {
            // Adds the scheme when the URL has none, so a bare host still gets an HTTPS endpoint.
            if (!serviceUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                serviceUrl = "https://" + serviceUrl;
            var svc = new MobileCrm.DynamicsCrm.CrmService();
            try
            {
                svc.UserAgent = "Renvaren MobileCRM";
                svc.Url = serviceUrl;
                svc.CrmAuthenticationTokenValue = token;

                // WhoAmI proves the token works before any LoginInfo field is written. On failure
                // the client is disposed and the error rethrown, which lets Login try its second
                // URL.
                var who = (MobileCrm.DynamicsCrm.WhoAmIResponse)svc.Execute(new MobileCrm.DynamicsCrm.WhoAmIRequest());
                login.SystemUserId = who.UserId;
                login.OrganizationId = org.OrganizationId;
                login.ServerVersion = svc.ServerVersion = org.ParseServerVersion();

                return svc;
            }
            catch
            {
                svc.Dispose();
                throw;
            }
        }
    }
}
