/*
 * Builds and loads attachment records for a configurable attachment entity, with extra handling
 * for the sf_contentversion entity, whose parent is reached through sf_contentdocument and
 * sf_contentdocumentlink rows instead of a real column. The constructor resolves every property
 * name the other methods need from Metadata once, so later calls only read the stored names.
 * CreateNew and EnsureParentProperty produce new attachments tied to a parent.
 * LoadAttachmentEntitiesAsync builds a fetch (rewritten by UpdateLoadAttachmentFetch) or hands off
 * to the two-request LoadContentVersionsOnlineAsync. After a save,
 * UpdateRelationshipsAfterSaveAsync creates the missing documents and links in a strict chain of
 * queued requests. RemoveEntityFromCollection, CreateNewVersionInCollection,
 * IsNewVersionNeededForSave and CanBeAttachedTo cover removal, versioning and parent checks.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Online;
using MobileCrm.Data.WebService.Salesforce;
using Renvaren.Common;

#endregion

namespace MobileCrm.Data
{
    /// <summary>
    /// Holds the attachment entity and the names of its parent, content, file name, size, MIME type
    /// and description properties; all are fixed when the instance is built.
    /// </summary>
    public class AttachmentModel
    {
        /// <summary>
        /// Marker parent-property name meaning the parent is not a real column.
        /// EnsureParentProperty registers it as a custom lookup, UpdateLoadAttachmentFetch strips
        /// it from sf_contentversion fetches, and CanBeAttachedTo answers through
        /// sf_contentdocumentlink when it is in use.
        /// </summary>
        public const string VirtualParentProperty = "@VirtualParentProperty";

        /// <summary>
        /// Computed once in the constructor; Entity has a private setter and is only assigned
        /// there, so the cached text matches EntityName for the instance's lifetime.
        /// </summary>
        readonly string _toStringValue;

        /// <summary>
        /// A null argument falls back to the default attachment entity, and every property name
        /// below is looked up against whichever entity was chosen.
        /// </summary>
        public AttachmentModel(MetaEntity attachmentEntity = null)
        {
            Entity = attachmentEntity ?? Metadata.GetDefaultAttachmentEntity();
            ParentPropertyName = Metadata.GetAttachmentParentProperty(Entity);
            DisplayName = Metadata.GetAttachmentDisplayName(Entity);
            BinaryContentPropertyName = Metadata.BinaryContentProperty(Entity);
            FileNamePropertyName = Metadata.GetFileNameProperty(Entity);
            FileSizePropertyName = Metadata.GetFileSizeProperty(Entity);
            MimeTypePropertyName = Metadata.GetMimeTypeProperty(Entity);
            DescriptionPropertyName = Metadata.GetDescriptionProperty(Entity);
            // object.ToString gives the full type name, so for sf_contentversion this reads
            // "MobileCrm.Data.AttachmentModel(sf_contentversion)".
            _toStringValue = base.ToString() + "(" + EntityName + ")";
        }

        public MetaEntity Entity { get; private set; }

        /// <summary>
        /// Returns the text "null" rather than a null reference, so string building such as
        /// ParentRelationship and ToString never fails on a missing entity.
        /// </summary>
        public string EntityName => Entity == null ? "null" : Entity.Name;

        public string ParentPropertyName { get; private set; }
        public string DisplayName { get; private set; }
        public string BinaryContentPropertyName { get; private set; }
        public string FileNamePropertyName { get; private set; }
        public string DescriptionPropertyName { get; private set; }
        public string FileSizePropertyName { get; private set; }
        public string MimeTypePropertyName { get; private set; }

        /// <summary>
        /// Entity and property joined with a dot; with a virtual parent this yields EntityName
        /// followed by ".@VirtualParentProperty".
        /// </summary>
        public string ParentRelationship => EntityName + "." + ParentPropertyName;

        public override string ToString() => _toStringValue;

        //sets this attachment parent property (handles virtual parent properties)
        public void EnsureParentProperty(DynamicEntity attachmentEntity, IReference parentReference)
        {
            // A virtual parent is not in the entity's metadata, so it must first be registered as
            // a Lookup custom property; only then can the general TrySetValue below store a value
            // under that name.
            if (ParentPropertyName == VirtualParentProperty)
            {
                //setting virtual prop value explicitly in case we need 
                var virtParent = parentReference == null ? null : new Reference(parentReference.Id, parentReference.EntityName, parentReference.PrimaryName);
                //we want to add it only once
                if (attachmentEntity.TryGetValue<IReference>(VirtualParentProperty) == null)
                {
                    // Skipped when the attachment already holds a non-null virtual parent, so
                    // repeated calls do not register the property twice.
                    attachmentEntity.AddCustomProperty(VirtualParentProperty, virtParent, CrmType.Lookup);
                }
            }

            // Runs for real and virtual parent properties alike and passes a null parentReference
            // through unchanged.
            attachmentEntity.TrySetValue(ParentPropertyName, parentReference);
        }

        /// <summary>
        /// Returns a new attachment already linked to parent, with its online flag decided; the
        /// third argument overrides any inference.
        /// </summary>
        public DynamicEntity CreateNew(IReference parent, object repositoryOrCollection = null, bool? isOnline = null)
        {
            var repository = repositoryOrCollection as DynamicRepository;
            var dynCollection = repositoryOrCollection as DynamicEntityCollection;

            DynamicEntity attachment = null;

            // A collection is used only when it has a CreateNewCallback; a collection without one,
            // or any other object, falls through to the repository branch or to the shared
            // repository for EntityName.
            if (dynCollection != null && dynCollection.CreateNewCallback != null)
            {
                attachment = dynCollection.CreateNew();
            }
            else if (repository != null)
            {
                attachment = repository.CreateNewInstance();
            }
            else
            {
                //do not cache, caller might assume the collection supports table-type storage
                attachment = DynamicRepository.GetInstance(EntityName).CreateNewInstance();
            }

            // Precedence is the explicit argument, then the parent's own IsOnline when the parent
            // is a DynamicEntity, then the global configuration; a plain reference parent
            // therefore uses Configuration.Instance.IsOnline.
            if (isOnline == null)
            {
                var p = parent as DynamicEntity;

                //try get online status from parent, otherwise from configuration
                isOnline = p != null ? p.IsOnline : Configuration.Instance.IsOnline;
            }
            attachment.IsOnline = isOnline.Value;

            // Called after IsOnline is set, so the parent link is written on an attachment whose
            // online state is already final.
            EnsureParentProperty(attachment, parent);

            // New content versions start with islatest true so they pass the islatest equality
            // filter that every content version load adds.
            if (EntityName == "sf_contentversion")
            {
                attachment.TrySetValue("islatest", true);
            }

            return attachment;
        }


        /// <summary>
        /// Queues a load of the attachments for a parent and returns the queued request as the
        /// disposable handle; completedCallback receives the result list and any exception from
        /// that request.
        /// </summary>
        public IDisposable LoadAttachmentEntitiesAsync(bool online,
            IReference parentReference,
            Action<List<DynamicEntity>, Exception> completedCallback,
            Func<string, IDisposable> showWait,
            bool removeBinaryProperty = false,
            FetchXml.Entity additionalFilter = null)
        {
            // Without either value the fetch would have no restricting filter, so the call is
            // refused with an ArgumentException.
            if (parentReference == null && additionalFilter == null)
            {
                throw new ArgumentException("At least one of parentReference or additionalFilter must be provided to load entity attachments.");
            }

            //sf : load content versions directly (for convenience)
            if (EntityName == "sf_contentversion" && online && parentReference != null)
            {
                // Online content version loads with a parent use the two-request path; offline
                // loads, or loads with only additionalFilter, go through the single fetch below
                // with joins. The helper is static and takes its online flag from Configuration
                // rather than the online argument.
                return LoadContentVersionsOnlineAsync(parentReference,
                    completedCallback,
                    showWait,
                    removeBinaryProperty,
                    additionalFilter);
            }

            // Starts from every attribute of this model's entity; UpdateLoadAttachmentFetch may
            // remove some of them afterwards.
            var fetch = new Fetch(Entity);
            fetch.Entity.AddAttributes();

            if (parentReference != null)
            {
                // Replaces any existing filter with parent equality; with a virtual parent the
                // condition names VirtualParentProperty, which UpdateLoadAttachmentFetch later
                // removes for sf_contentversion and replaces with joins.
                fetch.Entity.Filter = new Filter(ParentPropertyName, parentReference.Id, "eq");
            }

            if (additionalFilter != null)
            {
                // Merged after the parent condition so both restrict the result.
                fetch.Entity.MergeFilter(additionalFilter);
            }

            //sales force extensions
            UpdateLoadAttachmentFetch(parentReference, fetch, removeBinaryProperty);

            // The wait window is requested before queuing; the callback only unwraps the finished
            // request and forwards Result and Exception.
            var lr = new LoadRequest
            {
                Fetch = fetch,
                IsOnline = online,
                Repository = DynamicRepository.GetInstance(EntityName),
                WaitWindow = showWait("Msg.Loading"),
                Callback = o =>
                {
                    var loadRequest = (LoadRequest)o;
                    completedCallback(loadRequest.Result, loadRequest.Exception);
                }
            };
            // The online argument decides whether OnlineRepository runs the request against the
            // online source.
            OnlineRepository.AddRequest(lr, online);

            return lr;
        }


        /// <summary>
        /// Reduces the reference to its Id text; a null parent stays null, so the string overload
        /// adds no parent joins.
        /// </summary>
        public void UpdateLoadAttachmentFetch(IReference parentReference, Fetch fetchForAttachments, bool removeBinaryProperty)
        {
            UpdateLoadAttachmentFetch(parentReference == null ? null : parentReference.Id.ToString(), fetchForAttachments, removeBinaryProperty);
        }

        /// <summary>
        /// Sets the appropriate fetch for loading the attachments.
        /// </summary>
        /// <param name="parentReferenceValue">Parent entity reference to load the attachments for. Can be null.</param>
        /// <param name="fetchForAttachments">Fetch which will be used for loading the attachments.</param>
        /// <param name="removeBinaryProperty">If <see langword="true"/>, binary content property will be removed from attchment fetch.</param>
        public void UpdateLoadAttachmentFetch(string parentReferenceValue, Fetch fetchForAttachments, bool removeBinaryProperty)
        {
            // Only applies when the fetch's root entity is this model's entity, so fetches for
            // other entities keep their content attribute.
            if (removeBinaryProperty && fetchForAttachments.Entity.Name == EntityName)
            {
                fetchForAttachments.Entity.Attributes.RemoveAll(a => a.Name == BinaryContentPropertyName);
            }

            //sf : attachments have no virtual parent property (so we need to use a join with ContentDocument)
            if (fetchForAttachments.Entity.Name == "sf_contentversion")
            {
                // Attributes may be absent; the removal is guarded while the filter structures
                // below are created on demand.
                if (fetchForAttachments.Entity.Attributes != null)
                {
                    //do not want to include it as we are doing join + filtering (probably will throw an exception if processed as an actual field)
                    fetchForAttachments.Entity.Attributes.RemoveAll(a => a.Name == VirtualParentProperty);
                }

                // Filter and Conditions are created if missing because islatest is always added to
                // the root conditions afterwards.
                if (fetchForAttachments.Entity.Filter == null)
                {
                    fetchForAttachments.Entity.Filter = new Filter();
                }

                if (fetchForAttachments.Entity.Filter.Conditions == null)
                {
                    fetchForAttachments.Entity.Filter.Conditions = new List<Condition>();
                }

                //remove the virtual parent condition from filters (we need to join instead)
                var filterQue = new Queue<Filter>();
                // Breadth-first walk over the root filter and all nested Filters; a virtual parent
                // condition at the root and one two levels down are both removed, while other
                // conditions stay.
                filterQue.Enqueue(fetchForAttachments.Entity.Filter);
                while (filterQue.Count > 0)
                {
                    var cur = filterQue.Dequeue();
                    cur.Conditions.RemoveAll(c => c.Attribute == VirtualParentProperty);
                    if (cur.Filters != null)
                    {
                        foreach (var f in cur.Filters)
                        {
                            filterQue.Enqueue(f);
                        }
                    }
                }

                //we want only latest content versions!
                fetchForAttachments.Entity.Filter.Conditions.Add(
                    new Condition { Attribute = "islatest", Operator = "eq", Value = true });

                //we need to join with ContentDocument since ContentDocumentLink.LinkedEntityId == ContentDocument.Id
                if (parentReferenceValue != null)
                {
                    // First join goes from the version's contentdocumentid to
                    // sf_contentdocument.id, the second from that document to its
                    // sf_contentdocumentlink rows filtered on linkedentityid equal to the parent
                    // Id. Both joins are inner, so versions whose document has no link to the
                    // parent are dropped.
                    var nested = fetchForAttachments.Entity.AddLink("sf_contentdocument", "id", "contentdocumentid", "inner");

                    nested.AddLink("sf_contentdocumentlink", SalesforceSchema.ContentDocumentLink.Properties.ContentDocumentId, "id", "inner")
                        .Filter = new Filter("linkedentityid", parentReferenceValue, "eq");
                }
            }
        }

        /// <summary>
        /// Updates the fetch for ContentVersion (Salesforce only) and loads such ContentVersions which are reachable from the specified <paramref name="parentReference"/> (through the ContentDocument and
        /// ContentDocumentLink relationship). This is using two requests, since fetch does not support joins (sf restrictions).
        /// </summary>
        /// <param name="parentReference">Parent entity reference to load the attachments for.</param>
        /// <param name="completedCallback">Called when loading completes with either the loaded entities or an exception.</param>
        /// <param name="showWait">A show wait implementation.</param>
        /// <param name="removeBinaryProperty">If <see langword="true"/>, binary content property will be removed from attchment fetch.</param>
        /// <param name="additionalFilter">Optional additional filter that will be merged with the fetch based on <paramref name="parentReference"/> (conjuction).</param>
        /// <returns>Disposable.</returns>
        public static IDisposable LoadContentVersionsOnlineAsync(IReference parentReference,
            Action<List<DynamicEntity>, Exception> completedCallback,
            Func<string, IDisposable> showWait,
            bool removeBinaryProperty = false,
            FetchXml.Entity additionalFilter = null)
        {
            // First request loads the parent's sf_contentdocumentlink rows; its callback builds
            // and queues the second request for the matching content versions. parentReference is
            // dereferenced here, so it must be non-null.
            var request = new LoadRequest
            {
                Fetch = new Fetch("sf_contentdocumentlink")
                {
                    Entity =
                    {
                        Filter = new Filter("linkedentityid", parentReference.Id, "eq")
                    }
                },
                IsOnline = Configuration.Instance.IsOnline,
                Repository = DynamicRepository.GetInstance("sf_contentdocumentlink"),
                WaitWindow = showWait("Msg.Loading"),
                Callback = o =>
                {
                    var lr = (LoadRequest)o;
                    // A failed first stage ends the chain: the callback gets the exception and no
                    // second request is queued.
                    if (lr.Exception != null)
                    {
                        completedCallback(null, lr.Exception);
                        return;
                    }

                    // A null or empty link list is handed back as the final result with no second
                    // request. Otherwise each link's contentdocumentid reference is collected,
                    // deduplicated, and its Id used in an "in" filter on the content versions.
                    if (lr.Result == null || lr.Result.Count == 0)
                    {
                        completedCallback(lr.Result, null);
                        return;
                    }

                    //get ids from result
                    var ids = lr.Result.Select(item => item.TryGetValue<IReference>(SalesforceSchema.ContentDocumentLink.Properties.ContentDocumentId)).Distinct().Select(e => e.Id);

                    //now request the actual content versions
                    var cvLoadRequest = new LoadRequest
                    {
                        Fetch = new Fetch("sf_contentversion")
                        {
                            Entity =
                            {
                                Filter = new Filter("contentdocumentid", ids, "in")
                            }
                        },
                        IsOnline = Configuration.Instance.IsOnline,
                        Repository = DynamicRepository.GetInstance("sf_contentversion"),
                        WaitWindow = showWait("Msg.Loading"),
                        Callback = o2 =>
                        {
                            // Second-stage outcome is forwarded unchanged, so completedCallback is
                            // invoked exactly once on each path.
                            var lr2 = (LoadRequest)o2;
                            completedCallback(lr2.Result, lr2.Exception);
                        }
                    };

                    // Attributes are added after the initializer because the filter was set there;
                    // the content property is resolved from the fetch entity's own metadata, not
                    // from this model.
                    cvLoadRequest.Fetch.Entity.AddAttributes();
                    if (removeBinaryProperty)
                    {
                        cvLoadRequest.Fetch.Entity.Attributes.RemoveAll(a => a.Name == Metadata.BinaryContentProperty(cvLoadRequest.Fetch.Entity.Meta));
                    }

                    //we want only latest content versions!
                    cvLoadRequest.Fetch.Entity.Filter.Conditions.Add(
                        new Condition { Attribute = "islatest", Operator = "eq", Value = true });

                    //additional filter
                    if (additionalFilter != null)
                    {
                        cvLoadRequest.Fetch.Entity.MergeFilter(additionalFilter);
                    }

                    // Queued only from inside the first callback, so the two requests always run
                    // in order.
                    OnlineRepository.AddRequest(cvLoadRequest, true);
                }
            };

            // The callback reads contentdocumentid from these link rows, so the first fetch must
            // request it among all attributes.
            request.Fetch.Entity.AddAttributes(); //we want all attributes
            OnlineRepository.AddRequest(request, true);

            // Only the first-stage request is returned; the second one, created later in the
            // callback, is not reachable through this handle.
            return request;
        }

        /// <summary>
        /// Task-based form of the callback overload of LoadContentVersionsOnlineAsync.
        /// </summary>
        /// <param name="parentReference">Parent entity reference to load the attachments for.</param>
        /// <param name="removeBinaryProperty">If <see langword="true"/>, binary content property will be removed from attchment fetch.</param>
        /// <param name="additionalFilter">Optional additional filter that will be merged with the fetch based on <paramref name="parentReference"/> (conjuction).</param>
        public static async Task<List<DynamicEntity>> LoadContentVersionsOnlineAsync(IReference parentReference, bool removeBinaryProperty = false, FetchXml.Entity additionalFilter = null)
        {
            // Bridges the callback overload to a task; TrySetResult and TrySetException do not
            // throw if completion is attempted again.
            var tcs = new TaskCompletionSource<List<DynamicEntity>>();

            // A wait factory returning null shows no wait window, and the returned disposable is
            // not kept.
            LoadContentVersionsOnlineAsync(parentReference,
                    (result, ex) =>
                    {
                        if (ex != null)
                        {
                            tcs.TrySetException(ex);
                        }
                        else
                        {
                            tcs.TrySetResult(result);
                        }
                    },
                    msg => null,
                    removeBinaryProperty,
                    additionalFilter);

            // Faults with the load exception, or completes with the list that the callback
            // overload reports.
            return await tcs.Task;
        }

        /// <summary>
        /// Updates DynamicEntity relationships if needed.
        /// </summary>
        /// <param name="savedAttachments">Saved entities.</param>
        /// <param name="parentReference">Parent which will the attachments will be added to.</param>
        /// <param name="continueWith">Method which will executed after background processing is done.</param>
        /// <param name="sayError">Method for notifying about errors.</param>
        /// <param name="waitWindow">A WaitWindow factory.</param>
        public void UpdateRelationshipsAfterSaveAsync(IList<DynamicEntity> savedAttachments, IReference parentReference, Action continueWith, Action<Exception> sayError, Func<string, IDisposable> waitWindow)
        {
            // Wraps the single parent in a one-element array so both overloads share the same link
            // creation.
            UpdateRelationshipsAfterSaveAsync(savedAttachments, new[] { parentReference }, continueWith, sayError, waitWindow);
        }

        /// <summary>
        /// Updates DynamicEntity relationships if needed.
        /// </summary>
        /// <param name="savedAttachments">Saved entities.</param>
        /// <param name="parentReferences">Parents which will the attachments will be added to.</param>
        /// <param name="continueWith">Method which will executed after background processing is done.</param>
        /// <param name="sayError">Method for notifying about errors.</param>
        /// <param name="waitWindow">A WaitWindow factory.</param>
        public void UpdateRelationshipsAfterSaveAsync(IList<DynamicEntity> savedAttachments, ICollection<IReference> parentReferences, Action continueWith, Action<Exception> sayError, Func<string, IDisposable> waitWindow)
        {
            // Nothing saved means nothing to link; continueWith runs at once.
            if (savedAttachments == null || savedAttachments.Count == 0)
            {
                continueWith();
                return;
            }

            //sf : handle content versions saved offline and associate ContentDocumentLink with them
            if (EntityName == "sf_contentversion")
            {
                // The first attachment's online flag decides the online flag for every follow-up
                // request in this chain.
                var isOnline = savedAttachments[0].IsOnline;
                // Only content versions with no contentdocumentid need a document and links; those
                // already attached are left alone, and if none remain continueWith runs
                // immediately.
                var versionsToUpdate = savedAttachments.Where(cv => cv.EntityName == "sf_contentversion" && cv.TryGetValue<IReference>("contentdocumentid") == null).ToArray();
                if (versionsToUpdate.Length == 0)
                {
                    continueWith();
                    return;
                }

                // Online path reads contentdocumentid back for the saved ids and copies it onto
                // the in-memory versions before creating links; the offline path creates the
                // documents itself.
                if (isOnline)
                {
                    var lr = new LoadRequest
                    {
                        Repository = DynamicRepository.GetInstance("sf_contentversion"),
                        IsOnline = isOnline,
                        WaitWindow = waitWindow("Msg.Loading"),
                        Fetch = new Fetch("sf_contentversion")
                    };
                    // Only contentdocumentid and title are fetched, and only for the versions
                    // being updated.
                    lr.Fetch.Entity.AddAttribute("contentdocumentid", false);
                    lr.Fetch.Entity.AddAttribute("title", false);
                    lr.Fetch.Entity.Filter = new Filter("id", versionsToUpdate.Select(de => de.Id).ToList(), "in");
                    lr.Callback = o =>
                    {
                        // On failure sayError gets the exception and continueWith is never called,
                        // which holds for every step of this chain.
                        if (CheckSuccessWithMessage(o, sayError))
                        {
                            //create entities
                            foreach (var cvRes in ((LoadRequest)o).Result)
                            {
                                // Matches by Id within versionsToUpdate; SingleOrDefault requires
                                // those ids to be unique, and results with no match are ignored.
                                var orig = versionsToUpdate.SingleOrDefault(v => v.Id == cvRes.Id);
                                if (orig != null)
                                {
                                    orig["contentdocumentid"] = cvRes["contentdocumentid"];
                                }
                            }

                            SaveContentDocumentLinksAsync(parentReferences, continueWith, sayError, waitWindow, versionsToUpdate, isOnline);
                        }
                    };
                    OnlineRepository.AddRequest(lr, isOnline);
                }
                else
                {
                    //create entities
                    var newDocAttachments = new List<DynamicEntity>();
                    // One new sf_contentdocument is created for each version, titled with the
                    // version's primary name and pointing back to it as latest published version.
                    var docRepository = DynamicRepository.GetInstance("sf_contentdocument");
                    foreach (var savedVersion in versionsToUpdate)
                    {
                        //create ContentDocument
                        var newDoc = docRepository.CreateNewInstance();
                        newDoc.IsOnline = savedVersion.IsOnline;
                        newDoc.TrySetValue("title", savedVersion.PrimaryName);
                        // The version is linked to the new document before any save, so the later
                        // save of the versions stores that link.
                        newDoc.TrySetValue("latestpublishedversionid", savedVersion);

                        //mark it as local record
                        StatusInfo.MarkAsLocalRecord(newDoc, StatusInfo.KeptLocalRecord, savedVersion);

                        //set relationships
                        savedVersion.TrySetValue("contentdocumentid", newDoc);
                        // Save order is documents, then versions, then links, because each later
                        // record refers to an earlier one.
                        newDocAttachments.Add(newDoc);
                    }

                    //async saves for relationships
                    OnlineRepository.AddRequest(new SaveMultipleRequest
                    {
                        Entities = newDocAttachments,
                        WaitWindow = waitWindow("Msg.Saving"),
                        Callback = o =>
                        {
                            // When the documents fail to save, the versions' contentdocumentid is
                            // cleared so they no longer point at unsaved documents; the chain
                            // stops there.
                            if (!CheckSuccessWithMessage(o, sayError))
                            {
                                //ContentDocument save failed > update relationship to avoid crash
                                foreach (var version in versionsToUpdate)
                                {
                                    version.TrySetValue("contentdocumentid", null);
                                }
                            }
                            else
                            {
                                // Versions are saved again so their new contentdocumentid value is
                                // persisted before links are written.
                                OnlineRepository.AddRequest(new SaveMultipleRequest
                                {
                                    Entities = versionsToUpdate,
                                    WaitWindow = waitWindow("Msg.Saving"),
                                    Callback = saveCallback =>
                                    {
                                        if (CheckSuccessWithMessage(saveCallback, sayError))
                                        {
                                            SaveContentDocumentLinksAsync(parentReferences, continueWith, sayError, waitWindow, versionsToUpdate, isOnline);
                                        }
                                    }
                                }, isOnline);
                            }
                        }
                    }, isOnline);
                }
            }
            else
            {
                // Other attachment entities link to their parent through their own property, so no
                // follow-up work is needed.
                continueWith();
            }
        }

        /// <summary>
        /// Creates one sf_contentdocumentlink for every parent and version pair, saves them in one
        /// request, then calls continueWith; two parents and three versions give six links.
        /// </summary>
        private static void SaveContentDocumentLinksAsync(ICollection<IReference> parentReferences, Action continueWith, Action<Exception> sayError, Func<string, IDisposable> waitWindow, DynamicEntity[] versionsToUpdate, bool isOnline)
        {
            // No parents means no links to create, so the chain finishes here.
            if (parentReferences == null || parentReferences.Count == 0)
            {
                continueWith();
                return;
            }

            //save links too
            var newLinks = new List<DynamicEntity>();
            var linkRepository = DynamicRepository.GetInstance("sf_contentdocumentlink");
            foreach (var parentReference in parentReferences)
            {
                foreach (var savedVersion in versionsToUpdate)
                {
                    //create ContentDocumentLink
                    var newLink = linkRepository.CreateNewInstance();
                    // Each link inherits the online flag of the version it belongs to.
                    newLink.IsOnline = savedVersion.IsOnline;

                    // Relies on contentdocumentid having been filled by the earlier online reload
                    // or offline document creation.
                    newLink.TrySetValue(SalesforceSchema.ContentDocumentLink.Properties.ContentDocumentId, savedVersion["contentdocumentid"]);
                    newLink.TrySetValue("linkedentityid", parentReference);
                    // The share type is chosen from the parent's entity name, so links to
                    // different parent types may differ.
                    newLink[SalesforceSchema.ContentDocumentLink.Properties.ShareType] = SalesforceSchema.ContentDocumentLink.Values.GetDefaultShareType(parentReference.EntityName);
                    newLinks.Add(newLink);
                }
            }

            // Empty only when versionsToUpdate is empty; continueWith still runs in that case.
            if (newLinks.Count > 0)
            {
                OnlineRepository.AddRequest(new SaveMultipleRequest
                {
                    Entities = newLinks,
                    WaitWindow = waitWindow("Msg.Saving"),
                    Callback = o =>
                    {
                        if (CheckSuccessWithMessage(o, sayError))
                        {
                            continueWith();
                        }
                    }
                }, isOnline);
            }
            else
            {
                continueWith();
            }
        }

        /// <summary>
        /// Takes either an exception or a finished save or load request; reports any error through sayError
        /// and returns true only when there was none.
        /// </summary>
        static bool CheckSuccessWithMessage(object result, Action<Exception> sayError)
        {
            // A null or any object that is neither an exception nor one of the two request types
            // yields no exception and counts as success.
            var ex = result as Exception;
            if (ex == null)
            {
                var sr = result as SaveMultipleRequest;
                if (sr != null && sr.Exception != null)
                {
                    ex = sr.Exception;
                }

                // A load request's exception is checked after a save request's; an object matching
                // both would report the load exception.
                var lreq = result as LoadRequest;
                if (lreq != null && lreq.Exception != null)
                {
                    ex = lreq.Exception;
                }
            }

            if (ex != null)
            {
                sayError(ex);
            }

            return ex == null;
        }

        /// <summary>
        /// Removes the attachment from the collection; for a content version that has a document,
        /// the document is also passed through the collection's removal.
        /// </summary>
        public void RemoveEntityFromCollection(DynamicEntityCollection list, DynamicEntity attachment)
        {
            list.Remove(attachment);

            //custom implementation of RemoveEntity() for the online account scenario > removing the whole Document and its' versions!
            if (attachment.EntityName == "sf_contentversion")
            {
                IReference cd = attachment.TryGetValue<IReference>("contentdocumentid");
                if (cd != null)
                {
                    // A bare reference is turned into a stub document with IsNew false, its
                    // primary key set to the reference Id and id2 filled from the IdMapper
                    // external id, so it can be removed as an existing record.
                    DynamicEntity contentDocument = cd as DynamicEntity;
                    if (contentDocument == null)
                    {
                        contentDocument = DynamicRepository.GetInstance("sf_contentdocument").CreateNewInstance();
                        contentDocument.IsNew = false;
                        contentDocument[contentDocument.Meta.PrimaryKeyName] = cd.Id;

                        IdMapper idMapper = null;
                        // The mapper instance is released in finally so it is returned even when
                        // the lookup throws.
                        IdMapper.GetInstance(ref idMapper);
                        try
                        {
                            contentDocument["id2"] = idMapper.FindExternalId(contentDocument.Id);
                        }
                        finally
                        {
                            idMapper.ReleaseInstance();
                        }
                    }

                    //workaround for the SyncAdapter deletion
                    if (attachment.IsOnline)
                    {
                        // For online versions the version itself is dropped from list.Deleted,
                        // leaving only the document's removal there.
                        list.Deleted.Remove(attachment);
                    }

                    //non local records
                    list.Add(contentDocument);
                    list.Remove(contentDocument);
                }
            }
        }

        /// <summary>
        /// Adds a new content version for the document of latestVersionId to the collection and
        /// returns it. Throws for a null collection, an unknown id, a version without
        /// contentdocumentid, or any other entity.
        /// </summary>
        public DynamicEntity CreateNewVersionInCollection(DynamicEntityCollection collection, Guid latestVersionId)
        {
            if (collection == null)
            {
                throw new ArgumentNullException("collection");
            }

            DynamicEntity latestVersion = collection.SingleOrDefault(de => de.Id == latestVersionId);
            if (latestVersion == null)
            {
                throw new InvalidOperationException("Cannot find latestVersionId in collection.");
            }

            //sf
            if (latestVersion.EntityName == "sf_contentversion")
            {
                var cdId = latestVersion.TryGetValue<IReference>("contentdocumentid");
                if (cdId == null)
                {
                    throw new InvalidOperationException("Cannot create new ContentVersion because parent ContentDocumentId is missing.");
                }

                // The new version gets the old version's parent and, through CreateNew, its online
                // flag from that parent or from configuration.
                var newVersion = CreateNew(latestVersion.TryGetValue<IReference>(ParentPropertyName));

                Action<DynamicEntity, string, DynamicEntity> cp = (sourceEntity, propertyName, targetEntity) =>
                {
                    targetEntity.TrySetValue(propertyName, sourceEntity.TryGetValue<object>(propertyName));
                };

                var title = latestVersion.TryGetValue<string>("title");
                cp(latestVersion, "description", newVersion);
                cp(latestVersion, "sharingoption", newVersion);
                // Title and contentdocumentid are set directly because both are reused later for
                // the offline stubs of the old version and its document.
                newVersion.TrySetValue("title", title);
                newVersion.TrySetValue("contentdocumentid", cdId);
                cp(latestVersion, "pathonclient", newVersion);
                cp(latestVersion, "contenturl", newVersion);
                cp(latestVersion, "versiondata", newVersion);
                cp(latestVersion, "tagcsv", newVersion);
                cp(latestVersion, "contentlocation", newVersion);

                //VersionNumber2
                var currentVer = latestVersion.TryGetValue<string>("versionnumber2");
                var currentVerDigit = 0;
                // A numeric version is incremented, so "3" becomes "4"; a missing or non-numeric
                // value leaves versionnumber2 unset on the new version.
                if (currentVer != null && int.TryParse(currentVer, out currentVerDigit))
                {
                    newVersion.TrySetValue("versionnumber2", (currentVerDigit + 1).ToString());
                }

                // The old version is taken out of the collection and out of Deleted, so removing
                // it from the list does not delete it.
                collection.Add(newVersion);
                collection.Remove(latestVersion);
                collection.Deleted.Remove(latestVersion);

                //to support async versions save logic - generate 2 new DynamicEntities: 1 ContentVersion and 1 ContentDocument for latestVersion
                if (!latestVersion.IsOnline)
                {
                    // Offline, the old version is replaced by a stub that is not new and carries
                    // the same Guid and a matching sf id, so saving it updates the existing
                    // record.
                    var tempConverter = new SalesforceIdConverter();

                    latestVersion = DynamicRepository.GetInstance("sf_contentversion").CreateNewInstance();
                    latestVersion.IsNew = false;
                    latestVersion[latestVersion.Meta.PrimaryKeyName] = latestVersionId;
                    latestVersion["id2"] = tempConverter.ToSalesforceId(latestVersionId); ;
                    latestVersion.TrySetValue("title", title);

                    int ownerPropIdx;
                    if (latestVersion.TryGetPropertyIndex("ownerid2", out ownerPropIdx))
                    {
                        // ownerid2 is marked clean so the stub's save does not write an owner
                        // value.
                        latestVersion.SetPropertyDirty(ownerPropIdx, false); //prevent problems during saves (sync wizard issue)
                    }

                    //must clear the IsLatest property (otherwise we would have 2 available for ContentDocument)
                    int isLatestIdx;
                    if (latestVersion.TryGetPropertyIndex("islatest", out isLatestIdx))
                    {
                        // islatest is set false and marked dirty, so saving the stub leaves the
                        // new version as the document's single latest one.
                        latestVersion.SetPropertyValue(isLatestIdx, false);
                        latestVersion.SetPropertyDirty(isLatestIdx, true); //to be saved
                    }

                    latestVersion["contentdocumentid"] = cdId;
                    collection.Add(latestVersion);

                    //ContentDocument
                    var contentDoc = collection.FirstOrDefault(
                        de => de.EntityName == "sf_contentdocument"
                            && de.Id == cdId.Id);

                    if (contentDoc == null)
                    {
                        contentDoc = DynamicRepository.GetInstance("sf_contentdocument").CreateNewInstance();
                        contentDoc.IsNew = false;
                        contentDoc[contentDoc.Meta.PrimaryKeyName] = cdId.Id;
                        contentDoc["id2"] = tempConverter.ToSalesforceId(cdId.Id); ;
                        contentDoc.TrySetValue("title", title);
                        if (contentDoc.TryGetPropertyIndex("ownerid2", out ownerPropIdx))
                        {
                            contentDoc.SetPropertyDirty(ownerPropIdx, false); //prevent problems during saves (sync wizard issue)
                        }

                        // The stub document names the new version as its latest published version.
                        contentDoc.TrySetValue("latestpublishedversionid", newVersion);
                        collection.Add(contentDoc);
                    }
                }

                return newVersion;
            }

            throw new InvalidOperationException("CreateNewVersion is not supported for entity " + latestVersion.EntityName);
        }

        /// <summary>
        /// Platform-specific logic for save.
        /// </summary>
        public bool IsNewVersionNeededForSave(DynamicEntity entity)
        {
            // Only content versions can need a new version; every other entity returns false.
            if (entity.EntityName == "sf_contentversion")
            {
                // A non-empty id2 means the version already has an external id, so it needs a new
                // version instead of an in-place save.
                bool result = !string.IsNullOrEmpty(entity.TryGetValue<string>("id2"));
                if (!result)
                {
                    IdMapper idMapper = null;
                    IdMapper.GetInstance(ref idMapper);
                    try
                    {
                        // Falls back to the IdMapper lookup when id2 is empty; the instance is
                        // released in finally.
                        result = !string.IsNullOrEmpty(idMapper.FindExternalId(entity.Id));
                    }
                    finally
                    {
                        if (idMapper != null)
                            idMapper.ReleaseInstance();
                    }
                }

                return result;
            }
            return false;
        }

        /// <summary>
        /// True only when the parent entity name appears in the Targets of the lookup that would
        /// hold the parent, and that entity can be created.
        /// </summary>
        public bool CanBeAttachedTo(string parentEntityName)
        {
            // A null or empty parent name is never attachable.
            if (string.IsNullOrEmpty(parentEntityName))
                return false;

            MetaEntity entity = Entity;
            string property = ParentPropertyName;

            //sf workaround : since we are using virtual properties (which might cause problems in some cases)
            if (ParentPropertyName == AttachmentModel.VirtualParentProperty) //real entity can have a property with that name!
            {
                // A virtual parent is only understood for sf_contentversion, where the link
                // entity's linkedentityid lookup is checked; any other entity with a virtual
                // parent returns false.
                if (EntityName == "sf_contentversion")
                {
                    //use the ContentDocumentLink to exec the actual query
                    entity = Metadata.TryGetEntity("sf_contentdocumentlink");
                    property = "linkedentityid";
                }
                else
                {
                    return false;
                }
            }

            // An entity that cannot be created cannot receive new attachments, so the lookup check
            // is skipped.
            if (entity.CanCreate())
            {
                //get property
                MetaProperty prop = entity.FindProperty(property);
                if (prop == null)
                    return false;

                // Null Targets make the result null, which GetValueOrDefault turns into false; a
                // Targets list holding the given name gives true.
                var result = prop.Targets?.Contains(parentEntityName);
                return result.GetValueOrDefault() == true;
            }

            return false;
        }
    }
}
