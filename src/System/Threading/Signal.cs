namespace System.Threading;

/// <summary>
/// A wait handle a thread waits on until another thread notifies it. An auto-reset signal wakes one
/// waiter and turns off again; a manual one stays on once notified.
/// </summary>
public class Signal : IDisposable
{
    private readonly EventWaitHandle m_handle;

    public Signal(bool initialState = false, bool autoReset = false)
    {
        m_handle = new EventWaitHandle(initialState, autoReset ? EventResetMode.AutoReset : EventResetMode.ManualReset);
    }

    public void Notify()
    {
        m_handle.Set();
    }

    public void Reset()
    {
        m_handle.Reset();
    }

    public void Wait()
    {
        m_handle.WaitOne();
    }

    /// <summary>
    /// Returns false when the timeout passed before the signal was notified.
    /// </summary>
    public bool Wait(int millisecondsTimeout)
    {
        return m_handle.WaitOne(millisecondsTimeout);
    }

    public void Dispose()
    {
        m_handle.Close();
    }
}
