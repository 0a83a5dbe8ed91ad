/*
 * Lists customer records with the base entity list behaviour unchanged.
 */
using MobileCrm.UI;
using MobileCrm.Model;
using MobileCrm.Data;


namespace MobileCrm.Controllers.DalveRo
{
    public class CustomerList : DynamicEntityList
    {
    }
}
