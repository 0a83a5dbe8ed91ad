/*
 * Carries one synced message with its change type and read and deleted flags.
 */
using Microsoft.Graph.Models;

namespace MobileCrm.Data.Exchange
{
	public class GraphItemChange
	{
		public GraphChangeType ChangeType { get; set; }

		public Message Message { get; set; }

		public bool IsRead { get; set; }

		public bool IsDeleted { get; set; }
	}
}
