/*
 * Keeps one lazily created list service per SharePoint site, held in shared static state. Create
 * must run first to set the database, configuration, site list and callbacks. GetService then
 * finds the site's URL in the site list, builds a service on the first request and caches it by
 * site id. Close disposes every cached service and clears the state. Server accounts and the host
 * map are loaded once, when the first service is created, and are reused for every later site.
 */
using System;
using System.Collections.Generic;

namespace MobileCrm.Data.SharePoint
{
    class ListServicePool
    {
        /// <summary>
        /// Services already created, keyed by site id; each is bound to its site's URL and stays
        /// here until Close disposes it.
        /// </summary>
        static Dictionary<Guid, IListService> m_services;
        static List<SiteDesc> m_sites;
        static Configuration m_config;
        static Action<string, string> m_log;
        static object m_lock;
        static List<ServerAccount> m_accounts;
        static Dictionary<string, string> m_hostMap;
        static Renvaren.Data.IDatabase m_db;
        static Action m_checkAbort;
        public static void Create(List<SiteDesc> sites, Renvaren.Data.IDatabase db, Configuration config, Action<string, string> Log, Action CheckAbort)
        {
            m_lock = new object();
            m_db = db;
            m_config = config;
            m_sites = sites;
            m_log = Log;
            m_services = new Dictionary<Guid, IListService>();
            m_checkAbort = CheckAbort;
        }

        public static void Close()
        {
            if (m_lock != null)
            {
                foreach (var item in m_services.Values)
                    item.Dispose();
                // m_lock also serves as the initialized flag, so clearing it makes a second Close
                // a no-op.
                m_lock = null;
                m_config = null;
                m_sites = null;
                m_log = null;
                m_services = null;
                m_accounts = null;
                m_hostMap = null;
                m_checkAbort = null;
            }
        }

        public static IListService GetService(Guid siteId)
        {
            IListService service;
            // Fast path for sites already cached, read under the lock. The check is repeated under
            // the lock before a service is created.
            lock (m_lock)
                if (m_services.TryGetValue(siteId, out service))
                    return service;
            lock (m_lock)
                if (!m_services.TryGetValue(siteId, out service))
                {
                    string url = null;
                    foreach (var site in m_sites)
                        if (site.SiteId == siteId)
                        {
                            url = site.SiteUrl;
                            break;
                        }
                    // An id that is not in the site list yields null and nothing is cached, so the
                    // search repeats on every such call.
                    if (url == null)
                        return null;
                    if (m_accounts == null)
                    {
                        m_accounts = ServerAccount.Load(m_config);
                        m_hostMap = SharePointTools.LoadHostMap(m_config);
                    }
                    service = SharePointTools.CreateService(m_config, m_db, m_log, m_checkAbort, m_accounts, m_hostMap);
                    service.SetSite(url, null);
                    m_services[siteId] = service;
                }
            return service;
        }
    }
}
