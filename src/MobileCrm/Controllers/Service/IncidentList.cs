/*
 * Subclasses DynamicEntityList unchanged; the parameterless constructor just forwards to the base
 * constructor.
 */
using MobileCrm.UI;

namespace MobileCrm.Controllers.Service
{
    public class IncidentList : DynamicEntityList
    {
        public IncidentList() : base()
        {
        }
    }
}
