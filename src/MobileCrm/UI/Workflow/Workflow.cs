/*
 * A step collection whose Decode builds the executable Program list.
 */
using MobileCrm.Data;

namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// Workflow.
	/// </summary>
	public class Workflow : StepCollection
    {
        public Workflow()
        {
        }

        [System.Xml.Serialization.XmlAttribute("version")]
        public int Version { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public System.Collections.Generic.List<Step> Program { get; private set; }

        public void Decode()
        {
            // Each call replaces Program with a fresh list, so repeated decodes do not accumulate
            // steps; before the first call, Program is null.
            Program = new System.Collections.Generic.List<Step>();
            Decode(Program);
        }
    }
}
