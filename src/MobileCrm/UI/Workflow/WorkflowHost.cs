/*
 * Screen kinds that can host a workflow, such as lists, forms, the route planner, mobile reports
 * and the calendar, with Unspecified as the zero default.
 */
using MobileCrm.Data;
using MobileCrm.UI.Controllers;
using MobileCrm.Util;
using Renvaren.Data;
using Renvaren.UI;
using Renvaren.Controls.CommonControls;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using System.Security.Policy;
using System.Text.Json.Nodes;
using MobileCrm.UI.Hub;

#pragma warning disable CA1416
namespace MobileCrm.UI.Workflow
{
	public enum WorkflowHost
	{
		Unspecified,
		List,
		Form,
		QForm,
		RoutePlanner,
		MobileReport,
		Calendar,
	}
}//final namespace
