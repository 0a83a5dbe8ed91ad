using System;
using Newtonsoft.Json;

namespace Renvaren.UI
{
	/// <summary>
	/// Represents one entry in the CallLog
	/// </summary>
	public class CallLogEntry
	{
		/// <summary>
		/// Missed is 0, so it cannot be tested as a flag; compare it for equality. All is -1, which
		/// sets every bit.
		/// </summary>
		[Flags]
		public enum EntryType
		{
			All = -1,
			Missed = 0,
			Incoming = 1,
			Outgoing = 2,
		};

		public DateTime StartTime { get; set; }
		public DateTime EndTime { get; set; }
		public TimeSpan Duration
		{
			get
			{
				// The duration is negative if EndTime comes before StartTime.
				return new TimeSpan(EndTime.Ticks - StartTime.Ticks);
			}
		}
		public EntryType Type { get; set; }
		/// <summary>
		/// Caller's name (if known)
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// Phone number of the caller.
		/// </summary>
		public string Number { get; set; }

		public override int GetHashCode()
		{
			// StartTime ticks are hashed twice while EndTime is not used. Entries with the same
			// start and type hash alike, and Equals is not overridden.
			return ((unchecked((int)85435967) * 21 + StartTime.Ticks.GetHashCode()) * 21 + StartTime.Ticks.GetHashCode()) * 21 + (int)Type;
		}		
	}
}
