/*
 * Narrows the employee lookup by the technician id from app settings and the UseTechnicianHelper
 * setup option. Both are read in SetView only when the list serves a lookup, so as a plain list
 * neither filter applies.
 */
using System.Linq;
using MobileCrm.Controllers.Common;
using MobileCrm.UI;
using MobileCrm.Model;
using MobileCrm.Data;
using System.Collections.Generic;
using Renvaren.UI;
using MobileCrm.Data.FetchXml;
using MobileCrm.Util;


namespace MobileCrm.Controllers.DalveRo
{
    public class EmployeeList : DynamicEntityList
    {
		private string _technicianId;
		private string _useTechnicianHelper;


		public override void SetView(ViewMode mode, IFilterListView listView)
		{
			base.SetView(mode, listView);
			if (base.LookupSource != null)
			{
				this._useTechnicianHelper = SetupOptionLookup.GetSetupOptionValue<string>("UseTechnicianHelper", string.Empty);			
                this._technicianId = AppSettings.Instance.GPTechnicianId;
			}
		}

		/// <summary>
		/// Branches are tried in order. A lookup from the laborexpense property replaces the fetch
		/// links with one to laborexpense on employeeid. Otherwise the option is compared to the
		/// exact strings False and True, matching this technician only, or every employee with a
		/// technician id sorted by name. Any other value adds nothing.
		/// </summary>
		protected override void CustomizeQuery(string filterText, Fetch fetch)
		{
            if (!string.IsNullOrEmpty(_technicianId) && this.LookupSource != null && this.LookupSource.SourceProperty == "laborexpense")
            {
                fetch.Entity.Links = new List<LinkEntity>()
                {
                    new LinkEntity()
                    {
						Alias = "le",
						Name = "laborexpense",
						To = "id",
						From = "employeeid"
                    }
                };                
            }   
			else if (!string.IsNullOrEmpty(_technicianId) && _useTechnicianHelper == "False")
			{
				fetch.Entity.Filter.Where("gptechnicianid", "eq", _technicianId);
			}
			else if (!string.IsNullOrEmpty(_technicianId) && _useTechnicianHelper == "True")
			{
				fetch.Entity.Filter.Where("gptechnicianid", "not-null", null);
				fetch.Entity.OrderBy("employeename", false);
			}
			base.CustomizeQuery(filterText, fetch);
		}
	}
}
