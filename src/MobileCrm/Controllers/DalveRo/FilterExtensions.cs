using MobileCrm.Data.FetchXml;

namespace MobileCrm.Controllers.DalveRo
{
    /// <summary>
    /// Fetch filter helpers of the field service lists.
    /// </summary>
    public static class FilterExtensions
    {
        /// <summary>
        /// Adds a condition on an attribute of a linked entity, named by the link's alias.
        /// </summary>
        public static Condition AddCondition(this Filter filter, string entityAlias, string op, object value, string attribute)
        {
            var cond = new Condition { EntityName = entityAlias, Operator = op, Value = value, Attribute = attribute };
            filter.AddCondition(cond);
            return cond;
        }
    }
}
