/*
 * Combines detail views and entity management with the associated list, map and media views, form
 * state, and a call that reloads the form when its name changes.
 */
namespace MobileCrm.Salesforce.Common.Controllers
{
    using System.Collections.Generic;
    using Renvaren.UI;

    public interface ISalesforceEntityForm : IDetailViewSupport, IEntityManagerSupport
    {
        IList<IView> AssociatedListViews { get; }

        IList<IView> AssociatedMapViews { get; }

        IList<IView> AssociatedMediaTabs { get; }

        bool HasRecordTypeField { get; }

        IForm Form { get; }

        bool IsLoaded { get; }

        string EntityName { get; }

        void ReloadFormIfNameChangedAsync(string formName, Dictionary<string, object> options);
    }
}
