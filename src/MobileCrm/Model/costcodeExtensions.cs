/*
 * Finds one costcode by its code or by its name. Each method builds a costcode fetch filtered on
 * one field and runs it.
 */
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.Model
{
	public partial class costcode
	{
		public static costcode GetCostCodeByCode(object value)
		{
			var fetch = new Fetch("costcode");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("code", value);
			// Takes the first match, or null when the fetch returns no records.
			return DynamicRepository.ExecuteFetch<costcode>(fetch).FirstOrDefault();
		}

		public static costcode GetCostCodeByName(string name)
		{
			var fetch = new Fetch("costcode");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("name", name);
			return DynamicRepository.ExecuteFetch<costcode>(fetch).FirstOrDefault();
		}
	}
}
