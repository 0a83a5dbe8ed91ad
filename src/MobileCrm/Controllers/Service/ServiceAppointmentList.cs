/*
 * Specializes DynamicEntityList with ActivityListItem as its item type and adds nothing beyond a
 * constructor that calls the base.
 */
using MobileCrm.Model;
using MobileCrm.UI;

namespace MobileCrm.Controllers.Service
{
    public class ServiceAppointmentList : DynamicEntityList<ActivityListItem>
    {
        public ServiceAppointmentList() : base()
        {
        }
    }
}
