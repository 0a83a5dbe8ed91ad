namespace MobileCrm.Data.Google
{
	/// <summary>
	/// A Gmail message as listed or sent: its id and thread id.
	/// </summary>
	public class Message
	{
		public string Id { get; set; }
		public string ThreadId { get; set; }
	}
}
