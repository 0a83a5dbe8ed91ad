/*
 * Gives access to an EntityManager and a read-write IsDirty flag.
 */
namespace MobileCrm.Salesforce.Common.Controllers
{
    using MobileCrm.Salesforce.Sales.Model;

    public interface IEntityManagerSupport
    {
        bool IsDirty { get; set; }

        EntityManager EntityManager { get; }
    }
}
