/*
 * Base step for expressions, carrying a numeric type code.
 */
using MobileCrm.UI.Workflow;

namespace MobileCrm.UI.ProcessFlow
{
    public class ExpressionTypeStep : Step
    {
        public int Type { get; set; }
    }
}
