/*
 * Builds SharePoint list services and resolves site URLs from the local sharepointsite table.
 * CreateService merges the CRM login settings with the first SharePoint server account and an
 * optional host map file. It returns the legacy SOAP service, or the REST service when the REST
 * API setting is on and OAuth credentials are available. GetSites turns each site row into an id
 * and URL pair, building child URLs from the parent's URL and a relative path. It drops incomplete
 * and duplicate sites and purges cached list rows of sites that no longer exist.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using Renvaren.Data;
using System.Linq;

namespace MobileCrm.Data.SharePoint
{
    static class SharePointTools
    {
        /// <summary>
        /// Set once the rs_SharePointList cache table has been dropped, so the REST path drops it
        /// at most once per process; a failed drop is retried on the next call.
        /// </summary>
        static bool rs_SharePointListCleared;
        public static string GetUriSchemeAndAuthority(this Uri uri)
        {
            return uri.GetLeftPart(UriPartial.Authority);
        }

        internal static Dictionary<string, string> LoadHostMap(Configuration config)
        {
            var hostMap = new Dictionary<string, string>();
            using (var file = config.OpenUIConfig(null, "sharepointmap", true))
                if (file != null)
                {
                    char[] split = new char[] { '\t' };
                    var line = file.ReadLine();
                    // Only a file whose first line is 'V1' is read. Each later line maps the text
                    // before the first tab to the rest; lines without a tab are skipped and a
                    // repeated key keeps its last value. A missing file or any other header gives
                    // an empty map.
                    if (line == "V1")
                    {
                        while ((line = file.ReadLine()) != null)
                        {
                            var values = line.Split(split, 2);
                            if (values.Length == 2)
                                hostMap[values[0]] = values[1];
                        }
                    }
                }
            return hostMap;
        }


        internal static IListService CreateService(Configuration config, Renvaren.Data.IDatabase db, Action<string, string> Log, Action CheckAbort, List<ServerAccount> accounts = null, Dictionary<string, string> hostMap = null)
        {
            var loginInfo = config.Settings;
            var isOnline = loginInfo.IsOnlineCrm;
            var isFederation = loginInfo.IsFederationCrm;
            var isExternal = loginInfo.IsExternalMode;
            var credentials = loginInfo.ToNetworkCredentials();
            // Accounts passed in by the pool are reused, otherwise they are loaded here; only the
            // first SharePoint account is used.
            accounts = accounts ?? ServerAccount.Load(config);
            var account = accounts.OfType<SharePointAccount>().FirstOrDefault();
            if (account != null)
            {
                if (!config.Settings.UseNewRestApiForSharePoint && account.ServerType == SharePointAccountType.Online)
                    throw new InvalidOperationException("SharePoint SOAP API (Legacy) doesn't support OAuth2 authentication.");
                // Auto keeps the CRM's online and federation flags. Any other type sets them from
                // the account, with online true only for OnlineLegacy.
                if (account.ServerType != SharePointAccountType.Auto)
                {
                    isOnline = account.ServerType == SharePointAccountType.OnlineLegacy;
                    isFederation = account.ServerType == SharePointAccountType.ADFS;
                }
                var userName = account.UserName;
                if (!string.IsNullOrEmpty(userName))
                {
                    int i = userName.IndexOf('\\');
                    if (i < 0)
                        i = userName.IndexOf('/');
                    if (i > 0)
                    {
                        credentials.Domain = userName.Substring(0, i);
                        userName = userName.Substring(i + 1);
                    }
                    credentials.UserName = userName;
                    // Explicit account credentials take the place of the customer-mode login
                    // below.
                    isExternal = false;
                }
                if (!string.IsNullOrEmpty(account.Password))
                    credentials.Password = account.Password;
            }
            if (isExternal)
                credentials = MobileCrm.Data.WebService.CrmServiceFactory.CustomerModeLogin(loginInfo, ExternalAuthType.Standard, Log).ToNetworkCredentials();
            if (hostMap == null)
                hostMap = LoadHostMap(config);
            if (!config.Settings.UseNewRestApiForSharePoint)
                return new ListService(config, isOnline, isFederation, hostMap, db, CheckAbort) { Log = Log, AllowAutoRedirect = true, PreAuthenticate = true, EnableDecompression = true, Credentials = credentials };
            if (!ValidateOAuthMode(loginInfo, account))
                throw new Exception("SharePoint REST API (OAuth2) requires Dynamics connection in OAuth2 mode");
            if (!rs_SharePointListCleared)
            {
                try
                {
                    db.ExecuteSingleNonQuery("DROP TABLE IF EXISTS rs_SharePointList");
                    rs_SharePointListCleared = true;
                }
                catch (Exception) { }
            }
            return new ListServiceREST(config, account, hostMap, CheckAbort) { Log = Log, AllowAutoRedirect = true, PreAuthenticate = true, EnableDecompression = true, Credentials = credentials };
        }

        internal static bool ValidateOAuthMode(LoginInfo settings, SharePointAccount account)
        {
            if (account?.ServerType == SharePointAccountType.Online && account.Token != null)
                return true;
            return (settings.OAuthMode == 1 || settings.OAuthMode != 1) && settings.ProtectedSettings.ServiceToken != null;
        }

        internal static string GetSiteFullUrl(Renvaren.Data.IDatabase db, Guid siteId)
        {
            // Resolves recursively: a row without AbsoluteUrl takes its ParentSite's full URL
            // joined with RelativeUrl. It throws when the row is missing or has neither form.
            using (var reader = db.ExecuteReader("SELECT AbsoluteUrl, RelativeUrl, ParentSite FROM sharepointsite WHERE SharepointSiteId=?", siteId))
            {
                if (!reader.Read())
                    throw new InvalidOperationException("No site with id:" + siteId);
                string absolute = reader.GetSafeString(0);
                if (absolute == null)
                {
                    var relative = reader.GetSafeString(1);
                    var parent = reader.GetSafeGuid(2);
                    if (relative == null || parent == null)
                        throw new InvalidOperationException("No site info for site:" + siteId);
                    return CombineUrl(GetSiteFullUrl(db, parent.Value), relative);
                }
                return absolute;
            }
        }

        internal static string CombineUrl(string parentPath, string partialPath)
        {
            if (!string.IsNullOrEmpty(parentPath) && parentPath[parentPath.Length - 1] != '/' &&
                !string.IsNullOrEmpty(partialPath) && partialPath[0] != '/')
                parentPath += "/";
            return parentPath + partialPath;
        }

        internal static List<SiteDesc> GetSites(Renvaren.Data.IDatabase db, Action<string, string> Log)
        {
            var sites = new List<SiteDesc>();
            StringBuilder ignoredSites = null;
            // Default sites come first, so when two rows resolve to the same URL the default one
            // is kept.
            using (var reader = db.ExecuteReader("SELECT AbsoluteUrl, RelativeUrl, ParentSite, sharepointsiteid, name FROM sharepointsite ORDER BY isdefault DESC"))
                while (reader.Read())
                {
                    var siteId = reader.GetGuid(3);
                    var siteUrl = reader.GetSafeString(0);
                    if (siteUrl == null)
                    {
                        var parentSite = reader.GetSafeGuid(2);
                        // A row with neither AbsoluteUrl nor ParentSite is collected by name for a
                        // single warning and then skipped.
                        if (parentSite == null)
                        {
                            var name = reader.GetSafeString(4);
                            if (ignoredSites == null)
                                ignoredSites = new StringBuilder();
                            else
                                ignoredSites.Append(", ");
                            ignoredSites.Append(name);
                            continue;
                        }

                        // If the matching entry already in the result carries a URL it is reused;
                        // otherwise the parent's URL is resolved from the table.
                        var pd = sites.Find(s => s.SiteId == parentSite.Value);
                        string parentUrl;
                        if (pd.SiteUrl != null)
                            parentUrl = pd.SiteUrl;
                        else
                            parentUrl = GetSiteFullUrl(db, parentSite.Value);
                        siteUrl = CombineUrl(parentUrl, reader.GetString(1));
                    }
                    if (siteUrl.EndsWith("/"))
                        siteUrl = siteUrl.Substring(0, siteUrl.Length - 1);


                    if (sites.Exists(desc => desc.SiteUrl == siteUrl))
                    {
                        var name = reader.GetSafeString(4);
                        Log("Warn: SHAREPOINT: Ignoring duplicated site [" + name + ", " + siteUrl + "]\n", null);
                    }
                    else
                        sites.Add(new SiteDesc { SiteId = siteId, SiteUrl = siteUrl });
                }
            if (ignoredSites != null)
                Log("WARN: SHAREPOINT: Ignoring incorrect site(s) [" + ignoredSites.ToString() + "]. (sharepointsite table: Either AbsoluteUrl must be given or combination ParentSite+RelativeUrl.)\n", null);
            // Runs after the scan, so cached list rows of deleted sites are purged whenever the
            // sites are reloaded.
            UpdateCachedListUrlMap(db);
            return sites;
        }

        private static void UpdateCachedListUrlMap(IDatabase db)
        {
            // purge invalid records
            if (db.TableExists("rs_SharePointList"))
                db.ExecuteNonQuery("DELETE FROM rs_SharePointList WHERE siteid NOT IN(SELECT sharepointsiteid FROM sharepointsite)");
        }
    }
}
