/*
 * Enumerations for how a form splits its panels and what kind of content a page section holds.
 */
using System;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.UI.Hub;

#pragma warning disable CA1416

namespace MobileCrm.UI
{
	internal enum FormPanelMode : int
	{
		Single,
		LeftSmaller,
		Default,
		RightSmaller
	}

	internal enum PageSectionType : int
	{
		DetailTab,
		ControllerTab,
		AssociatedViews
	}
}//final namespace
