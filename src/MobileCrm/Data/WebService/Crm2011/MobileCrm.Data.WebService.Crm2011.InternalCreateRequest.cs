/*
 * Defines the Create request, whose parsed reply is the value stored under "id" in the response
 * dictionary.
 */
using Renvaren.Data;
using System.Collections.Generic;

namespace MobileCrm.Data.WebService.Crm2011
{
	internal class InternalCreateRequest : InternalRequest
	{
		public InternalCreateRequest()
			: base("Create")
		{
		}

		public override object ParseResponse(Dictionary<string, object> response)
		{
			return response["id"];
		}
	}
}
