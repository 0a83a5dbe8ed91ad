/*
 * Points the shared Exchange item sync at the task entity and the task folder class. Sync creates
 * a service for the given context and runs one pass.
 */
using System.Data.Common;
using System.Threading.Tasks;
using MobileCrm.Data.Integration;
using Microsoft.Exchange.WebServices.Data;

namespace MobileCrm.Data.Exchange
{
    class ExchangeTaskService : ExchangeServiceBase<Microsoft.Exchange.WebServices.Data.Task>
    {
        static PropertySet TaskProperties;
        /// <summary>
        /// Runs once per type, so every instance shares one task property set, which starts empty.
        /// </summary>
        static ExchangeTaskService()
        {
            TaskProperties = new PropertySet();
        }

        private ExchangeTaskService(ExchangeSyncContext context)
            : base(context, TaskProperties)
        {
            SyncTitle = "Exchange: Tasks";
            Meta = Metadata.Entities["renvaren_task"];
            FolderClass = MobileCrm.Data.Exchange.FolderClass.Task;
        }

        public static void Sync(ExchangeSyncContext context)
        {
            var service = new ExchangeTaskService(context);
            service.SyncInternal();
        }

        protected override void CopyFields(DynamicEntity entity, Microsoft.Exchange.WebServices.Data.Task task)
        {
        }
    }
}
