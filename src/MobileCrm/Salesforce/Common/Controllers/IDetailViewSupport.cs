/*
 * An entity form that also exposes its collection of detail views.
 */
namespace MobileCrm.Salesforce.Common.Controllers
{
    using MobileCrm.UI;
    using MobileCrm.UI.Controllers;

    public interface IDetailViewSupport : IEntityForm
    {
        DetailViewCollection DetailViews { get; }
    }
}
