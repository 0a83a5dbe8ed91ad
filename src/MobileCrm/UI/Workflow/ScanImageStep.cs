
/*
 * Subclasses FunctionStep and declares just an empty public parameterless constructor.
 */
namespace MobileCrm.UI.Workflow
{
    public class ScanImageStep : FunctionStep
    {
        public ScanImageStep()
        {
        }
    }
}
