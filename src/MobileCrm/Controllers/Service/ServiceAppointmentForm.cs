/*
 * Binds ActivityForm to the ServiceAppointment model type and adds no members; its constructor
 * only calls the base constructor.
 */
using MobileCrm.Controllers.Activity;
using MobileCrm.Model;

namespace MobileCrm.Controllers.Service
{
    public class ServiceAppointmentForm : ActivityForm<ServiceAppointment>
    {
        public ServiceAppointmentForm() : base()
        {
        }
    }
}
