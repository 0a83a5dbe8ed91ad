/*
 * Fetches the location records filtered on customerid by the given customer id, and returns the
 * whole sequence rather than one record.
 */
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.Model
{
	public partial class customer
	{
		public static IEnumerable<location> GetAllCustomersLocations(System.Guid customerId)
		{
			var fetch = new Fetch("location");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("customerid", customerId);
			return DynamicRepository.ExecuteFetch<location>(fetch);
		   
		}
	}
}
