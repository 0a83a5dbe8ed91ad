/*
 * Equipment queries. One lists the task records filtered on an equipment id. The other checks
 * whether an equipment record exists for a given customer number, location number and equipment
 * id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.Model
{
	public partial class equipment
	{
		public static IEnumerable<task> GetTasksForEquipment(Guid equipmentId)
		{
			var fetch = new Fetch("task");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("equipmentid", equipmentId);
			return DynamicRepository.ExecuteFetch<task>(fetch);
		}

		public static bool EquipmentExist(string gpcustomerNumber, string gplocationNumber, string gpequipmentId)
		{
			var fetch = new Fetch("equipment");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("gpequipmentid", gpequipmentId);
			fetch.Entity.Filter.Where("gplocationnumber", gplocationNumber);
			fetch.Entity.Filter.Where("gpcustomernumber", gpcustomerNumber);
			// All three conditions go into the same filter; Any() returns true once at least one
			// record comes back.
			return DynamicRepository.ExecuteFetch<equipment>(fetch).Any();
		}
	}
}
