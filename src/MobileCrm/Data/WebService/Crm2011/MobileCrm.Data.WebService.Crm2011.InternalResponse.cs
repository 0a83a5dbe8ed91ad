/*
 * Holds a response as a dictionary of values, tagged with its request's index, a fault exception
 * and a name.
 */
using Renvaren.Data;
using System;
using System.Collections.Generic;

namespace MobileCrm.Data.WebService.Crm2011
{
	internal class InternalResponse : Dictionary<string, object>
	{
		public int RequestIndex { get; set; }

		public Exception Fault { get; set; }

		public string Name { get; set; }
	}
}
