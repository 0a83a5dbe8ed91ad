/*
 * Finds one job cost code by filtering a jobcostcode fetch on both costcodealias and gpjobnumber,
 * and returns the first match or null when none is found.
 */
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.Model
{
    public partial class jobcostcode
    {
        public static jobcostcode GetJobCostCodeByAliasAndJobNumber(string alias, string jobNumber)
        {
            var fetch = new Fetch("jobcostcode");
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.Where("costcodealias", alias);
            fetch.Entity.Filter.Where("gpjobnumber", jobNumber);
            return DynamicRepository.ExecuteFetch<jobcostcode>(fetch).FirstOrDefault();
        }
    }
}
