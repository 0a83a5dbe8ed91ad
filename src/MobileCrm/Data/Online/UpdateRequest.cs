/*
 * Loads entities through the base LoadRequest, hands the loaded Result to AfterLoadCallback to be
 * changed, then saves Result with a SaveMultipleRequest on the same service. Completed finishes
 * the load, then the save if Execute created one.
 */
using System;
using System.Collections.Generic;
using MobileCrm.Data.WebService;

namespace MobileCrm.Data.Online
{
    public class UpdateRequest : LoadRequest
    {
        #region Members

        SaveMultipleRequest m_saveRequest;

        #endregion

        #region Properties
                    
	    public Action<List<DynamicEntity>> AfterLoadCallback { get; set; }
		
        #endregion

        public override void Execute(ICrmService service)
        {
            base.Execute(service);
            // AfterLoadCallback must be set before Execute, since it is invoked with no null
            // check.
            AfterLoadCallback(Result);

            m_saveRequest = new SaveMultipleRequest();
            m_saveRequest.Entities = Result;
            m_saveRequest.Execute(service);
        }

        public override void Completed()
        {
            base.Completed();
            if (m_saveRequest != null)
                m_saveRequest.Completed();
        }
        
        public bool SupportsParallelExecution
        {
            get
            {
                return false;
            }
        }
    }
}
