/*
 * Subclasses DynamicEntityChart without adding members; its parameterless constructor only calls
 * the base constructor.
 */
using MobileCrm.UI;

namespace MobileCrm.Controllers.Service
{
    public class IncidentChart : DynamicEntityChart
    {
        public IncidentChart() : base()
        {
        }
    }
}
