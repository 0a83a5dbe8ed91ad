/*
 * Keeps a case template's estimated duration and estimated amount in step with its child task and
 * product records. Load subscribes to the DynamicEntity.Modified event and Clear unsubscribes, so
 * the handler runs only between those two calls. A recount starts when a task or product child
 * changes, or when an override checkbox on the form changes. For duration, an aggregate fetch sums
 * the task durations. For amount, the product rows are listed and price times quantity is added up
 * in the callback. Each query's handle is kept in a field, and it is disposed before a new query
 * starts or when the form is cleared.
 */
using System;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.UI;
using Renvaren.UI;

namespace MobileCrm.Controllers.Field
{
    /// <summary>
    /// Controls editing of Case Template records.
    /// </summary>
    [View("IncidentTemplateForm")]
    public class IncidentTemplateForm : DynamicEntityForm
    {
        /// <summary>
        /// Handle of the outstanding duration query; null when no query has been issued since the
        /// last clear.
        /// </summary>
        private IDisposable m_calculateDurationRequest;
        /// <summary>
        /// Handle of the outstanding amount query; null when no query has been issued since the
        /// last clear.
        /// </summary>
        private IDisposable m_calculateAmountRequest;

        protected override void Load(System.Collections.Generic.Dictionary<string, object> options)
        {
            base.Load(options);

            DynamicEntity.Modified += DynamicEntity_Modified;
        }

        protected override void Clear()
        {
            // Detaches the handler attached in Load; without this a cleared form would keep
            // recounting on every task or product change.
            DynamicEntity.Modified -= DynamicEntity_Modified;

            ClearCalculateDurationRequest();
            ClearCalculateAmountRequest();

            base.Clear();
        }

        protected override void OnDetailViewItemChanged(IDetailItem item)
        {
            base.OnDetailViewItemChanged(item);

            if (item.Name == "isdurationoverridden")
            {
                // The result is true only when the checkbox value is a boxed false. Unchecking
                // therefore disables estimatedduration and triggers a recount, while checking it,
                // or a null value, re-enables the field for manual entry.
                bool isOverridden = ((bool?)false).Equals(item.Value);
                foreach (IDetailView view in DetailViews)
                {
                    var durationItem = view["estimatedduration"];
                    if (durationItem != null)
                    {
                        durationItem.IsEnabled = !isOverridden;
                    }
                }

                // The recount is skipped while the form is still loading and for a new record.
                if (isOverridden && IsLoaded && !EntityInstance.IsNew)
                {
                    CalculateDuration();
                }
            }
            else if (item.Name == "ispriceoverridden")
            {
                // Same test as the duration branch: a false value locks estimatedamount and
                // recomputes it from the products.
                bool isOverridden = ((bool?)false).Equals(item.Value);
                foreach (IDetailView view in DetailViews)
                {
                    var amountItem = view["estimatedamount"];
                    if (amountItem != null)
                    {
                        amountItem.IsEnabled = !isOverridden;
                    }
                }

                if (isOverridden && IsLoaded && !EntityInstance.IsNew)
                {
                    CalculateAmount();
                }
            }
        }

        private void DynamicEntity_Modified(object sender, EntityModifiedEventArgs e)
        {
            // Any modified task record triggers a recount, whichever template it belongs to. The
            // recount runs unless the override flag is true, with null counting as false.
            if (e.EntityName == "fs_incidenttemplatetask")
            {
                bool isOverridden = EntityInstance.TryGetValue<bool?>("isdurationoverridden").GetValueOrDefault();
                if (!isOverridden)
                {
                    CalculateDuration();
                }
            }
            else if (e.EntityName == "fs_incidenttemplateproduct")
            {
                bool isOverridden = EntityInstance.TryGetValue<bool?>("ispriceoverridden").GetValueOrDefault();
                if (!isOverridden)
                {
                    CalculateAmount();
                }
            }
        }

        private void CalculateDuration()
        {
            ClearCalculateDurationRequest();

            // Aggregate fetch: the sum of duration over tasks whose incidenttemplateid equals this
            // template, returned as the single column agg.
            Fetch fetch = new Fetch("fs_incidenttemplatetask");
            fetch.IsAggregate = true;
            var attr = fetch.Entity.AddAttribute("duration");
            attr.Aggregate = "sum";
            attr.Alias = "agg";
            fetch.Entity.Filter.Where("incidenttemplateid", EntityInstance.Id);

            DynamicRepository repo = new DynamicRepository(fetch);
            // Queries online or offline to match the template record itself. On error the message
            // is shown, but the code still continues; a null entity leaves estimatedduration
            // unchanged.
            m_calculateDurationRequest = repo.LoadSingle(EntityInstance.IsOnline, fetch, (DynamicEntity entity, Exception ex) =>
            {
                if (ex != null)
                {
                    Form.SayError(ex);
                }
                
                object value = null;
                if (entity != null)
                {
                    value = entity.TryGetValue<object>("agg");
                    EntityInstance.TrySetValue("estimatedduration", value);
                }
            });
        }

        private void ClearCalculateDurationRequest()
        {
            // Nulling after Dispose lets CalculateDuration and Clear call this repeatedly without
            // disposing a handle twice.
            if (m_calculateDurationRequest != null)
            {
                m_calculateDurationRequest.Dispose();
                m_calculateDurationRequest = null;
            }
        }

        private void CalculateAmount()
        {
            ClearCalculateAmountRequest();

            // Plain fetch of each product's unit price and quantity; the sum is done in the
            // callback, e.g. rows 10 × 2 and 5 × 3 give 35.
            Fetch fetch = new Fetch("fs_incidenttemplateproduct");
            fetch.Entity.AddAttribute("priceperunit");
            fetch.Entity.AddAttribute("quantity");
            fetch.Entity.Filter.Where("incidenttemplateid", EntityInstance.Id);

            DynamicRepository repo = new DynamicRepository(fetch);
            // The callback carries a completed flag, and only a call with completed set writes the
            // total. A missing price or quantity counts as 0, and an empty list sets
            // estimatedamount to 0.
            m_calculateAmountRequest = repo.LoadList(EntityInstance.IsOnline, (list, ex, completed) =>
            {
                if (ex != null)
                {
                    Form.SayError(ex);
                }
                else if (completed)
                {
                    decimal amount = 0m;
                    foreach (var item in list)
                    {
                        var itemValue = item.TryGetValue<decimal?>("priceperunit").GetValueOrDefault();
                        var itemQuantity = item.TryGetValue<decimal?>("quantity").GetValueOrDefault();
                        amount += itemValue * itemQuantity;
                    }

                    EntityInstance.TrySetValue("estimatedamount", amount);
                }

                return false;
            });
        }

        private void ClearCalculateAmountRequest()
        {
            if (m_calculateAmountRequest != null)
            {
                m_calculateAmountRequest.Dispose();
                m_calculateAmountRequest = null;
            }
        }
    }
}
