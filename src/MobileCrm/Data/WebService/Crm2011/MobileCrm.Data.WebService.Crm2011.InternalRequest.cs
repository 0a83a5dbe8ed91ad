/*
 * A request is a dictionary of parameters with a name and a namespace. TypeName adds "Request" to
 * the name, and the base ParseResponse returns null unless a subclass overrides it.
 */
using Renvaren.Data;
using System.Collections.Generic;

namespace MobileCrm.Data.WebService.Crm2011
{
	internal class InternalRequest : Dictionary<string, object>
	{
		public string Namespace { get; set; }

		public string Name { get; set; }

		public InternalRequest(string name)
		{
			Name = name;
		}

		public string TypeName => Name + "Request";

		public virtual object ParseResponse(Dictionary<string, object> response)
		{
			return null;
		}
	}
}
