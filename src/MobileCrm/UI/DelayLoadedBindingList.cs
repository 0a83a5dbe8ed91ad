/*
 * Exposes an enumerable as a bindable list that is filled in chunks of 20 rather than all at once.
 * LoadMore reads one shared enumerator. A null record means an asynchronous source has nothing
 * fetched yet, so a loading row is shown and reading resumes on the source's MoveNextCompleted
 * event. That event also runs the callbacks queued by InvokeWhenReady. At the end of data,
 * Unregister detaches the handler, disposes the enumerator and makes CanLoadMore false.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using MobileCrm.UI.Hub;
using Renvaren.Data;
using Renvaren.UI;

namespace MobileCrm.UI
{
    public class DelayLoadedBindingList : BindingListEx<object>
    {
        List<Action> m_notifyCallbacks;
        
        public DelayLoadedBindingList(IEnumerable source)
        {
            m_source = source;
            var async = source as IAsyncEnumerable;
            if (async != null)
                async.MoveNextCompleted += m_source_MoveNextCompleted;
            m_sourceIter = m_source.GetEnumerator();
            m_needMore = false;
        }

        void m_source_MoveNextCompleted(object sender, EventArgs args)
        {
            // The list is detached before the callbacks run, so a callback that queues another one
            // waits for the next completion instead of running in this loop.
            var callbacks = m_notifyCallbacks;
            m_notifyCallbacks = null;
            if (m_needMore)
                LoadMore();
            if (callbacks != null)
            {
                foreach (var callback in callbacks)
                    callback();
            }
        }

        /// <summary>
        /// Callbacks run only from the completion handler, so with a source that raises no
        /// MoveNextCompleted they never run; Unregister discards them.
        /// </summary>
        public void InvokeWhenReady(Action callback)
        {
            if (m_notifyCallbacks == null)
                m_notifyCallbacks = new List<Action>();
            m_notifyCallbacks.Add(callback);
        }

        public void Unregister()
        {
            m_notifyCallbacks = null;
            m_needMore = false;
            if (m_source != null)
            {
                var async = m_source as IAsyncEnumerable;
                if (async != null)
                    async.MoveNextCompleted -= m_source_MoveNextCompleted;
                m_source = null;
            }
            var disp = m_sourceIter as IDisposable;
            if (disp != null)
                disp.Dispose();
            m_sourceIter = null;
        }

        private bool m_isLoading;
        /// <summary>
        /// Set when a chunk stopped on a null record; it stops TryLoadElement from looping and
        /// tells the completion handler to call LoadMore.
        /// </summary>
        private bool m_needMore;
        private IEnumerable m_source;
        private IEnumerator m_sourceIter;
        public object LoadingIndicator { get; set; }

        protected virtual void AddItem(object rec)
        {
            base.Add(rec);
        }

        public object TryLoadElement(int index)
        {
            // Whole chunks are loaded until the index exists, the source ends, a null record
            // pauses loading, or a load is already under way. For example, index 45 with 20 items
            // loads two chunks to reach 60. The result is null while the index is still out of
            // range, and it may be the loading row itself.
            while (index >= Count && CanLoadMore && !m_needMore && !m_isLoading)
                LoadMore();
            return this.ElementAtOrDefault(index);
        }

        public void LoadMore()
        {
            if (m_isLoading)
                return;
            try
            {
                m_isLoading = true;
                m_needMore = false;
                if (m_sourceIter != null)
                {
                    const int LOAD_CHUNK = 20;
                    for (int n = 0; n < LOAD_CHUNK; n++)
                    {
                        // The source has ended: the loading row is removed and Unregister makes
                        // CanLoadMore false.
                        if (!m_sourceIter.MoveNext())
                        {
                            ShowIndicator(false);
                            Unregister();
                            return;
                        }

                        var rec = m_sourceIter.Current;
                        if (rec == null)
                        { // we've run out of pre-fetched records
                            ShowIndicator(true);
                            m_needMore = true;
                            return;
                        }

                        // Removing the loading row before each record keeps it, when present, as
                        // the last item.
                        ShowIndicator(false);
                        AddItem(rec);                        
                    }
                }
            }
            finally
            {
                m_isLoading = false;
            }
        }

        private void ShowIndicator(bool show)
        {
            var ind = LoadingIndicator;
            if (ind != null)
            {
                var c = Count;
                // The indicator is only ever kept at the end, so checking the last item by
                // reference is enough; e.g. with 5 items and the indicator at index 4, hiding it
                // removes index 4.
                bool hasInd = c > 0 && this[c - 1] == ind;
                if (show)
                {
                    if (!hasInd)
                        Add(ind);
                }
                else if (hasInd)
                {
                    RemoveAt(c - 1);
                }
            }
        }

        public bool CanLoadMore
        {
            get { return m_sourceIter != null; }
        }

        public static StaticTreeItem CreateLoadingIndicator(IListView listView)
        {
            const string loadingTemplate =
@"T;;320;24;320;48
S;Binding;0;black_center;0;0;320;24;15";

            const string styleName = "black_center";
            ControllerFactory.Instance.AddDefaultListStyle(styleName, unchecked((int)0xff000000), 0, 8, ContentAlignment.MiddleCenter, ContentAlignment.MiddleCenter);
            
            var tmps = new List<ListTemplateManager.RowInfo>();
            using (var sr = new System.IO.StringReader(loadingTemplate))
                ListTemplateManager.Deserialize(tmps, sr, false);
            int templateIndex = ListTemplateManager.AddTemplate(listView, ControllerFactory.Instance.ListStyles, tmps[0]);
            return new StaticTreeItem(Localization.Get("Msg.Loading"), templateIndex);
        }

    }
}
