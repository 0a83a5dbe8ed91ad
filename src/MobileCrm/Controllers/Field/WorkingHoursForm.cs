/*
 * Adds an HTML-based working-hours editor to a generic entity form. A controller bound to the form
 * supplies a "Data" view with a localized label and a flexible layout, then loads the local editor
 * page and is registered with the form.
 */
using MobileCrm.UI.WorkingHoursEditor;
using MobileCrm.UI.Controllers;
using Renvaren.Controls.AdvancedComboBox;
using Renvaren.Controls.CommonControls;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data;
using MobileCrm.UI;

namespace MobileCrm.Controllers.Field
{
    internal class WorkingHoursForm : DynamicEntityForm<DynamicEntity>
    {
        protected override void Initialize()
        {
            base.Initialize();

            var controller = new WorkingHoursEditorController(this);

            string viewName = "Data";
            var view = controller.CreateView(Form, viewName, Localization.GetComponentLabel(EntityName, "DetailView", viewName));
            AddViewToForm(view, new FlexiViewLayout(view));

            // The page URL is resolved by WebController.MakeLocalOrContentUrl before the
            // controller loads it.
            controller.Initialize(WebController.MakeLocalOrContentUrl("/WorkingHoursEditor/index.html"));
            AddController(controller);
        }
    }
}
