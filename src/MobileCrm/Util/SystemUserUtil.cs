/*
 * Returns the signed-in system user, fetching it once and caching it in Globals.CurrentUser.
 */
using System.Linq;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;

namespace MobileCrm.Util
{
    public static class SystemUserUtil
    {
        public static systemuser GetCurrentSystemUser()
        {
            if (Globals.CurrentUser == null)
            {
                var fetch = new Fetch("systemuser");
                fetch.Entity.AddAttributes();
                fetch.Entity.Filter.Where("id", "eq-userid");
                var entitu = Data.DynamicRepository.ExecuteFetch<systemuser>(fetch).FirstOrDefault();
                // Only a found record is cached, so an empty result returns null and the next call
                // fetches again.
                if (entitu != null) Globals.CurrentUser = entitu;
            }
            return Globals.CurrentUser;
        }
    }
}
