/*
 * Implements a wait/notify flag guarded by a private monitor. Notify sets the flag and wakes all
 * waiters, and Wait blocks until the flag is set or the timeout ends, then returns the flag. With
 * auto-reset, every Wait clears the flag on return, so the next Wait blocks until another Notify.
 */
using System;
using System.Threading;

namespace Renvaren.UI.MonoDroid {
public class Signal
{
	readonly bool _autoResetSignal;
	readonly object _lock = new object();
	bool _notified;

	public Signal() : this(false, false)
	{
	}

	public Signal(bool initialState, bool autoReset)
	{
		_autoResetSignal = autoReset;
		_notified = initialState;
	}

	public virtual void Notify()
	{
		Enter();
		try
		{
			if (!_notified)
			{
				_notified = true;
				Pulse();
			}
		}
		finally
		{
			Exit();
		}
	}

	public void Wait()
	{
		Wait(-1);
	}

	public bool Wait(int milliseconds)
	{
		Enter();
		try
		{
			var start = Environment.TickCount;
			var remaining = milliseconds;
			// Loops because PulseAll wakes every waiter, and an auto-reset Wait may already have
			// cleared the flag.
			while (!_notified)
			{
				if (!InternalWait(remaining))
					break;
				if (milliseconds >= 0)
				{
					// Subtracts the elapsed time from the original timeout, floored at zero. For
					// example, a 500 ms wait woken after 300 ms waits 200 more.
					remaining = milliseconds - (Environment.TickCount - start);
					if (remaining < 0)
						remaining = 0;
				}
			}
			var ret = _notified;
			if (_autoResetSignal)
			{
				_notified = false;
			}
			return ret;
		}
		finally
		{
			Exit();
		}
	}

	void Enter()
	{
		Monitor.Enter(_lock);
	}

	void Exit()
	{
		Monitor.Exit(_lock);
	}

	bool InternalWait(int miliseconds)
	{
		return Monitor.Wait(_lock, miliseconds);
	}

	void Pulse()
	{
		Monitor.PulseAll(_lock);
	}
}
}
