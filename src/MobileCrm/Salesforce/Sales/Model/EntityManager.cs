/*
 * Runs loads, saves, deletes and lead conversions for a form as requests queued on
 * OnlineRepository, and reports each outcome through the nested Result struct. Each public method
 * builds a request, attaches a private completion handler plus the caller's callback, usually
 * records it in _requests, and hands it to OnlineRepository.AddRequest with an online flag. When a
 * load or save finishes, its handler wraps the request in a Result, invokes the caller's callback,
 * then disposes the request and drops it from _requests. Result.CheckSuccess decides failure, logs
 * exceptions and shows messages on the owning form while that form is still alive. Dispose
 * releases every tracked request and forgets the form, so later requests run without wait windows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Online;
using MobileCrm.Data.WebService.Salesforce;
using MobileCrm.Salesforce.Common.Controllers;
using MobileCrm.Salesforce.Common.Model;
using MobileCrm.UI;
using Renvaren.Data;
using Renvaren.UI;

namespace MobileCrm.Salesforce.Sales.Model
{
    /// <summary>
    ///     Handles service operations on entities (loading, saving), using online requests
    /// </summary>
    public sealed class EntityManager : IDisposable
    {
        /// <summary>
        /// Outcome of one asynchronous operation: either a single entity, a list of entities or
        /// lead conversion results, plus any exception and the localized message key shown when an
        /// empty result counts as failure.
        /// </summary>
        public struct Result
        {
            #region Static Members

            /// <summary>
            /// Shared read-only empty lists are returned instead of null, so callers can enumerate
            /// Values and ConvertLeadResults without null checks.
            /// </summary>
            private static readonly IList<DynamicEntity> EmptyValues = new List<DynamicEntity>().AsReadOnly();

            private static readonly IList<ConvertLeadResult> EmptyConvertLeadResults =
                new List<ConvertLeadResult>().AsReadOnly();

            #endregion

            #region Member Variables

            private readonly IForm _form;
            private readonly Exception _exception;

            private readonly DynamicEntity _value;
            /// <summary>
            /// Not readonly because the Values getter caches a one-item list here; since Result is
            /// a struct, that cache lives only in the copy whose getter ran.
            /// </summary>
            private IList<DynamicEntity> _values;

            private readonly IList<ConvertLeadResult> _convertLeadResults;
            private readonly string _errorMessage;

            #endregion

            #region Properties

            /// <summary>
            /// Casts Value through object to the caller's entity type; a null Value yields null,
            /// and a Value of another type throws InvalidCastException.
            /// </summary>
            public TValue GetValue<TValue>() where TValue : DynamicEntity
            {
                return (TValue)(object)Value;
            }

            /// <summary>
            /// Prefers the single entity and otherwise takes the first list entry, giving null when
            /// both are absent or the list is empty.
            /// </summary>
            public DynamicEntity Value => _value ?? _values?.FirstOrDefault();

            public IList<DynamicEntity> Values
            {
                get
                {
                    // A single saved entity is wrapped in a read-only one-item list on first
                    // access, so callers can treat save and load results alike.
                    if (_values == null && _value != null)
                    {
                        _values = new List<DynamicEntity>(1) {_value}.AsReadOnly();
                    }

                    return _values ?? EmptyValues;
                }
            }

            public IList<ConvertLeadResult> ConvertLeadResults => _convertLeadResults ?? EmptyConvertLeadResults;

            /// <summary>
            /// True for a single entity, a non-empty entity list or a non-empty lead conversion
            /// list; a default Result, as returned for unknown entities, has none of these and is
            /// false.
            /// </summary>
            public bool HasValue => _value != null || (_values != null && _values.Any()) || _convertLeadResults != null && _convertLeadResults.Any();

            public Exception Exception => _exception;

            public string ErrorMessage => _errorMessage;

            #endregion

            #region Constructors

            /// <summary>
            /// Load results carry the fetched list, and an empty list maps to the "EntityNotFound"
            /// message key.
            /// </summary>
            internal Result(LoadRequest request, IForm form = null)
                : this(null, request.Result, request.Exception, form, null, "EntityNotFound")
            {
            }

            /// <summary>
            /// Save results carry the saved entity as the single value, with "EntityNotSaved" as
            /// the message key.
            /// </summary>
            internal Result(SaveRequest request, DynamicEntity savedEntity = null, IForm form = null)
                : this(savedEntity, null, request.Exception, form, null, "EntityNotSaved")
            { }

            /// <summary>
            /// Lead conversion results carry only the request's conversion results, so HasValue
            /// depends on that list alone.
            /// </summary>
            internal Result(ConvertLeadRequest request, IForm form = null)
                : this(null, null, request.Exception, form, request.Results, "LeadConversionFailed")
            { }

            /// <summary>
            /// The message key is shown by CheckSuccess only when there is no exception and the
            /// empty result is treated as a failure.
            /// </summary>
            private Result(DynamicEntity value, IList<DynamicEntity> values, Exception exception, IForm form, IList<ConvertLeadResult> convertLeadResults, string errorMessage)
            {
                if (value != null && _values != null)
                {
                    throw new ArgumentException($"Both {nameof(value)} and {nameof(values)} arguments cannot be set.");
                }
                _value = value;
                _values = values;
                _exception = exception;
                _form = form;
                _convertLeadResults = convertLeadResults;
                _errorMessage = errorMessage;
            }

            #endregion

            #region Public Members

            /// <summary>
            /// Shorthand for CheckSuccess that also fails when nothing was returned.
            /// </summary>
            public bool CheckSuccessWithValue(bool suppressUserMessages = false, bool suppressLogging = false)
            {
                return CheckSuccess(true, suppressUserMessages, suppressLogging);
            }

            /// <summary>
            /// Fails on any exception, and on an empty result only when treatEmptyResultAsFailure
            /// is set. Exceptions are logged unless suppressed; a user message goes out only on
            /// failure and only while the form is set and not disposed, showing the exception or,
            /// without one, the localized ErrorMessage key. Example: a load returning no rows with
            /// treatEmptyResultAsFailure true shows "EntityNotFound" and returns false.
            /// </summary>
            public bool CheckSuccess(bool treatEmptyResultAsFailure = false, bool suppressUserMessages = false, bool suppressLogging = false)
            {
                var fail = Exception != null || (treatEmptyResultAsFailure && !HasValue);
                if (!suppressLogging && Exception != null)
                {
                    Program.ServiceLogger($"Asynchronous operation on form '{_form}' failed due to exception {Exception}");
                }
                if (fail && !suppressUserMessages && _form != null && !_form.IsDisposed)
                {
                    if (Exception == null)
                    {
                        _form.SayLocalizedText(ErrorMessage);
                    }
                    else
                    {
                        _form.SayError(Exception);
                    }
                }
                return !fail;
            }
            #endregion
        }

        /// <summary>
        /// Owning form for wait windows and messages; cleared by Dispose.
        /// </summary>
        private Renvaren.UI.IForm _form;
        /// <summary>
        /// Pending requests kept so Dispose can release them; load and save completion handlers
        /// remove their own entries.
        /// </summary>
        private readonly List<IDisposable> _requests;

        public EntityManager(Renvaren.UI.IForm form)
        {
            _requests = new List<IDisposable>();
            _form = form;
        }

        /// <summary>
        /// A null reference, or one that already is TTargetEntity when reuseEntityIfLoaded is set,
        /// completes synchronously without a service call; any other reference is loaded by its id.
        /// </summary>
        public IDisposable LoadReferencedEntityAsync<TTargetEntity>(bool isOnline, IReference reference, Action<Result> completedCallback, bool reuseEntityIfLoaded = false)
            where TTargetEntity : DynamicEntity
        {
            if (reference is TTargetEntity || reference == null) // Root cases: reuse existing entity or there's simply nothing to load
            {
                if (reference == null || reuseEntityIfLoaded)
                {
                    // A finished LoadRequest is built by hand so the callback receives the same
                    // Result shape as a real load: empty for null, one entity when reused.
                    var foundEntities = new List<DynamicEntity>();
                    if (reference != null)
                    {
                        foundEntities.Add((TTargetEntity)reference);
                    }

                    var request = new LoadRequest
                    {
                        Result = foundEntities,
                        IsOnline = isOnline
                    };

                    Result result = new Result(request, _form);
                    completedCallback?.Invoke(result);
                    
                    return new Disposable();
                }
            }

            // Unknown entity names complete with a default Result, which has no value and no
            // exception, so CheckSuccess fails it only when empty results count as failure.
            var existingEntityMetadata = Metadata.TryGetEntity(reference.EntityName);
            if (existingEntityMetadata == null)
            {
                completedCallback?.Invoke(new Result());
                return new Disposable();
            }

            // Restricts the fetch to the record whose "id" equals the reference's id, then
            // delegates to the Fetch overload.
            var fetch = new Fetch(existingEntityMetadata)
            {
                Entity =
                    {
                        Filter = new Filter("id", reference.Id, "eq")
                    }
            };

            return LoadReferencedEntityAsync<TTargetEntity>(isOnline, fetch, completedCallback);
        }

        /// <summary>
        /// Throws ArgumentException when the fetch or its Entity is null, and completes
        /// synchronously with an empty Result when Metadata does not know the entity name.
        /// </summary>
        public IDisposable LoadReferencedEntityAsync<TTargetEntity>(bool isOnline, Fetch fetch, Action<Result> completedCallback) where TTargetEntity : DynamicEntity
        {
            if (fetch == null || fetch.Entity == null)
            {
                throw new ArgumentException("Cannot load referenced entity because the provided fetch object is null.");
            }

            if (Metadata.TryGetEntity(fetch.Entity.Name) == null)
            {
                completedCallback?.Invoke(new Result());
                return new Disposable();
            }

            // Tag carries the caller's callback to LoadReferencedEntityCallback, which invokes it
            // and then disposes the request.
            var request = new LoadRequest
            {
                Repository = DynamicRepository.GetInstance(fetch.Entity.Name, typeof(TTargetEntity)),
                Tag = completedCallback,
                Callback = LoadReferencedEntityCallback,
                WaitWindow = DefaultWaitWindowAction("Msg.Loading")
            };
            // The caller's filter is merged into a clone of the repository's default fetch rather
            // than into the repository's own Fetch.
            request.Fetch = request.Repository.Fetch.Clone();
            request.Fetch.MergeFilter(fetch);

            // Tracked so Dispose can release it if the manager goes away before the load
            // completes.
            _requests.Add(request);
            OnlineRepository.AddRequest(request, isOnline);

            return request;
        }

        /// <summary>
        /// The TaskCompletionSource's SetResult serves as the completion callback; on the
        /// synchronous paths the task is already complete when awaited.
        /// </summary>
        public async Task<Result> LoadReferencedEntityAsync<TTargetEntity>(bool isOnline, Fetch fetch) where TTargetEntity : DynamicEntity
        {
            TaskCompletionSource<Result> tcs = new TaskCompletionSource<Result>();
            LoadReferencedEntityAsync<TTargetEntity>(isOnline, fetch, tcs.SetResult);
            return await tcs.Task;
        }

        /// <summary>
        /// Throws for a null reference. On failure the callback logs and/or shows
        /// "EntityNotDeleted" according to the flags, then runs completedCallback whether or not
        /// the delete succeeded; this request is not added to _requests.
        /// </summary>
        public IDisposable DeleteEntityAsync(bool isOnline, IReference entityReference, Action completedCallback = null, bool showErrorToUser = true, bool logError = true)
        {
            if (entityReference == null)
            {
                throw new ArgumentNullException(nameof(entityReference));
            }

            var request = new DeleteRequest
            {
                Entity = entityReference,
                WaitWindow = DefaultWaitWindowAction(Localization.Get("Cmd.Delete")),
                ContinueWith = completedCallback,
                Callback = delegate(object callbackParam)
                {
                    var delReq = (DeleteRequest)callbackParam;
                    if (delReq.Exception != null && (showErrorToUser || logError))
                    {
                        if (logError)
                        {
                            Program.ServiceLogger($"Failed to delete entity {entityReference.ToText()} due to exception:{delReq.Exception}");
                        }

                        if (showErrorToUser)
                        {
                            // TryGetForm skips the message when the form or the manager was
                            // disposed before the delete finished.
                            TryGetForm()?.SayLocalizedText("EntityNotDeleted");
                        }
                    }
                    if (delReq.ContinueWith != null)
                    {
                        delReq.ContinueWith();
                    }
                }
            };
            OnlineRepository.AddRequest(request, isOnline);
            return request;
        }

        public IDisposable ExecuteConvertLeadRequest(bool isOnline, ICollection<ConvertLeadInput> inputs, Action<Result> completedCallback)
        {
            // The wait text is "Msg.Submitting" online and "Msg.Saving" offline.
            var request = new ConvertLeadRequest(inputs, req => ConvertLeadRequestCallback(req, completedCallback), DefaultWaitWindowAction(isOnline ? "Msg.Submitting" : "Msg.Saving"));
            _requests.Add(request);
            OnlineRepository.AddRequest(request, isOnline);
            return request;
        }

        /// <summary>
        /// Wraps the finished request in a Result bound to the current form; with no exception it
        /// fails only on an empty conversion list, using "LeadConversionFailed".
        /// </summary>
        private void ConvertLeadRequestCallback(ConvertLeadRequest request, Action<Result> completedCallback)
        {
            completedCallback?.Invoke(new Result(request, _form));
        }

        /// <summary>
        /// Yields the form only while it is set and not disposed, so messages and wait windows are
        /// skipped otherwise.
        /// </summary>
        private IForm TryGetForm()
        {
            return _form != null && !_form.IsDisposed ? _form : null;
        }

        /// <summary>
        ///     Saves multiple entities using single request
        /// </summary>
        public IDisposable SaveEntitiesAsync(bool isOnline, IList entities, IList deletedEntities, Action<Result> callback)
        {
            // Null lists stay null; unlike SaveEntityAsync, no wait window is attached.
            var request = new EntityManagerSaveMultipleRequest
            {
                Callback = SaveAsyncCompletedCallback,
                Entities = entities?.Cast<DynamicEntity>().ToList(),
                DeletedEntities = deletedEntities?.Cast<DynamicEntity>().ToList(),
                CompletedCallback = callback
            };
            _requests.Add(request);
            OnlineRepository.AddRequest(request, isOnline);

            return request;
        }

        /// <summary>
        ///     Saves single entity
        /// </summary>
        public IDisposable SaveEntityAsync(DynamicEntity entity, Action<Result> callback)
        {
            // The online flag comes from the entity itself rather than from a parameter.
            var request = new EntityManagerSaveRequest
            {
                Callback = SaveAsyncCompletedCallback,
                Entity = entity,
                WaitWindow = DefaultWaitWindowAction("Msg.Saving"),
                CompletedCallback = callback
            };
            _requests.Add(request);
            OnlineRepository.AddRequest(request, entity.IsOnline);

            return request;
        }

        /// <summary>
        /// Yields null when there is no live form, so the request runs without a wait window.
        /// </summary>
        private IDisposable DefaultWaitWindowAction(string message)
        {
            var form = TryGetForm();
            return form?.ShowLocalizedWait(message);
        }

        /// <summary>
        /// Shared handler for both save request kinds: it takes the caller's callback from
        /// whichever subclass obj is, passes the saved entity as the Result value, and in finally
        /// disposes and untracks the request even if the callback throws.
        /// </summary>
        private void SaveAsyncCompletedCallback(object obj)
        {
            try
            {
                Action<Result> callback = null;
                if (obj is EntityManagerSaveRequest saveRequest)
                {
                    callback = saveRequest.CompletedCallback;
                }
                else if (obj is EntityManagerSaveMultipleRequest request)
                {
                    callback = request.CompletedCallback;
                }

                if (callback != null)
                {
                    var req = (SaveRequest) obj;
                    callback(new Result(req, req.Entity as DynamicEntity, _form));
                }
            }
            finally
            {
                DisposeRequestObject(obj);
            }
        }

        /// <summary>
        /// An exception thrown by the caller's callback is shown on the form instead of
        /// propagating, and the request is disposed and untracked either way.
        /// </summary>
        private void LoadReferencedEntityCallback(object obj)
        {
            try
            {
                var request = (LoadRequest)obj;
                if (request.Tag is Action<Result> callback)
                {
                    callback(new Result(request, _form));
                }
            }
            catch (Exception ex)
            {
                TryGetForm()?.SayError(ex);
            }
            finally
            {
                DisposeRequestObject(obj);
            }
        }

        /// <summary>
        /// An empty result is not a failure here, so a null or missing reference produces no
        /// "EntityNotFound" message and no onError call.
        /// </summary>
        public static void TryLoadReferencePropertyAsync<TEntity>(
            IEntityManagerSupport ownerForm,
            string propertySchemaName,
            SalesforceEntity referenceOwnerEntity,
            Action<Result> onCompleted = null,
            Action<TEntity> onSuccess = null,
            Action<Result> onError = null,
            bool reuseExistingValue = true)
            where TEntity : DynamicEntity
        {
            LoadReferencePropertyAsync<TEntity>(ownerForm, propertySchemaName, referenceOwnerEntity, onCompleted,
                onSuccess, onError, false, reuseExistingValue);
        }

        /// <summary>
        /// Loads the entity named by propertySchemaName on referenceOwnerEntity and stores it back
        /// into that property. showErrorIfNotFound is passed as treatEmptyResultAsFailure, so it
        /// decides whether an empty load calls onError and shows a message; a successful empty load
        /// calls neither onSuccess nor onError. onCompleted always runs last.
        /// </summary>
        public static void LoadReferencePropertyAsync<TEntity>(
            IEntityManagerSupport ownerForm, 
            string propertySchemaName, 
            SalesforceEntity referenceOwnerEntity, 
            Action<Result> onCompleted = null, 
            Action<TEntity> onSuccess = null,
            Action<Result> onError = null,
            bool showErrorIfNotFound = true,
            bool reuseExistingValue = true)
            where TEntity : DynamicEntity
        {
            ownerForm.EntityManager.LoadReferencedEntityAsync<TEntity>(referenceOwnerEntity.IsOnline,
                referenceOwnerEntity.TryGetValue<IReference>(propertySchemaName),
                result =>
                {
                    if (result.CheckSuccess(showErrorIfNotFound))
                    {
                        if (result.HasValue)
                        {
                            // Both dirty flags are captured before the reference is set, for the
                            // reset below.
                            var oldDirty = ownerForm.IsDirty;
                            var oldRefDirty = referenceOwnerEntity.IsDirty;
                            try
                            {
                                referenceOwnerEntity.TrySetReferenceValue(propertySchemaName, result.Value);
                            }
                            finally
                            {
                                // Do not set dirty flag if only the reference we're loading is the cause.
                                if (!oldDirty && !oldRefDirty && ownerForm.IsDirty && !referenceOwnerEntity.IsDirty)
                                {
                                    // Example: form and entity both clean, and setting the
                                    // reference marks only the form dirty, so the form is reset to
                                    // clean; if the entity itself became dirty, the form stays
                                    // dirty.
                                    ownerForm.IsDirty = false;
                                }
                            }

                            // Runs only after the reference has been set, with Value cast to
                            // TEntity.
                            onSuccess?.Invoke(result.GetValue<TEntity>());
                        }
                    }
                    else
                    {
                        onError?.Invoke(result);
                    }

                    onCompleted?.Invoke(result);
                },
                reuseExistingValue);
        }

        /// <summary>
        /// Afterwards TryGetForm returns null, so results and messages for later requests reach no
        /// form.
        /// </summary>
        public void Dispose()
        {
            if (_requests != null)
            {
                foreach (var request in _requests)
                {
                    request.Dispose();
                }

                _requests.Clear();
            }
            _form = null;
        }

        /// <summary>
        /// Non-disposable objects are ignored; a disposable one is disposed before it is removed
        /// from tracking.
        /// </summary>
        private void DisposeRequestObject(object obj)
        {
            if (obj is IDisposable disposable)
            {
                disposable.Dispose();
                _requests.Remove(disposable);
            }
        }

        #region Nested Classes

        /// <summary>
        /// Save request subclasses that carry the caller's Result callback through to
        /// SaveAsyncCompletedCallback.
        /// </summary>
        private class EntityManagerSaveRequest : SaveRequest
        {
            public Action<Result> CompletedCallback;

            public string AsText(bool withDetails)
            {
                return nameof(EntityManagerSaveRequest);
            }
        }

        private class EntityManagerSaveMultipleRequest : SaveMultipleRequest
        {
            public Action<Result> CompletedCallback;
        }

        #endregion
    }
}
