/*
 * Executes requests against the local DatabaseService on a single background worker thread.
 * PrvAddRequest appends to a shared list under m_requestLock, then either wakes the running worker
 * through m_sleepLock or starts a new worker. The worker takes requests from the front in arrival
 * order, runs them and passes each finished one to OnlineRepository.OnRequestFinished on the main
 * thread. Abort swaps the list out and finishes the waiting requests with a UserAbortException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MobileCrm.Data.Offline;
using MobileCrm.Data.WebService;
using MobileCrm.DynamicsCrm;

namespace MobileCrm.Data.Online
{
    internal class OfflineRepository
    {
        private object m_requestLock = new object();
        private Signal m_sleepLock = new Signal(false, true);
        /// <summary>
        /// When the worker stops on an empty list, it clears this flag inside m_requestLock. A
        /// request added at that moment is therefore either taken by that worker or starts a new
        /// one.
        /// </summary>
        private volatile bool m_running;
        private List<IOnlineRequest> m_requestStack = new List<IOnlineRequest>();

        public void PrvAddRequest(IOnlineRequest req)
        {
            req.InProgress = true;
            lock (m_requestLock)
            {
                m_requestStack.Add(req);
                if (m_running)
                    m_sleepLock.Notify();
                else
                {
                    m_running = true;
                    new Thread(OfflineRequestThread) { IsBackground = true }.Start();
                }
            }
        }

        public void Abort()
        {
            // Requests the worker has already taken are not in the swapped-out list, so only
            // queued ones get the abort exception. They are finished on the calling thread, not
            // through InvokeOnMainThread.
            List<IOnlineRequest> oldList = m_requestStack;
            lock (m_requestLock)
            {
                m_requestStack = new List<IOnlineRequest>();
            }

            if (oldList.Count > 0)
            {
                var ex = new UserAbortException();
                foreach (var r in oldList)
                {
                    r.Exception = ex;
                    OnlineRepository.OnRequestFinished(r);
                }
            }
        }

        private void OfflineRequestThread()
        {
            var service = new DatabaseService();

            if (OnlineRepository.m_mgr == null) //allready disposed
                return;

            try
            {
                while (true)
                {
                    IOnlineRequest r=null;
                    bool locked = false;

                    while (r == null)
                    {
                        lock (m_requestLock)
                        {
                            var list = m_requestStack;
                            if (list.Count > 0)
                            {
                                r = list[0];
                                list.RemoveAt(0);
                            }
                            else
                            {
                                if (locked)
                                {
                                    m_running = false;
                                    return;
                                }
                            }
                        }
                        // An empty list is checked again after each wait. Once a wait of up to
                        // 10000 ms returns false, the next empty check stops the worker, so an
                        // idle worker exits after about ten seconds.
                        if (r == null)
                            if (!m_sleepLock.Wait(10000))
                                locked = true;
                    }
                    // Cancelled requests are dropped without being executed or reported back.
                    if (!r.Cancel)
                    {
                        try
                        {
                            r.Execute(service);
                        }
                        catch (Exception e)
                        {
                            // A failed request does not stop the worker: the error is logged and
                            // stored on the request so the finish handler sees it.
                            OnlineRepository.LogException(true, e, false, r);
                            r.Exception = e;
                        }
                        
                        var mgr = OnlineRepository.m_mgr;
                        // If the manager is gone by now, the worker exits, and the finally resets
                        // m_running and disposes the service.
                        if (mgr == null) return;
                        mgr.InvokeOnMainThread(OnlineRepository.OnRequestFinished, r);
                    }
                }
            }
            catch (Exception e)
            {
                OnlineRepository.LogException(true, e, true, null);
            }
            finally
            {
                m_running = false;
                service.Dispose();
            }
        }
    }
}
