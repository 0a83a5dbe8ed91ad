/*
 * Keeps a field-service work order's derived amounts and durations in step with its child records.
 * Changes to product lines recompute the estimated and total amounts. Changes to timesheet entries
 * recompute the total duration and completion percent. Task changes do the same from the tasks,
 * but only while no timesheet entries exist, and they also set each incident's percent. Template
 * helpers bulk-add product and skill lines with list events paused, then announce one list reset.
 * A skill entity whose editability follows its parent work order sits alongside.
 */
using System;
using MobileCrm.Data;
using MobileCrm.Model;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;

namespace MobileCrm.Controllers.Field
{
	public class WorkOrder : DynamicEntity, ISalesEntity<WorkOrderProduct>, IEntityWithChildren<WorkOrderProduct>
	{
        public WorkOrder() : base("fs_workorder")
		{
		}

        protected override void ChildrenCollectionChanged(object sender, ListChangedEventArgs e)
        {
            base.ChildrenCollectionChanged(sender, e);

            var childSender = sender as DynamicEntityCollection;

            // Senders are matched by reference against the child collections, so only the
            // product-line and timesheet collections reach these two recalculations.
            if (sender == DetailCollection)
            {
                 InternalRecalculate();
            }
            else if (sender == TimeSheetEntryCollection)
            {
                RecalculateDurationFromTimesheets(TimeSheetEntryCollection);
            }

            // Task changes feed the duration only while the work order has no timesheet entries.
            // Once any timesheet entry exists, the timesheet-based figures win.
            if(childSender?.EntityName == "fs_workordertask")
            {
                var wos = GetChildrenCollection("fs_workordertimesheetentry.fs_workorderid");
                var timeSheetCount = wos?.Count ?? 0;
                if(timeSheetCount < 1)
                {
                     RecalculateDuration(childSender);
                }
            }
        }

        /// <summary>
        /// Sorts the Timesheet entries and attempts to fix those that overlap
        /// </summary>
        private void NormalizeTimeEntries(DynamicEntityCollection<WorkOrderTimeSheetEntry> col)
        {
            // Works per schedule. Entries without a schedule or without a start time are left
            // untouched.
            var times = col?.ToList();

            if (times == null)
                return;

            var distinctSched = times.Where(item => item.WorkOrderSchedule != null).Select(item => item.WorkOrderSchedule).Distinct();

            if (distinctSched == null)
                return;

            foreach (var scheduleId in distinctSched)
            {
                // Entries of one schedule are walked in start order, so each is compared only with
                // its immediate predecessor.
                var sorted = times.Where(item => scheduleId.Equals(item.WorkOrderSchedule) && item.StartTime.HasValue).OrderBy(item => item.StartTime);

                WorkOrderTimeSheetEntry prev = null;

                foreach (var time in sorted)
                {
                    // An open previous entry is closed at this entry's start. Because of the
                    // else-if, that pair is not checked for overlap.
                    if (prev != null && prev.EndTime == null)
                    {
                        prev.EndTime = time.StartTime;
                    }
                    else if (prev != null && time.StartTime < prev.EndTime)
                    {
                        // Overlapping entries are pushed forward with their length kept. For
                        // example, with the previous entry ending at 10:00, an entry of 9:30–10:30
                        // gets a diff of 30 minutes and becomes 10:00–11:00.
                        var diff = prev.EndTime - time.StartTime;

                        time.StartTime = prev.EndTime;
                        time.EndTime = time.EndTime + diff;
                    }

                    prev = time;
                }

            }
        }

        private void RecalculateDurationFromTimesheets(DynamicEntityCollection<WorkOrderTimeSheetEntry> col)
        {
            decimal totalDuration = 0;

            foreach (var entry in col)
            {
                // Only entries whose status belongs to the Work category count, so entries under
                // other categories add nothing to the total.
                if (entry.EntryStatus is { } status && status.Category == WorkOrderStatusCategory.Work)
                {
                    totalDuration += entry.Duration;
                }
            }

            int completionPercent = 0;
            // A missing or zero estimate leaves the percent at 0 rather than dividing by zero.
            int estimatedDuration = TryGetValue<int?>("estimatedduration") ?? 0;
            if (estimatedDuration > 0)
            {
                // Convert.ToInt32 on a decimal rounds to the nearest integer, with halves going to
                // even. For example, 45 worked against 60 estimated gives 75.
                completionPercent = Convert.ToInt32(100m * totalDuration / estimatedDuration);
            }

            TrySetValue("totalduration", totalDuration);
            // The percent is capped at 100 when the work exceeds the estimate, while totalduration
            // keeps the full sum.
            TrySetValue("completionpercent", completionPercent > 100 ? 100 : completionPercent);
        }

        private void RecalculateDuration(DynamicEntityCollection list)
        {
            // Holds one accumulator per loaded incident, keyed by incident id. Tasks pointing to
            // an incident outside this list count only toward the work-order totals.
            var durations = new Dictionary<Guid, IncidentDuration>();

            var incidentList = GetChildrenCollection("fs_workorderincident.workorderid");
            if (incidentList != null)
            {
                foreach (var incident in incidentList)
                {
                    durations[incident.Id] = new IncidentDuration();
                }
            }

            // Accumulates every task in the list, whatever its incident, for the work order's own
            // figures.
            var cump = new IncidentDuration();

            foreach (var task in list)
            {
                int estimated = task.TryGetValue<int?>("estimatedduration") ?? 0;
                int total = task.TryGetValue<int?>("totalduration") ?? 0;
                cump.Update(estimated, total);

                IncidentDuration incDur;
                var incObject = task.TryGetValue<IReference>("workorderincidentid");

                if (incObject != null)
                {
                    if (durations.TryGetValue(incObject.Id, out incDur))
                    {
                        incDur.Update(estimated, total);
                    }
                }
            }

            if (incidentList != null)
            {
                foreach (var task in incidentList)
                {
                    task.TrySetValue("completionpercent", durations[task.Id].Percent);
                    // Raises the indexer change so bindings on the incident's dynamic values
                    // refresh after the direct set.
                    task.OnPropertyChanged("Item[]");
                }
            }

            // This overwrites the work order's estimatedduration with the sum over its tasks. The
            // timesheet path only reads that value.
            TrySetValue("estimatedduration", cump.Estimated);
            TrySetValue("totalduration", cump.Total);
            TrySetValue("completionpercent", cump.Percent);
        }

        protected override void OnDynamicPropertyChanged(string propertyName)
        {
            base.OnDynamicPropertyChanged(propertyName);
            switch (propertyName)
            {
                // Any input to the amount formula triggers a full recalculation.
                // InternalRecalculate itself returns early when the amounts are not
                // system-calculated.
                case "isamountsystemcalculated":
                case "discountpercentage":
                case "discountamount":
                case "freightamount":
                    InternalRecalculate();
                    break;
                case "transactioncurrencyid":
                    // The price list is cleared on a currency change, so a price list in the old
                    // currency is not kept.
                    TrySetValue("pricelevelid", null);
                    break;
            }
        }

        /// <summary>
        /// Counts as true when the value is missing. Only an explicit false turns automatic amounts
        /// off.
        /// </summary>
        public bool IsAmountSystemCalculated => TryGetValue<bool?>("isamountsystemcalculated") != false;

        public DynamicEntityCollection<WorkOrderProduct> DetailCollection => GetChildren<WorkOrderProduct>("fs_workorderproduct", "workorderid");

        public DynamicEntityCollection<WorkOrderSkill> SkillCollection => GetChildren<WorkOrderSkill>("fs_workorderskill", "workorderid");

        public DynamicEntityCollection<WorkOrderTimeSheetEntry> TimeSheetEntryCollection => (DynamicEntityCollection<WorkOrderTimeSheetEntry>)GetChildrenCollection("fs_workordertimesheetentry.fs_workorderid");

        public static new WorkOrder Load(Guid id)
        {
            return LoadByPK<WorkOrder>("fs_workorder", id);
        }

        public Account Customer
        {
            get
            {
                // Each read loads the account by id again. Any value that is not a reference
                // yields null.
                var customer = base["customerid"] as IReference;
                if (customer != null)
                {
                    return LoadByPK<Account>("account", customer.Id);
                }
                return null;
            }
        }

        public IReference PriceLevelId
        {
            get { return (IReference)base["pricelevelid"]; }
            set { base["pricelevelid"] = value; }
        }

        public decimal? TotalAmount
        {
            get { return (decimal?)base["totalamount"]; }
            set { base["totalamount"] = value; }
        }

        public decimal? EstimatedAmount
        {
            get { return (decimal?)base["estimatedamount"]; }
            set { base["estimatedamount"] = value; }
        }

        public void InternalRecalculate()
		{
            // With manual amounts, the stored estimated and total amounts are left as entered.
            if (!IsAmountSystemCalculated)
                return;

            decimal estimatedAmount = 0;
            decimal totalTax = 0;
            decimal estimatedTax = 0;
            decimal taxAmount = 0;

            foreach (var detail in this.DetailCollection)
            {
                // The estimated amount sums every line plus estimated tax. The running total in
                // totalTax sums only lines flagged isused.
                estimatedAmount += detail.CalculateEstimatedAmount();
                estimatedTax += detail.TryGetValue<decimal?>("estimatedtax") ?? 0;

                if (detail.TryGetValue<bool?>("isused") ?? false)
                {
                    totalTax += SalesDetailEntity.CalculateAmount(detail);
                    taxAmount += detail.TryGetValue<decimal?>("tax") ?? 0;
                }
            }

            estimatedAmount += estimatedTax;
            this.EstimatedAmount = estimatedAmount;

            var discountPercentage = GetDecimalValue("discountpercentage");

            // The percentage discount applies to the used-line amounts only. The flat discount,
            // freight and line tax follow. For example, 200 of used lines less 10% is 180, minus a
            // discount of 30 gives 150, plus freight of 20 gives 170, plus tax of 15 gives 185.
            if (discountPercentage != null)
                totalTax = totalTax * (100 - discountPercentage.Value) / 100;

            totalTax -= GetDecimalValue("discountamount") ?? 0;
            totalTax += GetDecimalValue("freightamount") ?? 0;
			totalTax += taxAmount;

            // Clamped so a flat discount larger than the amount cannot produce a negative total.
            if (totalTax < 0)
                totalTax = 0;

            this.TotalAmount = totalTax;
        }

        private decimal? GetDecimalValue(string propertyName)
        {
            object amount;
            this.TryGetValue(propertyName, out amount);
            // The as-cast yields null for a value that is not a decimal, so callers fall back to
            // their own default.
            return amount as decimal?;
        }

        public void AddProductsFromTemplate(DynamicEntity workOrderIncident, DynamicEntityCollection templateProducts, List<ProductPriceLevel> priceLevels)
        {
            var col = DetailCollection;
            // Pausing list events keeps each added line from triggering ChildrenCollectionChanged
            // and a recalculation. The single reset at the end announces the whole batch.
            col.RaiseListChangedEvents = false;

            Dictionary<Guid, List<ProductPriceLevel>> priceLevelMap = null;
            // Without price levels the map stays null. Only write-in products, those with no
            // product id, are then added, and lines whose product has no price level entry are
            // skipped.
            if (priceLevels != null)
                priceLevelMap = ProductPriceLevel.CreateMap(priceLevels);

            foreach (DynamicEntity templateProduct in templateProducts)
            {
                var productId = templateProduct.TryGetValue<IReference>("productid");

                List<ProductPriceLevel> ppls = null;

                // write-in products has no product id. add them to every context
                if (productId == null || priceLevelMap != null && priceLevelMap.TryGetValue(productId.Id, out ppls))
                    AddProductFromTemplate(workOrderIncident, templateProduct, ppls);
            }

            col.RaiseListChangedEvents = true;
            col.OnListReset();
        }

        private void AddProductFromTemplate(DynamicEntity workOrderIncident, DynamicEntity templateProduct, List<ProductPriceLevel> priceLevels)
        {
            var isService = templateProduct.TryGetValue<bool>("isservice");

            WorkOrderProduct detail;

            // A non-null list means the product matched a price level, so a priced line is created
            // with the template's unit and a quantity of 0. Write-ins arrive with null.
            if (priceLevels != null)
            {
                var uomId = templateProduct.TryGetValue<IReference>("uomid"); 
                detail = this.CreateNew<WorkOrderProduct>(priceLevels, 0, uomId, null);
            }
            else
            {
                var writeInProductDescription = templateProduct.TryGetValue<string>("productdescription");

                var price = templateProduct.TryGetValue<decimal?>("priceperunit");
                detail = this.CreateNewWriteIn<WorkOrderProduct>(writeInProductDescription, 0, price);
                // Marks the template price as an overridden estimated price for the write-in line.
                detail.TrySetValue("estimatedispriceoverridden", true);
                detail.TrySetValue("estimatedpriceperunit", price);
            }
            
            detail.TrySetValue("workorderincidentid", workOrderIncident);
            detail.TrySetValue("isservice", isService);
            // The quantity goes into the estimated quantity only, and defaults to 0 when the
            // template has none.
            detail.EstimatedQuantity = templateProduct.TryGetValue<decimal?>("quantity") ?? 0;

            // One local timestamp is shared, so createdon and modifiedon match.
            DateTime now = DateTime.Now;
            detail.TrySetValue("modifiedon", now);
            detail.TrySetValue("createdon", now);

            this.DetailCollection.Add(detail);
        }

        public void AddSkillsFromTemplate(DynamicEntity incidentTemplate, DynamicEntityCollection templateSkills)
        {
            var col = SkillCollection;
            // Same batching as the product template path: events are paused during the adds, then
            // one reset follows.
            col.RaiseListChangedEvents = false;

            foreach (DynamicEntity templateSkill in templateSkills)
                AddSkillFromTemplate(incidentTemplate, templateSkill);

            col.RaiseListChangedEvents = true;
            col.OnListReset();
        }

        private void AddSkillFromTemplate(DynamicEntity incidentTemplate, DynamicEntity templateSkill)
        {
            WorkOrderSkill product = this.SkillCollection.CreateNew();

            product.TrySetValue("name", templateSkill.TryGetValue<string>("name"));
            product.TrySetValue("skillid", templateSkill.TryGetValue<IReference>("skillid"));
            // Links the skill both to this work order and to the incident template it came from.
            product.TrySetValue("workorderid", this);
            product.TrySetValue("incidenttemplateid", incidentTemplate);

            DateTime now = DateTime.Now;
            product.TrySetValue("modifiedon", now);
            product.TrySetValue("createdon", now);

            this.SkillCollection.Add(product);
        }

        /// <summary>
        /// Explicit interface members forward to the entity's own online flag and TrySetValue.
        /// </summary>
        bool ISalesEntity<WorkOrderProduct>.IsOnline { get => IsOnline; set => IsOnline = value; }

        bool ISalesEntity<WorkOrderProduct>.TrySetValue(string propertyName, object value) => TrySetValue(propertyName, value);

        /// <summary>
        /// Helper class used by recalculation of duration
        /// </summary>
        private class IncidentDuration
        {
            public int Estimated; // Sum
            public int Total; // Sum
            public void Update(int estimated, int total)
            {
                Estimated += estimated;
                Total += total;
            }

            public int Percent
            {
                get
                {
                    int completionPercent = 0;
                    // Integer division truncates. For example, 50 done of 120 estimated gives 5000
                    // / 120 = 41. A zero estimate gives 0, and the result is capped at 100.
                    if (Estimated > 0L)
                    {
                        completionPercent = 100 * Total / Estimated;
                    }

                    if (completionPercent > 100)
                    {
                        completionPercent = 100;
                    }

                    return completionPercent;
                }
            }
        }
    }

    public class WorkOrderSkill : DynamicEntity
    {
        public WorkOrderSkill() : base("fs_workorderskill")
        {
        }

        /// <summary>
        /// Editable only when the parent value is a loaded DynamicEntity that is itself editable. A
        /// bare reference or no parent makes the skill read-only.
        /// </summary>
        public override bool IsEditable => TryGetValue<IReference>("workorderid") is DynamicEntity workOrder && workOrder.IsEditable;
    }
}
