using System;

namespace Renvaren.Controls
{
	/// <summary>
	/// What a calendar shows for one event occurrence: caption, color, time range and card texts.
	/// </summary>
	public class EventInfo
	{
		public string Caption { get; set; }
		public int Color { get; set; }
		public DateTime Start { get; set; }
		public DateTime End { get; set; }
		public string CardHeader { get; set; }
		public string CardBody { get; set; }
		public string CardFooter { get; set; }
	}
}
