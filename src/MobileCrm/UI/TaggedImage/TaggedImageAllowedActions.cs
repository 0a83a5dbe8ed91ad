using System.Linq;
using Renvaren.Controls.CommonControls;
using Renvaren.Data;
using Renvaren.Controls.OutlookControls;
using Renvaren.Drawing;
using MobileCrm.Data;

namespace MobileCrm.UI.TaggedImage
{
	/// <summary>
	/// Flag values; test a single action with a bitwise AND rather than equality.
	/// </summary>
	internal enum TaggedImageAllowedActions
	{
		/// <summary>
		/// No actions allowed.
		/// </summary>
		None = 0,
		/// <summary>
		/// Allows capturing a new photo.
		/// </summary>
		CapturePhoto = 0x1,
		/// <summary>
		/// Allows selecting an image from the image library.
		/// </summary>
		SelectImage = 0x2,
		/// <summary>
		/// Shows the legend.
		/// </summary>
		ShowLegend = 0x4,
		/// <summary>
		/// Shows details for selected tagged image.
		/// </summary>
		ShowDetails = 0x8,
		/// <summary>
		/// Allows creating an instance of any entity type.
		/// </summary>
		AllowAddNew = 0x10,
		/// <summary>
		/// Allows cropping and scaling the image.
		/// </summary>
		CropScale = 0x20,
		/// <summary>
		/// Allows choosing a tag's colour.
		/// </summary>
		SelectColor = 0x40,

		/// <summary>
		/// Union of every action bit, 0x7F; a new action must be added here too.
		/// </summary>
		All = CapturePhoto | SelectImage | ShowLegend | ShowDetails | AllowAddNew | CropScale | SelectColor
	}
}
