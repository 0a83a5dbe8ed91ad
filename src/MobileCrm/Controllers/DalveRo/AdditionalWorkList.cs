/*
 * Lists additional-work records. Initialization removes the list's command when the
 * UseAdditionalWork setup option is false. A row click opens its record only after every open form
 * closes. The empty-filter text is rebuilt from the current view's name.
 */
using System;
using Renvaren.Controls.CommonControls;
using Renvaren.Controls.OutlookControls;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.UI;

namespace MobileCrm.Controllers.DalveRo
{
    public class AdditionalWorkList : DynamicEntityList
    {
        public override void Initialize(string entityName)
        {
            base.Initialize(entityName);

            if (!Util.SetupOptionLookup.GetSetupOptionValue<bool>("UseAdditionalWork", true))
            {
                this.Command = null;
            }
        }

        protected override void OnRowClick(object sender, EventArgs args)
        {
            // If CloseAll(true) returns false, the current forms stay open and an unsaved-data
            // alert is shown instead of opening the row.
            if (FormManager.Instance.CloseAll(true))
            {
                base.OnRowClick(sender, args);
            }
            else
            {
                ListView.Form.SayText(Localization.Get("Alert.UnsavedData"));
            }
        }

        protected override void LoadTemplateAndQuery()
        {
            base.LoadTemplateAndQuery();

            ListView.EmptyFilterText = Localization.Format("FmtSearch", Localization.Format(CurrentView.ToLower()));
        }
    }
}
