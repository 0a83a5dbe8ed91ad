/*
 * Holds the optimizer's reply, deserialized from the service response by OptimizeRoute.
 */
using System.Collections.Generic;

namespace MobileCrm.Data.RouteOptimization
{
    public class Result
    {
        public int departureTimeChange { get; set; }
        public List<Visit> planedVisits { get; set; }
        public List<int> droppedWaypointIds { get; set; }
    }
}
