/*
 * Cost-code lookup list that narrows cost codes to the job and cost category implied by the record
 * that opened the lookup. SetView is where the lookup's target entity is inspected;
 * SetJobNumberAndExpenseType stores a job number and a labor/expense type in fields.
 * CustomizeQuery reads those fields to add filter conditions. For a change-order detail target, it
 * also queries the change order's existing details and excludes the cost code aliases they already
 * use.
 */
using System.Linq;
using System.Linq.Expressions;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;
using MobileCrm.UI;
using MobileCrm.Util;
using Renvaren.UI;

namespace MobileCrm.Controllers.DalveRo
{
	/// <summary>
	/// Controller for Cost Code List
	/// </summary>
	public class JobCostCodeList : DynamicEntityList
	{
		/// <summary>
		/// Stays at its default value unless SetJobNumberAndExpenseType assigns it, so change-order
		/// targets fall to the default branch of CustomizeQuery.
		/// </summary>
		private LaborExpenseCostType laborExpenseType;
		private string GPJobNumber;

        /// <summary>
        /// Hides the base Caption and always returns the localized plural of "costcode"; assigned
        /// values are discarded.
        /// </summary>
        public new string Caption
        {
            get
            {
                return Localization.GetPlural("costcode");

            }
            set
            {

            }
        }
		#region Methods

        protected override void CustomizeQuery(string filterText, Fetch fetch)
        {
            ListView.Form.Caption = Caption;
            // Labor keeps only cost element "1", while Expense and OOP keep every other cost
            // element. Both are limited to the stored job number.
            switch (laborExpenseType)
            {
                case LaborExpenseCostType.Labor:
                    fetch.Entity.Filter.Where("gpcostelement", "eq", "1");
                    fetch.Entity.Filter.Where("gpjobnumber", "eq", GPJobNumber);
                    break;
                case LaborExpenseCostType.Expense:
                case LaborExpenseCostType.OOP:
                    fetch.Entity.Filter.Where("gpcostelement", "ne", "1");
                    fetch.Entity.Filter.Where("gpjobnumber", "eq", GPJobNumber);
                    break;
                default:
                    //if GPJobNumber is not null means this cost code is called from change order form
                    if(GPJobNumber != null && LookupSource != null && LookupSource.Target.EntityName == changeorderdetail.EntityName)
                    {
                        fetch.Entity.Filter.Where("gpjobnumber", "eq", GPJobNumber);

                        Fetch CODFetch = new Fetch(changeorderdetail.EntityName);
                        CODFetch.Entity.AddAttributes();
                        CODFetch.Entity.Filter.Where("gpjobnumber", "eq", GPJobNumber);
                        CODFetch.Entity.Filter.Where("gpchangeordernumber", "eq", ((changeorderdetail)(object)LookupSource.Target).gpchangeordernumber);
                        foreach (var change in DynamicRepository.ExecuteFetch(CODFetch, false).ToList())
                        {
                            fetch.Entity.Filter.Where("costcodealias", "ne", change["costcodealias"]);
                        }
                    }
                    else if(GPJobNumber != null)
                        fetch.Entity.Filter.Where("gpjobnumber", "eq", GPJobNumber);
                    break;
            }
            base.CustomizeQuery(filterText, fetch);
        }

        public override void SetView(ViewMode mode, IFilterListView listView)
		{
			base.SetView(mode, listView);

			// The empty-filter text and the job/type derivation happen only when the list is used
			// as a lookup.
			if (LookupSource != null)
			{
				if(listView != null)
					listView.EmptyFilterText = Localization.Format("FmtSearch", Localization.GetPlural("costcode"));
				if (LookupSource.Target != null)
					SetJobNumberAndExpenseType();
			}
		}

        /// <summary>
        /// Values are set only for the entity names listed below; for any other target the fields
        /// keep whatever they held before. Appointments and time logs mean Labor, and consumed
        /// inventory means Expense. A labor expense takes its type from costtype, and a
        /// change-order detail sets only the job number.
        /// </summary>
        private void SetJobNumberAndExpenseType()
        {
            switch (LookupSource.Target.EntityName)
            {
                case laborexpense.EntityName:
                    var laborExpenseEntity = LookupSource.Target as laborexpense;
                    if (laborExpenseEntity != null)
                    {
                        if (laborExpenseEntity.costtype != null)
                            laborExpenseType = (LaborExpenseCostType)laborExpenseEntity.costtype;
                        if (laborExpenseEntity.gpjobnumber != null)
                        {
                            GPJobNumber = laborExpenseEntity.gpjobnumber;
                        }
                    }
                    break;
                case appointment.EntityName:
                    laborExpenseType = LaborExpenseCostType.Labor;
                    var item = LookupSource.Target as appointment;
                    if (item != null)
                    {
                        GPJobNumber = item.gpjobnumber;
                    }
                    break;
                case consumedinventory.EntityName:
                    laborExpenseType = LaborExpenseCostType.Expense;
                    var exp = LookupSource.Target as consumedinventory;
                    if (exp != null)
                    {
                        GPJobNumber = exp.jobnumber;
                    }
                    break;
                case timelog.EntityName:
                    laborExpenseType = LaborExpenseCostType.Labor;
                    var time = LookupSource.Target as timelog;
                    // A time log has no job number of its own, so it is read from the linked
                    // appointment; with no appointment link, GPJobNumber is left unchanged.
                    if (time != null && time.appointmentid != null)
                    {
                        var appointment = DynamicEntity.LoadByPK<appointment>("appointment", time.appointmentid.Id);
                        if (appointment != null)
                        {
                            GPJobNumber = appointment.gpjobnumber;
                        }
                    }
                    break;
                case changeorderdetail.EntityName:
                    var change = LookupSource.Target as changeorderdetail;
                    if (change != null)
                    {
                        GPJobNumber = change.gpjobnumber;
                    }
                    break;
            }
        }
		#endregion

	}
}
