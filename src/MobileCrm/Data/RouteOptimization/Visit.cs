/*
 * One stop in the optimized plan, as listed in Result.planedVisits.
 */
namespace MobileCrm.Data.RouteOptimization
{
    public class Visit
    {
        public int waypointId { get; set; }
        public int orderIndex { get; set; }
        public int durationToNext { get; set; }
    }
}
