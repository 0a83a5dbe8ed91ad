/*
 * Pairs an AggregateFunctionn choice, All or Some, with an array of values.
 */
namespace MobileCrm.UI.Workflow
{
    public enum AggregateFunctionn
    {
        All,
        Some
    }

    internal class AggregatedValue
    {
        public AggregateFunctionn AggFn;
        public object[] Values;        
    }
}
