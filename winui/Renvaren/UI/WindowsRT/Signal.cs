using System.Threading;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// A one-shot signal between threads: Wait blocks until another thread calls Notify.
	/// </summary>
	internal sealed class Signal
	{
		readonly ManualResetEventSlim m_event = new ManualResetEventSlim(false);

		public void Notify() => m_event.Set();

		public void Wait() => m_event.Wait();
	}
}
