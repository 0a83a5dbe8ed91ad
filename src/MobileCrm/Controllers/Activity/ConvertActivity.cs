namespace MobileCrm.Controllers.Activity
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using MobileCrm.Data;
    using MobileCrm.UI;
    using Renvaren.Data;

    /// <summary>
    /// Converts an activity into a new opportunity or case for the activity's customer. The new
    /// record is saved, set as the activity's regarding record and opened in its form; then
    /// onConverted lets the caller save and close the activity.
    /// </summary>
    public static class ConvertActivity
    {
        private static readonly string[] SPartyFields = { "from", "to", "customers", "requiredattendees" };

        /// <param name="resolveParties">Optional step run first that turns address-only parties
        /// into records, then calls its continuation.</param>
        public static void ShowDialog(BaseEntityForm form, Action onConverted, bool toOpportunity, Action<Action> resolveParties = null)
        {
            Action convert = () =>
            {
                DynamicEntity activity = form.EntityInstance;
                DynamicEntity record = new DynamicEntity(toOpportunity ? "opportunity" : "incident");
                record.InitializeNewEntity(null);
                record.TrySetValue(toOpportunity ? "name" : "title", activity.TryGetValue<string>("subject"));
                record.TrySetValue("description", activity.TryGetValue<string>("description"));
                IReference customer = FindCustomer(activity);
                if (customer != null)
                    record.TrySetValue("customerid", customer);
                try
                {
                    record.Save();
                }
                catch (Exception ex)
                {
                    form.Form.SayError(ex);
                    return;
                }
                activity.TrySetValue("regardingobjectid", record);
                FormManager.Instance.ShowEditDialog(record, form.Form);
                if (onConverted != null)
                    onConverted();
            };

            if (resolveParties != null)
                resolveParties(convert);
            else
                convert();
        }

        /// <summary>
        /// The regarding account or contact, else the customer of the regarding record, else the
        /// first account or contact among the activity's parties.
        /// </summary>
        internal static IReference FindCustomer(DynamicEntity activity)
        {
            IReference regarding = activity.TryGetValue<IReference>("regardingobjectid");
            if (regarding != null && (regarding.EntityName == "account" || regarding.EntityName == "contact"))
                return regarding;
            var regardingEntity = regarding as DynamicEntity;
            IReference customer = regardingEntity != null ? regardingEntity.TryGetValue<IReference>("customerid") : null;
            if (customer != null)
                return customer;
            return SPartyFields
                .Select(f => activity.TryGetValue<IList<IReference>>(f))
                .Where(l => l != null)
                .SelectMany(l => l)
                .FirstOrDefault(r => r != null && (r.EntityName == "account" || r.EntityName == "contact"));
        }
    }
}
