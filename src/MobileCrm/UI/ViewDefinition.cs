/*
 * Holds one list view as it is read from or written to the view text format. Members marked
 * JsonProperty are serialized; the rule objects, AutoHeaders and WorkflowVariables are not.
 * EntityLabel is computed from EntityName on each read. Clone uses MemberwiseClone, a shallow
 * copy, so the clone and the original share the same Templates list.
 */
using System.Collections.Generic;
using Renvaren.UI;

namespace MobileCrm.UI
{
	public class ViewDefinition
	{
		[JsonProperty]
		public string EntityName { get; set;}
		[JsonProperty]
		public string Name { get; set;}
		[JsonProperty]
		public string Fetch { get; set;}
		[JsonProperty]
		public int Kind { get; set;}
		[JsonProperty]
		public int Version { get; set;}
		[JsonProperty]
		public string Buttons { get; set; }
		[JsonProperty]
		public string AllowedSortFields { get; set; }
		[JsonProperty]
		public string AllowedFilterFields { get; set; }
		[JsonProperty]
		public string MultiSelectCommands { get; set; }
		[JsonProperty]
		public string DateFields { get; set; }
		[JsonProperty]
		public string AutoWideWidth { get; set; }
		[JsonProperty]
		public string Selector { get; set; }
		[JsonProperty]
		public List<string> Templates { get; set; }
		[JsonProperty]
		public string EntityLabel
		{
			get { return Localization.Get(EntityName); }
		}
		[JsonProperty]
		public string IFrameUrl { get; set; }
		[JsonProperty]
		public string MaxColumns { get; set; }

		public object OnSaveRule { get; set; }
		public object OnChangeRule { get; set; }
		public object OnCellClickRule { get; set; }
		public object OnButtonRule { get; set; }

		public string AutoHeaders { get; set; }
		public string WorkflowVariables { get; set; }

		public ViewDefinition Clone()
		{
			return (ViewDefinition)MemberwiseClone();
		}
	}
}
