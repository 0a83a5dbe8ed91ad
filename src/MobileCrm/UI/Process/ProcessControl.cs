/*
 * Holds a process definition read from XML by XmlSerializer: the process name as an attribute,
 * then the entity, the field, a pipe-separated step string and an optional final step label and
 * description. The controller parses ProcessSteps itself; GetStepCount and HasFinalStep summarize
 * the raw values for usage logging.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace MobileCrm.UI.Process
{
    public class ProcessControl
    {
        [XmlAttribute("ProcessName")]
        public string ProcessName { get; set; }

        [XmlElement("Entity")]
        public string Entity { get; set; }

        [XmlElement("Field")]
        public string Field { get; set; }

        [XmlElement("ProcessSteps")]
		public string ProcessSteps { get; set; }

		[XmlElement("FinalStepLabel")]
		public string FinalStepLabel { get; set; }

		[XmlElement("FinalStepDescription")]
		public string FinalStepDescription { get; set; }

		public int GetStepCount()
		{
			if (String.IsNullOrEmpty(ProcessSteps))
				return 0;
			// This counts entries, so "a|b|c" gives 3. Malformed entries the
			// controller skips are still counted.
			return ProcessSteps.Count(c => c == '|') + 1;
		}

		public bool HasFinalStep
		{
			get
			{
				// Either text alone is enough to count as a final step.
				return !String.IsNullOrEmpty(FinalStepLabel) || !String.IsNullOrEmpty(FinalStepDescription);
			}
		}

		public static ProcessControl Deserialize(TextReader reader)
        {
            var serializer = new XmlSerializer(typeof(ProcessControl));
            return (ProcessControl)serializer.Deserialize(reader);
        }
    }
}
