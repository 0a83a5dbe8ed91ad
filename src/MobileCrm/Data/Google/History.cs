using System.Collections.Generic;

namespace MobileCrm.Data.Google
{
	/// <summary>
	/// One record of the Gmail history: the messages it changed.
	/// </summary>
	public class History
	{
		public string Id { get; set; }
		public List<Message> Messages { get; set; }
	}
}
