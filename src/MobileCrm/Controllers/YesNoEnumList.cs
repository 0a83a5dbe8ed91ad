/*
 * Yes/no pick list; passes its name-to-number dictionary unchanged to WSEnumListController.
 */
using System.Collections.Generic;
using MobileCrm.Model;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using MobileCrm.Util;

namespace MobileCrm.Controllers
{
	public class YesNoEnumList : WSEnumListController
	{
		public YesNoEnumList (Dictionary<string, int> list)
			:base(list) {}
	}	
}
