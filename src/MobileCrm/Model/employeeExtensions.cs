/*
 * Finds one employee by gptechnicianid or by gpemployeeid. Each method fetches employees filtered
 * on that one field and returns the first result.
 */
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.Model
{
	public partial class employee
	{
		public static employee GetEmployeeByGpTechnicianId(string gptechnicianId)
		{
			var fetch = new Fetch("employee");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("gptechnicianid", gptechnicianId);
			// Null when no employee matches; if several match, the repository's order decides
			// which one is returned.
			return DynamicRepository.ExecuteFetch<employee>(fetch).FirstOrDefault();
		}

		public static employee GetEmployeeByGpEmployeeId(string gpemployeeId)
		{
			var fetch = new Fetch("employee");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("gpemployeeid", gpemployeeId);
			return DynamicRepository.ExecuteFetch<employee>(fetch).FirstOrDefault();
		}
	}
}
