/*
 * Limits a pay code lookup list to the codes that fit the record it was opened from. SetView reads
 * the lookup source entity into four fields. CustomizeQuery turns those fields into employee,
 * paycodetype and billtype conditions before the base customization runs. The fields persist on
 * the instance, so a value set by an earlier SetView call stays unless it is overwritten. When the
 * list is opened from a setup option, it filters by the option's property name instead, using the
 * employee matched to the configured technician id.
 */
using System;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;
using MobileCrm.UI;
using MobileCrm.Util;

namespace MobileCrm.Controllers.DalveRo
{
    public class PayCodeList : DynamicEntityList
    {
        /// <summary>
        /// Stays Guid.Empty until a lookup entity supplies an employee. CustomizeQuery filters on
        /// it as it is for the Unbilled and zero-value/JobCost branches.
        /// </summary>
        Guid _employeeId;
        /// <summary>
        /// Starts as Unknown. Which CustomizeQuery branch that selects depends on whether Unknown
        /// is the enum's zero value.
        /// </summary>
        LaborExpenseTransactionType _transactionType = LaborExpenseTransactionType.Unknown;
        /// <summary>
        /// CustomizeQuery treats 1 as paycodetype other than 5; any other value, including the
        /// default 0, requires paycodetype 5.
        /// </summary>
        int _costType;
        /// <summary>
        /// Name of the setup option property being filled; only set when the source is setupoption.
        /// </summary>
        string _payCodeFilterValue;
        /// <summary>
        /// Runs the base view setup first, then reads context only when the lookup target is a
        /// DynamicEntity. Other sources leave the fields unchanged.
        /// </summary>
        public override void SetView(ViewMode mode, Renvaren.UI.IFilterListView listView)
        {
            base.SetView(mode, listView);
            if (LookupSource != null)
            {
                var lookupEntity = LookupSource.Target as DynamicEntity;
                if (lookupEntity != null)
                {
                    // Any entity other than setupoption, timelog or laborexpense is read through
                    // the fields employee, transactiontype and costtype. A missing or null value
                    // leaves the matching field as it was.
                    if (lookupEntity.EntityName != "setupoption".ToLower() && lookupEntity.EntityName != "timelog".ToLower() && lookupEntity.EntityName != "laborexpense".ToLower())
                    {
                        object resultvalue;
                        if (lookupEntity.TryGetValue("employee", out resultvalue))
                            if (resultvalue != null)
                                _employeeId = ((IReference)resultvalue).Id;
                        // Parses the enum member name case-insensitively; text that matches no
                        // member throws.
                        if (lookupEntity.TryGetValue("transactiontype", out resultvalue))
                            if (resultvalue != null)
                                _transactionType = (LaborExpenseTransactionType)Enum.Parse(typeof(LaborExpenseTransactionType), resultvalue.ToString(), true);
                        if (lookupEntity.TryGetValue("costtype", out resultvalue))
                            if (resultvalue != null)
                                _costType = Convert.ToInt32(resultvalue);
                    }
                    else
                    {
                        if (lookupEntity.EntityName == "laborexpense".ToLower())
                        {
                            object resultvalue;
                            if (lookupEntity.TryGetValue("employeeid", out resultvalue))
                                if (resultvalue != null)
                                    _employeeId = ((IReference)resultvalue).Id;
                            // Spaces are removed before parsing, so "Job Cost" parses as JobCost.
                            if (lookupEntity.TryGetValue("transactiontype", out resultvalue))
                                if (resultvalue != null)
                                    _transactionType = (LaborExpenseTransactionType)Enum.Parse(typeof(LaborExpenseTransactionType), Convert.ToString(resultvalue).Replace(" ", ""), true);
                            // A labor expense without a cost type defaults to 1.
                            if (lookupEntity.TryGetValue("costtype", out resultvalue) && resultvalue != null)
                                _costType = Convert.ToInt32(resultvalue);
                            else
                                _costType = 1;
                        }
                        if (lookupEntity.EntityName == "setupoption".ToLower())
                        {
                            // Stores the property being filled, which CustomizeQuery matches
                            // against the default pay code names.
                            _payCodeFilterValue = LookupSource.SourceProperty;
                        }
                        if (lookupEntity.EntityName == "timelog".ToLower())
                        {
                            object resultvalue;
                            if (lookupEntity.TryGetValue("employeeid", out resultvalue))
                                if (resultvalue != null)
                                    _employeeId = ((IReference)resultvalue).Id;
                            // Time logs always use cost type 1.
                            _costType = 1;
                            if (lookupEntity.TryGetValue("appointmenttype", out resultvalue))
                                if (resultvalue != null)
                                    switch ((int)resultvalue)
                                    {
                                        // Appointment types 1 and 3 map to Service and 2 maps to
                                        // Unbilled; any other value keeps the earlier transaction
                                        // type. The value must be a boxed int for the cast to
                                        // succeed.
                                        case 1:
                                        case 3:
                                            _transactionType = LaborExpenseTransactionType.Service;
                                            break;
                                        case 2:
                                            _transactionType = LaborExpenseTransactionType.Unbilled;
                                            break;
                                    }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Example: a time log with appointment type 2 yields Unbilled with cost type 1, giving
        /// employeeid equal to its employee, paycodetype not 5 and billtype not 1.
        /// </summary>
        protected override void CustomizeQuery(string filterText, Fetch fetch)
        {
            if (_transactionType == LaborExpenseTransactionType.Unbilled)
            {
                fetch.Entity.Filter.Where("employeeid", "eq", _employeeId);
                if (_costType == 1)
                {
                    fetch.Entity.Filter.Where("paycodetype", "ne", "5");
                }
                else
                {
                    fetch.Entity.Filter.Where("paycodetype", "eq", "5");
                }
                fetch.Entity.Filter.Where("billtype", "ne", "1");
            }
            else if (_transactionType == 0 || _transactionType == LaborExpenseTransactionType.JobCost)
            {
                // The enum's zero value and JobCost get the same conditions as Unbilled, except
                // that billtype 2 is excluded instead of 1.
                fetch.Entity.Filter.Where("employeeid", "eq", _employeeId);
                if (_costType == 1)
                {
                    fetch.Entity.Filter.Where("paycodetype", "ne", "5");
                }
                else
                {
                    fetch.Entity.Filter.Where("paycodetype", "eq", "5");
                }
                fetch.Entity.Filter.Where("billtype", "ne", "2");
            }
            else
            {
                // Service and all remaining types land here. If no employee matches the technician
                // id, no condition is added at all.
                if (!string.IsNullOrEmpty(_payCodeFilterValue))
                {
                    var employee = MobileCrm.Model.employee.GetEmployeeByGpTechnicianId(AppSettings.Instance.GPTechnicianId);
                    if (employee != null)
                    {
                        fetch.Entity.Filter.Where("employeeid", "eq", employee.Id);
                        // Unbilled defaults exclude billtype 1 and billed defaults exclude
                        // billtype 2. Hourly defaults exclude paycodetype 5, while expense and
                        // travel defaults require it. Any other name keeps only the employee
                        // condition.
                        switch (_payCodeFilterValue)
                        {
                            case "DefaultUnbilledHourlyPayCode":
                                fetch.Entity.Filter.Where("paycodetype", "ne", "5");
                                fetch.Entity.Filter.Where("billtype", "ne", "1");
                                break;
                            case "DefaultUnbilledExpensePayCode":
                            case "DefaultUnbilledTravelPayCode":
                                fetch.Entity.Filter.Where("paycodetype", "eq", "5");
                                fetch.Entity.Filter.Where("billtype", "ne", "1");
                                break;
                            case "DefaultBilledHourlyPayCode":
                                fetch.Entity.Filter.Where("paycodetype", "ne", "5");
                                fetch.Entity.Filter.Where("billtype", "ne", "2");
                                break;
                            case "DefaultBilledExpensePayCode":
                            case "DefaultBilledTravelPayCode":
                                fetch.Entity.Filter.Where("paycodetype", "eq", "5");
                                fetch.Entity.Filter.Where("billtype", "ne", "2");
                                break;
                        }
                    }
                }
                else
                {
                    // Without a setup option property, only the employee condition is applied.
                    var employee = MobileCrm.Model.employee.GetEmployeeByGpTechnicianId(AppSettings.Instance.GPTechnicianId);
                    if (employee != null)
                    {
                        fetch.Entity.Filter.Where("employeeid", "eq", employee.Id);
                    }
                }
            }
            // The base customization runs after these conditions, with filterText passed through.
            base.CustomizeQuery(filterText, fetch);
        }

    }
}
