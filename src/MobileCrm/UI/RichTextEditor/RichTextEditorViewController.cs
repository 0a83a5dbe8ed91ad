/*
 * Loads the RichTextEditor web page for one field of an associated entity form, with the field
 * name in the page URL, and creates a document view that uses only the NoJavascriptBridge load
 * setting and opens links in the browser.
 */
using Renvaren.Common;
using Renvaren.UI;

namespace MobileCrm.UI.RichTextEditor
{
    internal class RichTextEditorViewController : MobileCrm.UI.Controllers.WebController
    {
        public RichTextEditorViewController(BaseEntityForm entityForm) : base()
        {
            AssociateEntityForm(entityForm);
        }

        /// <summary>
        /// The field name reaches the page as the field query parameter.
        /// </summary>
        public override void Initialize(string fieldName)
        {
            var url = MakeLocalOrContentUrl($"/RichTextEditor/index.html?field={fieldName}");
            base.Initialize(url);
        }

        public override IView CreateView(IForm form, string name, string label)
        {
            var view = (IDocumentView)base.CreateView(form, name, label);
            // Plain assignment replaces any load settings the base view already set, leaving only
            // this flag.
            view.LoadSettings = WebDocumentLoadSettings.NoJavascriptBridge;
            view.OpenLinksInBrowser = true;
            return view;
        }
    }
}
