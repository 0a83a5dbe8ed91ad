/*
 * Loads one chat record for a fetch, trying the local repository first and falling back to the
 * online service, then hands the entity and any error to the caller's callback. Execute queues the
 * request; when the record came from the server, Completed marks it as a new, dirty, untracked
 * entity and queues a save request for it.
 */
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Online;
using MobileCrm.Data.WebService;
using System;
using System.Linq;

namespace MobileCrm.UI
{
    internal class ChatEntityLoadRequest : LoadRequest
    {
        public DynamicEntity Entity { get; set; }

        public ChatEntityLoadRequest(Fetch fetch, Action<DynamicEntity, Exception> callback)
        {
            Fetch = fetch;
            this.Repository = new DynamicRepository(fetch);
            // The wrapper reads Entity and Exception when it fires, not when it is built, so it
            // sees the values Execute set.
            Callback = r => callback(Entity, Exception);
        }

        public void Execute()
        {
            OnlineRepository.AddRequest(this, true);
        }

        public override void Execute(ICrmService service)
        {
            // The request reports offline unless the local lookup finds nothing.
            IsOnline = false;
            Entity = Repository.Execute<DynamicEntity>().FirstOrDefault();
            if (Entity == null)
            {
                IsOnline = true;
                base.Execute(service);
                if (Result != null && Result.Count > 0)
                {
                    var entity = Result[0];
                    Entity = entity;
                }
            }
        }

        public override void Completed()
        {
            base.Completed();
            var entity = Entity;
            if (entity != null && entity.IsOnline)
            {
                entity.IsNew = true;
                entity.IsLoaded = false;
                entity.IsOnline = false;
                entity.IsTracked = false;
                entity.IsDirty = true;
                OnlineRepository.AddRequest(new ChatEntitySaveRequest(entity, null, false), false);
            }
        }
    }
}
