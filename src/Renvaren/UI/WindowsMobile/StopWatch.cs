using System.Diagnostics;

namespace Renvaren.UI.WindowsMobile
{
	/// <summary>
	/// Measures the time from its creation.
	/// </summary>
	internal class StopWatch
	{
		readonly Stopwatch m_watch = Stopwatch.StartNew();

		public long ElapsedMilliseconds => m_watch.ElapsedMilliseconds;
	}
}
