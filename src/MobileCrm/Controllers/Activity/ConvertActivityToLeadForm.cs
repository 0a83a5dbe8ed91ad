namespace MobileCrm.Controllers.Activity
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using MobileCrm.Data;
    using MobileCrm.UI;
    using Renvaren.Data;
    using Renvaren.UI;

    /// <summary>
    /// Creates a lead from an activity: subject and description are copied and the e-mail
    /// sender's name and address fill the lead's name and e-mail. The saved lead becomes the
    /// activity's regarding record and opens in its form; then onConverted is called.
    /// </summary>
    public class ConvertActivityToLeadForm
    {
        private readonly BaseEntityForm m_form;
        private readonly Action m_onConverted;

        public ConvertActivityToLeadForm(BaseEntityForm form, Action onConverted)
        {
            m_form = form;
            m_onConverted = onConverted;
        }

        public void ShowModal(IForm owner)
        {
            DynamicEntity activity = m_form.EntityInstance;
            DynamicEntity lead = new DynamicEntity("lead");
            lead.InitializeNewEntity(null);
            lead.TrySetValue("subject", activity.TryGetValue<string>("subject"));
            lead.TrySetValue("description", activity.TryGetValue<string>("description"));

            var sender = activity.TryGetValue<IList<IReference>>("from");
            var party = sender != null ? sender.OfType<ActivityParty>().FirstOrDefault() : null;
            if (party != null)
            {
                lead.TrySetValue("emailaddress1", party.AddressUsed);
                // "First Last <address>" or a bare address: the label before the address is the name.
                string name = party.PrimaryName ?? string.Empty;
                int pos = name.LastIndexOf(" <");
                if (pos >= 0)
                    name = name.Substring(0, pos);
                if (name.IndexOf('@') < 0 && name.Trim().Length > 0)
                {
                    name = name.Trim().Trim('"');
                    int space = name.LastIndexOf(' ');
                    lead.TrySetValue("firstname", space > 0 ? name.Substring(0, space) : null);
                    lead.TrySetValue("lastname", space > 0 ? name.Substring(space + 1) : name);
                }
                else
                {
                    lead.TrySetValue("lastname", party.AddressUsed);
                }
            }

            try
            {
                lead.Save();
            }
            catch (Exception ex)
            {
                m_form.Form.SayError(ex);
                return;
            }
            activity.TrySetValue("regardingobjectid", lead);
            FormManager.Instance.ShowEditDialog(lead, owner ?? m_form.Form);
            if (m_onConverted != null)
                m_onConverted();
        }
    }
}
