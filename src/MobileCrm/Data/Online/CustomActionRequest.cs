/*
 * Runs a named custom action on the server as a queued online request and keeps the returned
 * values in Response. Execute makes the server call, and Completed then hands the finished request
 * to whatever Callback is set.
 */
using System;
using System.Collections.Generic;
using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Crm2011;

namespace MobileCrm.Data.Online
{
    public class CustomActionRequest : IOnlineRequest
    {
        private string m_actionName;
        private IDictionary<string, object> m_parameters;
        private volatile bool m_cancel;

        public CustomActionRequest(string actionName, IDictionary<string, object> parameters = null)
        {
            m_actionName = actionName;
            m_parameters = parameters;
        }

        public Dictionary<string, object> Response { get; private set; }

        public bool InProgress { get; set; }
        public Exception Exception { get; set; }

        public bool Cancel
        {
            get { return m_cancel; }
            set { m_cancel = value; }
        }

        public Action<object> Callback { get; set; }

        public string CallbackName
        {
            get { return LoadRequest.GetCallbackName(Callback); }
        }

        public void Completed()
        {
            // Callback is read once into a local, so a concurrent Dispose that clears it cannot
            // null it between the check and the call.
            var callback = Callback;
            if (callback != null)
                callback(this);
        }

        public void Dispose()
        {
            // Callback is cleared before Completed runs, so disposing marks the request cancelled
            // without notifying anyone.
            Cancel = true;
            Callback = null;
            Completed();
        }

        public void Execute(ICrmService service)
        {
            // Any service other than CrmService2011 is rejected with InvalidOperationException,
            // and Response stays unset.
            var service2011 = service as CrmService2011;
            if (service2011 == null)
                throw new InvalidOperationException("This request is only valid for Dynamics CRM");

            Response = service2011.ExecuteCustomAction(m_actionName, m_parameters);
        }

        public bool SupportsParallelExecution
        {
            get { return false; }
        }
    }
}
