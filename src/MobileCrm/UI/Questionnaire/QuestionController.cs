/*
 * Drives an interactive questionnaire screen. It loads a questionnaire record with its groups,
 * questions and attachments, turns a template into a fresh record, and builds one detail view per
 * group inside a flexible grid. User edits are written back into the record as answers. Form rules
 * are stored as newline-separated scripts per template group, and they run through the rule engine
 * on load, change, save, group repeat and group delete, all sharing one variable dictionary.
 * Saving can validate the items, the repeat counts, the OnSave rules and an optional hidden web
 * view before it saves the record and updates attachment relationships one model at a time.
 * Repeatable groups are cloned and renumbered, and JSON-exposed wrapper classes let scripts read
 * and change groups and questions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Renvaren.UI;

using MobileCrm;
using MobileCrm.Data;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.Data.Online;
using MobileCrm.Data.WebService;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using MobileCrm.UI.Questionnaire;
using MobileCrm.UI.Workflow;
using MobileCrm.Data.FetchXml;
using HttpUtility = Renvaren.Data.HttpUtility;

namespace MobileCrm.UI.Questionnaire
{
    partial class QuestionController : ViewController
    {
        /// <summary>
        /// Each value is a slot position in the per-group script arrays and a row position in the
        /// stored rule text; Count only sizes those arrays and loops, and is never a rule itself.
        /// </summary>
        enum RuleIndex
        {
            OnLoad, OnChange, OnSave, OnRepeaGroup, OnDeleteGroup, Count
        }

        // document action flags used by the image questions
        const int DocActionDefault = 1;
        /// <summary>
        /// Single-bit values compared against DocumentAction values and the platform's
        /// supported-action mask when the image menu is built; ExecuteDocCommand sends Capture,
        /// Gallery and Attachment to the document service.
        /// </summary>
        const int DocActionCapture = 2;
        const int DocActionGallery = 4;
        const int DocActionAttachment = 64;
        /// <summary>
        /// These bits are cleared from the platform's supported actions in ImageItem_Click, so they
        /// never reach the command list built for an empty image.
        /// </summary>
        const int DocActionsUnsupported = 0x03000000;
        /// <summary>
        /// Mask applied when a filled image opens in view-only mode; ShowNoteDialog also treats any
        /// mask with no bits outside this set as read-only and then leaves IsDirty untouched.
        /// </summary>
        const int DocActionsReadOnly = 0x088AE000;

        /// <summary>
        /// Hidden web view controller created by TryLoadIFrame; it stays null until a questionnaire
        /// defines an iFrame, and every caller also checks its IsLoaded flag before using it.
        /// </summary>
        WebController m_web;

        /// <summary>
        /// Grid that hosts every detail view; it is set by Initialize, which must run before
        /// AddView, BuildView or any view removal.
        /// </summary>
        IFlexiGridView m_gridView;
        /// <summary>
        /// Taken from the grid in Initialize and used for dialogs, wait windows, error messages and
        /// view creation.
        /// </summary>
        [JsonProperty]
        IForm Form { get; set; }

        /// <summary>
        /// Styles built by LoadStyles during BuildView and handed to QuestionBuilder, to the script
        /// QuestionsVariable and to QuestionRec's Style setter.
        /// </summary>
        Dictionary<string, DetailViewItemStyle> m_styles;
        /// <summary>
        /// Images created by the synchronous Platform.LoadImage path, kept so that Clear can
        /// dispose of them; images loaded asynchronously are not tracked here.
        /// </summary>
        List<object> m_images;
        /// <summary>
        /// Name of the image item the user last clicked; ExecuteDocCommand and OnDocumentReady read
        /// it to decide which question receives the new attachment, so it must still hold that name
        /// when the document service reports back.
        /// </summary>
        string m_docItemName;
        /// <summary>
        /// Created on first use by ExecuteDocCommand, subscribed to OnDocumentReady, and disposed
        /// and set to null by Clear.
        /// </summary>
        IDocumentService m_docService;
        /// <summary>
        /// Created on the first barcode button click and disposed by Clear; ItemScanCompleted
        /// writes the result into m_scanTargetItem.
        /// </summary>
        IBarcodeScanner m_scanner;
        /// <summary>
        /// Text box that receives the first scanned barcode; it is replaced by each new scan
        /// request.
        /// </summary>
        IDetailItem m_scanTargetItem;
        /// <summary>
        /// Shared rule variables parsed from the questionnaire-level rules; its storage is bound to
        /// the questionnaire and detached in Clear.
        /// </summary>
        EntityCustomVariable m_formSharedVariable;
        /// <summary>
        /// Keyed by template group id, with Guid.Empty for questionnaire-level rules; each array
        /// has RuleIndex.Count slots that hold script text, or its prepared form once Engine.Setup
        /// has replaced it.
        /// </summary>
        Dictionary<Guid, object[]> m_scripts;
        /// <summary>
        /// Created lazily by InitializeScriptVariables and reset to null by Clear; entries such as
        /// Questions, Group and ChangedItem are overwritten before each script run, so their values
        /// belong to the latest run.
        /// </summary>
        Dictionary<string, IVariable> m_vars;
        /// <summary>
        /// Count of scripts started but not yet completed; it is used only for a log warning.
        /// </summary>
        int m_runningScripts;
        /// <summary>
        /// Kept in the same order as the grid: AddView inserts at the same index in both, so a
        /// position in this list is also a grid position.
        /// </summary>
        List<IDetailView> DetailViews;

        /// <summary>
        /// Until a questionnaire is loaded, the primary command opens the template picker;
        /// OnEntityLoaded clears it once a record is shown.
        /// </summary>
        public QuestionController() {
            DetailViews = new List<IDetailView>();
			PrimaryCommand = Command.Create<QuestionController>(this, "Execute", f => f.SelectTemplate());
        }

        /// <summary>
        /// Must be called before any view is added, because AddView and RemoveDetailView use both
        /// the form and the grid set here.
        /// </summary>
        public void Initialize(IFlexiGridView grid)
        {
            Form = grid.Form;
            m_gridView = grid;
        }

        /// <summary>
        /// A label width of 2 is reserved only when there is a label, so the unlabeled "General"
        /// view gets 0. An index of -1 appends the view; any other index inserts it at the same
        /// place in the grid and in DetailViews, which keeps the two lists aligned.
        /// </summary>
        public IDetailView AddView(string name, string label, int index)
        {
            var dv = (IDetailView)Form.CreateView(typeof(IDetailView), name, label);

            var labelWidth = string.IsNullOrEmpty(label) ? 0 : 2;
            m_gridView.InsertAt(index, dv, labelWidth, true, GridUnit.Logical(-1));
            if (index == -1)
                DetailViews.Add(dv);
            else
                DetailViews.Insert(index, dv);

            return dv;
        }

        /// <summary>
        /// Returns the live list, so callers see views added or removed later.
        /// </summary>
        public override IEnumerable<IView> GetViews()
        {
            return DetailViews;
        }

        [JsonProperty]
        public Relationship Relationship { get; set; }

        /// <summary>
        /// Builds a fetch for active template questionnaires, serializes it and XML-encodes it into
        /// an extra filter block for the lookup dialog; the record the user picks goes to
        /// LoadEntity.
        /// </summary>
        void SelectTemplate()
        {
            // Both conditions go into the same filter, so a record must be a template and also
            // have status 1.
            var fetch = new Fetch("renvaren_questionnaire");
            var filter = fetch.Entity.Filter;
            filter.Where("renvaren_istemplate", 1);
            filter.Where("statuscode", 1); // active

            // The fetch XML is embedded as encoded text, so its own tags cannot break the
            // surrounding extra block.
            var extra = "<extra><filter entity='renvaren_questionnaire'>" + HttpUtility.XmlEncode(fetch.Serialize()) + "</filter></extra>";
            LookupForm.SelectEntityDialog(null, null, LoadEntity, extra, false, "renvaren_questionnaire");
        }

        /// <summary>
        /// Queues an asynchronous load, attachments included, behind a localized wait window;
        /// EntityLoadedCallback takes over when the request finishes.
        /// </summary>
        public void LoadEntity(IReference q)
        {
            var loadRequest = CreateLoadRequest(q, true);
            loadRequest.WaitWindow = FormExtensions.ShowLocalizedWait(Form, "Msg.Loading");
            loadRequest.Callback = EntityLoadedCallback;
            OnlineRepository.AddRequest(loadRequest, loadRequest.IsOnline);
        }

        void EntityLoadedCallback(object request)
        {
            // An exception is reported to the user; an empty result is ignored without a message;
            // otherwise only the first row is used.
            var r = (LoadRequest)request;
            if (r.Exception != null)
                Form.SayError(r.Exception);
            else if (r.Result != null && r.Result.Count > 0)
                OnEntityLoaded((Questionnaire)r.Result[0]);
        }

        /// <summary>
        /// Loads a questionnaire with its groups and questions (and attachments when asked);
        /// null when the record is not found.
        /// </summary>
        public static async System.Threading.Tasks.Task<Questionnaire> LoadQuestionnaire(IReference q, bool withAttachments)
        {
            // Unlike LoadEntity, this builds no view and runs no rules; it only deserializes the
            // questions, so the result can be used without a controller.
            var request = CreateLoadRequest(q, withAttachments);
            var result = await request.ExecuteAsync(request.IsOnline);
            var questionnaire = result.Count > 0 ? (Questionnaire)result[0] : null;
            if (questionnaire != null)
                questionnaire.LoadSerializedQuestions();
            return questionnaire;
        }

        /// <summary>
        /// Loads the template the questionnaire was created from into its TemplateEntity, unless already loaded.
        /// </summary>
        public static async System.Threading.Tasks.Task LoadQuestionnaireTemplate(Questionnaire q)
        {
            // A template already loaded, or a record with no template id, leaves TemplateEntity as
            // it is.
            if (q.TemplateEntity is Questionnaire || q.TemplateId == null)
                return;
            // Attachments are requested so that FindVisualGroupNote can find static images that
            // remain on the template.
            q.TemplateEntity = await LoadQuestionnaire(q.TemplateId, true);
        }

        /// <summary>
        /// Builds a primary-key fetch for the questionnaire plus children collections keyed
        /// "entity.lookup": groups only when their entity is enabled, questions always, and
        /// attachments only when withAttachments is true.
        /// </summary>
        static LoadRequest CreateLoadRequest(IReference q, bool withAttachments)
        {
            var loadRequest = new LoadRequest();
            // Whether the request runs online is taken from the global configuration at build
            // time, not from the reference.
            loadRequest.IsOnline = Configuration.Instance.IsOnline;
            var repository = new DynamicRepository(q.EntityName, typeof(Questionnaire));
            loadRequest.Repository = repository;
            // The fetch matches only the given id, which is why MaxCount and PageSize below can be
            // 1.
            loadRequest.Fetch = repository.MakePrimaryKeyFetch(q.Id);
            loadRequest.Children = new Dictionary<string, DynamicRepository>();
            // Without this entry the loaded record has no Groups collection, which OnEntityLoaded
            // makes up for with an empty one.
            if (Metadata.IsEntityEnabled("renvaren_questiongroup")) {
                loadRequest.Children["renvaren_questiongroup.renvaren_questionnaireid"] = DynamicRepository.GetInstance("renvaren_questiongroup", typeof(QuestionGroup));
            }
            loadRequest.Children["renvaren_question.renvaren_questionnaireid"] = DynamicRepository.GetInstance("renvaren_question", typeof(Question));
            // Online Salesforce content versions are left out of the load. Each pass overwrites
            // UpdateChildrenFetch, so only the last model's lambda remains.
            foreach (var att in withAttachments ? Metadata.Models.GetAttachmentModels("renvaren_questionnaire", true) : new AttachmentModel[0]) {
                // build fetches here, because we need the concrete q entity at the end to know whether this is a deep copy
                if (Configuration.Instance.IsOnline && att.EntityName == "sf_contentversion")
                    continue;
                // Each attachment model adds its own children collection, keyed by the model's
                // parent relationship.
                loadRequest.Children[att.ParentRelationship] = DynamicRepository.GetInstance(att.Entity);
                // The lambda captures att and the reference q;
                // ShouldRemoveBinaryContentProperty(q) is evaluated when the fetch is updated, not
                // when the request is built.
                loadRequest.UpdateChildrenFetch = (f) => att.UpdateLoadAttachmentFetch(q, f, ShouldRemoveBinaryContentProperty(q));
            }

            // since we are loading a single row
            // this is a workaround to avoid counting rows
            loadRequest.MaxCount = 1;
            // Page size matches MaxCount, so the single row arrives in one page.
            loadRequest.PageSize = 1;
            return loadRequest;
        }

        /// <summary>
        /// Binary content is left out only when online image loading is off, the app is online, and
        /// the record is known not to be a template; a missing istemplate value counts as a
        /// template.
        /// </summary>
        static bool ShouldRemoveBinaryContentProperty(IReference q)
        {
            // Example: images not loaded online, app online, and q a DynamicEntity with istemplate
            // false gives true, so the body is dropped; the same record with istemplate null gives
            // GetValueOrDefault(true), which is negated to false, so the body is kept. A reference
            // that is not a DynamicEntity always gives false.
            return !Configuration.Instance.Settings.LoadOnlineQuestionnaireImages
                && Configuration.Instance.IsOnline
                && q is DynamicEntity && !((DynamicEntity)q).TryGetValue<bool?>("renvaren_istemplate").GetValueOrDefault(true);
        }

        /// <summary>
        /// Runs after a load. It links questions to their group objects, turns a template into a
        /// new record, builds the views, loads rules and the iFrame, and then runs the OnChange and
        /// OnLoad rules; Load and Clear come from the base controller.
        /// </summary>
        void OnEntityLoaded(Questionnaire q)
        {
            q.LoadSerializedQuestions();
            // Question groups are loaded only where their entity is enabled; without it there are none.
            if (q.Groups == null)
                q.Groups = new DynamicEntityCollection();

            // The loop swaps each question's group reference for the actual group object so later
            // identity checks, such as x.GroupId == group in BuildView, can match.
            foreach (Question x in q.Questions)
            {
                if (x.GroupId != null)
                {
                    // When no loaded group matches, GroupId becomes null and the question moves to
                    // the ungrouped "General" view.
                    var group = (QuestionGroup)q.Groups.FirstOrDefault(g => g.Equals(x.GroupId));
                    x.GroupId = group;

                    // A question with Storage 0 in a group marks that group as not serializable.
                    if (group != null && x.Storage == 0)
                        group.CanBeSerialized = false;
                }
                // The regarding question may point at any enabled, non-intersect entity; when the
                // questionnaire's own metadata has IsSalesforce set, only entities with that flag
                // are allowed.
                if (x.Name == "renvaren_regardingid")
                {
                    x.Targets = Metadata.Entities.Values
                        .Where(me => me.IsEnabled && (me.Attributes & MetaEntityAttributes.Intersect) == 0 && (!q.Meta.IsSalesforce || me.IsSalesforce))
                        .Select(me => me.Name)
                        .ToArray();
                }
            }

            // A template is turned into a new record: the questionnaire, its groups, questions and
            // attachments all get fresh ids, and template references keep the old ids.
            if (q.IsTemplate)
            {
                // The old id is read before ChangeId replaces the primary key, so the template
                // reference still points at the source record.
                var templateId = q.Id;
                ChangeId(q);
                // After ChangeId, q.Id is the new id, while this reference keeps the template id,
                // entity name and primary name.
                q.Template = new Reference(templateId, q.EntityName, q.PrimaryName);
                q.IsTemplate = false;

                if (q.Groups != null)
                {
                    // Each group gets a new id but keeps a reference to its template group, which
                    // is what rules, repeat counts and commands are keyed by.
                    foreach (QuestionGroup g in q.Groups)
                    {
                        var templateGroupId = g.Id;
                        ChangeId(g);
                        // The parent link is set to q, which now carries the new id, so the saved
                        // group belongs to the new record.
                        g.Questionnaire = q;
                        g.TemplateGroup = new Reference(templateGroupId, g.EntityName, g.PrimaryName);

                        // Repeatable groups start as instance 1, and their question names get that
                        // instance suffix below.
                        if (g.RepeatEnabled)
                            g.RepeatIndex = 1;
                    }
                }

                if (q.Questions != null)
                {
                    foreach (Question x in q.Questions)
                    {
                        // Questions get new ids, are linked to the new questionnaire and are reset
                        // to their default answers.
                        ChangeId(x);
                        x.Questionnaire = q;
                        x.SetDefaultValue();

                        var group = (QuestionGroup)x.GroupId;
                        // Questions outside any group, or in groups with a RepeatIndex of 0 or
                        // less, keep their template names.
                        if (group == null) continue;
                        int instanceNumber = group.RepeatIndex;
                        if (instanceNumber <= 0) continue;

                        x.Name = QuestionBuilder.DuplicateName(x.Name, instanceNumber);
                    }
                }
                foreach (var attachment in q.GetAttachmentModels())
                {
                    // A model whose children collection was not loaded is skipped.
                    var att = q.GetChildrenCollection(attachment.ParentRelationship);
                    if (att != null)
                    {
                        var config = Configuration.Instance;
                        foreach (DynamicEntity o in att)
                        {
                            // The old id is kept before ChangeId so the blob stored under it can
                            // be found below.
                            var oId = o.Id;
                            ChangeId(o);

                            // The blob is copied from the old id to the new id so the copied
                            // attachment keeps its file content.
                            if (BlobStore.Exists(config, o.EntityName, oId))
                            {
                                BlobStore.Copy(config, o.EntityName, o.Id, o.EntityName, oId);
                            }
                            var bodyPropertyName = attachment.BinaryContentPropertyName;
                            // Offline copies get the placeholder text as their body, while their
                            // real content sits in the BlobStore copy made above;
                            // LoadImageForQuestion reads offline notes from the BlobStore.
                            if (!o.IsOnline)
                                o.TrySetValue(bodyPropertyName, "UkVTQ082NA==");
                        }
                    }
                }
                // When the controller was opened from a related record, the new questionnaire and
                // its regarding answer both point at that target.
                if (Relationship != null)
                {
                    q.RegardingId = Relationship.Target;
                    q.TrySetAnswer("renvaren_regardingid", Relationship.Target);
                }
            }

            try
            {
                // update grid and load detail view
                var voiceFP = m_gridView as IVoiceControlFocusPropagation;
                // Voice focus propagation is switched off while views are rebuilt, and the finally
                // block switches it back on even if building throws.
                if (voiceFP != null)
                    voiceFP.EnableVoiceFocusPropagation(false);
                try {
                    // The questionnaire is assigned before BuildView because the build, the rule
                    // loading and the iFrame loading all read m_questionnaire.
                    m_questionnaire = q;

                    BuildView();
                    // IsLoaded is set before the rules run, so the IsLoaded script variable
                    // created during PrepareScript starts as true and is then set to false for the
                    // OnChange pass.
                    IsLoaded = true;
                    // Clearing the primary command removes the template picker once a
                    // questionnaire is shown.
                    PrimaryCommand = null;
                    TryLoadWorkflow();
                    TryLoadIFrame();
                } finally {
                    if (voiceFP != null)
                        voiceFP.EnableVoiceFocusPropagation(true);
                }

                List<QuestionGroup> handlingGroups;
                // On load the OnChange rules run first over every question with IsLoaded false,
                // then the OnLoad rules.
                if (PrepareScript(RuleIndex.OnChange, out handlingGroups))
                {
                    ((SimpleVariable)m_vars["IsLoaded"]).Value = false;
                    // A copy of the question list is passed, so the collection can change while
                    // the rules run. RunOnLoadScript is the continuation, which sets IsLoaded back
                    // to true and runs OnLoad.
                    RunOnChangeScript(handlingGroups, new List<Question>(m_questionnaire.Questions.Cast<Question>()),
                        RunOnLoadScript);
                }
                else RunOnLoadScript();
            }
            catch (Exception ex)
            {
                // Any exception from building views, loading rules or starting scripts is shown to
                // the user instead of propagating.
                Form.SayError(ex);
            }
        }

        /// <summary>
        /// Requests aggregate results for the loaded questionnaire through a QuestionDashboard,
        /// with the form as host.
        /// </summary>
        void ExecutePrimaryCommand()
        {
            // The dashboard is created per call and not kept.
            var qdb = new QuestionDashboard();
            qdb.FetchAggregates(m_questionnaire, null, null, Form);
        }

        Questionnaire m_questionnaire;
        [JsonProperty]
        public Questionnaire Questionnaire { get { return m_questionnaire; } }

        /// <summary>
        /// When there is an entity instance and unsaved changes, answers are serialized and the
        /// questionnaire is added to a private children collection on the host entity, named
        /// "Private-" plus the controller's type name, so that base.Save stores it with the host.
        /// </summary>
        public override void Save()
        {
            if ( EntityInstance != null && IsDirty )
            {
                // serialize to the text column
                m_questionnaire.UpdateSerializedQuestions();

                // save collection
                var groupName = "Private-" + GetType();
                // The collection is created and registered on first use; later saves reuse it.
                var results = Entity.GetChildrenCollection(groupName);
                if (results == null)
                {
                    results = new DynamicEntityCollection();
                    Entity.SetChildrenCollection(results, groupName, m_questionnaire.EntityName);
                }
                results.Add(m_questionnaire);
            }
            base.Save();
        }

        /// <summary>
        /// When the questionnaire has a completion field and is not completed, validation is
        /// skipped and the answers are saved directly with errorMsg ValidateResultOK. A completion
        /// status set here is rolled back if validation fails.
        /// </summary>
        public void SaveAndContinueWith(Action continueWith, int completionStatus = 0)
        {
            // Tracks whether a completion status was set here, so AfterValidation can set it back
            // to 0 when validation fails.
            bool resetStatusOrError = false;
            var errorMsg = ValidateResultOK;

            var q = Questionnaire;
            // The status is set only when a non-zero status is asked for and the questionnaire has
            // a completion field that is not yet completed.
            if (completionStatus != 0 && q.HasCompletionField && !q.IsCompleted)
            {
                q.CompletionStatus = completionStatus;
                resetStatusOrError = true;
            }
            // ValidateAsync in this class returns null on every path, so its result comes back
            // only through the callback, where a null result is treated as ValidateResultOK.
            if (!q.HasCompletionField || q.IsCompleted)
                errorMsg = ValidateAsync(EntityInstance, r => AfterValidation(r ?? ValidateResultOK, resetStatusOrError, continueWith));

            // Reached directly when validation is skipped, because errorMsg is still
            // ValidateResultOK and AfterValidation then saves at once.
            if (errorMsg != null)
                AfterValidation(errorMsg, resetStatusOrError, continueWith);
        }

        public bool TryComplete { get; set; }

        /// <summary>
        /// Raised only after a successful save, with the questionnaire and the relationship it was
        /// opened from.
        /// </summary>
        public event EventHandler<QuestionnaireEventArgs> Saved;

        /// <summary>
        /// Any value other than ValidateResultOK counts as failure; an empty string fails without
        /// showing a message.
        /// </summary>
        void AfterValidation(string errorMsg, bool resetStatusOrError, Action continueWith)
        {
            // On failure nothing is saved and continueWith is not called.
            if (errorMsg != ValidateResultOK)
            {
                if (resetStatusOrError)
                {
                    // set the original value back
                    m_questionnaire.CompletionStatus = 0;
                }
                if (!string.IsNullOrEmpty(errorMsg))
                    Form.SayText(Engine.GetRuleLocalizedText(errorMsg));
            }
            else
            {
                // serialize to the text column
                m_questionnaire.UpdateSerializedQuestions();

                // ensure binary content is loaded for online documents
                foreach (var attachment in m_questionnaire.GetAttachmentModels())
                {
                    // Models without a loaded collection have no attachments to complete.
                    var collection = m_questionnaire.GetChildrenCollection(attachment.ParentRelationship);
                    if (collection == null)
                        continue;
                    foreach (DynamicEntity attachmentEntity in collection)
                    {
                        if (attachmentEntity.IsOnline)
                        {
                            var body = attachmentEntity.TryGetValue<string>(attachment.BinaryContentPropertyName);
                            // Online attachments that hold no body, or only the placeholder text,
                            // get their binary content loaded before saving so the placeholder is
                            // never stored as data.
                            if (string.IsNullOrEmpty(body) || body == "UkVTQ082NA==")
                                attachmentEntity.TrySetValue(attachment.BinaryContentPropertyName, attachmentEntity.LoadBinaryContent());
                        }
                    }
                }

                // Saves the questionnaire with its children; the second lambda supplies the wait
                // window shown during the save.
                DynamicRepository.SaveInstance(m_questionnaire, ex =>
                {
                    // The dirty flag is cleared only when the save succeeds.
                    if (ex != null)
                    {
                        Form.SayError(ex);
                        return;
                    }
                    IsDirty = false;

                    // Subscribers are notified before the attachment relationships are updated and
                    // before continueWith runs.
                    Saved?.Invoke(this, new QuestionnaireEventArgs(m_questionnaire, Relationship));
                    Action lastAction = () =>
                    {
                        // When the web view accepts the post-save hook it becomes responsible for
                        // calling continueWith.
                        if (m_web != null && m_web.IsLoaded && m_web.PostSaveAsync(continueWith))
                            return;
                        if (continueWith != null)
                            continueWith();
                    };

                    // continueWith is reached only after every attachment model has updated its
                    // relationships.
                    AfterSaveAsync(lastAction);
                }, () => Form.ShowLocalizedWait("Msg.Saving"));
            }
        }

        /// <summary>
        /// With no attachment models, the continuation runs at once; otherwise the models are
        /// processed one after another.
        /// </summary>
        void AfterSaveAsync(Action continueWith)
        {
            var modelsToProcess = m_questionnaire.GetAttachmentModels().ToArray();
            if (modelsToProcess.Length == 0)
            {
                continueWith();
            }
            else
            {
                ProcessNextModelAsync(modelsToProcess, 0, continueWith);
            }
        }

        /// <summary>
        /// Saved attachments of each model get their relationships updated, one model after another.
        /// </summary>
        void ProcessNextModelAsync(AttachmentModel[] models, int index, Action continueWith)
        {
            // The end of the array is the exit point of the chain; this is the only place the
            // continuation runs.
            if (index >= models.Length)
            {
                continueWith();
                return;
            }
            var model = models[index];
            var collection = m_questionnaire.GetChildrenCollection(model.ParentRelationship);
            // A model without a collection is passed an empty list, so it still gets its turn in
            // the chain.
            var saved = collection == null ? new List<DynamicEntity>() : collection.Cast<DynamicEntity>().ToList();
            // The next model is started from this model's completion callback, which keeps the
            // updates in order; errors and wait windows go through the form.
            model.UpdateRelationshipsAfterSaveAsync(saved, m_questionnaire, () => ProcessNextModelAsync(models, index + 1, continueWith), Form.SayError, Form.ShowLocalizedWait);
        }

        /// <summary>
        /// Gives the entity a new primary key and marks it new, dirty and not loaded so it is saved
        /// as an insert owned by the current user.
        /// </summary>
        static void ChangeId(DynamicEntity e)
        {
            // The new key is written through the metadata's primary key name, so the same call
            // works for questionnaires, groups, questions and attachments.
            e[e.Meta.PrimaryKeyName] = Guid.NewGuid();
            e.IsNew = true;
            e.IsDirty = true;
            e.IsLoaded = false;

            e.TrySetValue("ownerid", Metadata.SystemUserId);
        }

        #region Build View

        /// <summary>
        /// Starts from the shared factory styles and, when the questionnaire has a style
        /// definition, overlays it as a JSON array of objects whose keys are style property names
        /// with string values.
        /// </summary>
        Dictionary<string, DetailViewItemStyle> LoadStyles()
        {
            var styles = ControllerFactory.Instance.DetailStyles;

            // Styles come from renvaren_styles when that column exists in the metadata, otherwise
            // from renvaren_description.
            var withIfStyle = m_questionnaire.Meta["renvaren_styles"] != null;
            // With the renvaren_styles column present, the description is never read as styles,
            // even when renvaren_styles is empty.
            var renvaren_description = m_questionnaire.TryGetValue<string>(withIfStyle ? "renvaren_styles" : "renvaren_description");
            if (!string.IsNullOrEmpty(renvaren_description))
            {
                try
                {
                    // The shared factory styles are copied first so questionnaire styles never
                    // change the global dictionary.
                    var materializedStyles = new Dictionary<string, DetailViewItemStyle>();
                    foreach (var kv in styles)
                    {
                        materializedStyles[kv.Key] = kv.Value;
                    }
                    styles = materializedStyles;

                    foreach (IDictionary<string, object> node in JsonFactory.ParseAsArray(renvaren_description))
                    {
                        // An entry without a "Name" key defines or replaces the "Normal" style.
                        DetailViewItemStyle ds = ControllerFactory.CreateDetailItemStyle();
                        ds.Name = "Normal";

                        foreach (var pair in node)
                        {
                            // Each value is cast to string, so a non-string JSON value throws and
                            // ends the parse in the catch below.
                            string value = (string)pair.Value;

                            if (pair.Key == "Name")
                            {
                                ds.Name = value;
                            }
                            else
                            {
                                // Example: {"Name":"Big","WrapText":"yes"} stores WrapText as "0",
                                // while "1" is kept as it is.
                                if (pair.Key == "IsMultiline" || pair.Key == "LabelAutoHeight" || pair.Key == "LabelAutoWidth" || pair.Key == "WrapText")
                                {
                                    // Any value other than "1" for these boolean flags is treated
                                    // as "0".
                                    if (value != "1") value = "0";
                                }

                                ControllerFactory.ParseDetailItemStyleProperty(ds, pair.Key, value);
                            }
                        }

                        // A later entry with the same name replaces an earlier one and any factory
                        // style of that name.
                        styles[ds.Name] = ds;
                    }
                }
                catch (Exception ex)
                {
                    // A malformed style definition is only logged, and the styles copied so far
                    // are returned.
                    FormExtensions.Log(ex, false);
                }
            }
            return styles;
        }

        /// <summary>
        /// Removes all views and rebuilds them: a "General" view for questions without a group, but
        /// only when there are any, then one view per group in CompareGroupOrder order, followed by
        /// the repeat commands.
        /// </summary>
        void BuildView()
        {
            m_styles = LoadStyles();

            ClearViews();

            var questions = m_questionnaire.Questions.Cast<Question>();
            // questions is a lazy query, so each Where below enumerates the collection again.
            var list = questions.Where(x => x.GroupId == null).ToList();
            if (list.Count > 0)
                SetupDetailView(null, list);

            var groups = m_questionnaire.Groups.Cast<QuestionGroup>().ToList();
            groups.Sort(CompareGroupOrder);
            foreach (var group in groups)
            {
                // The comparison is by reference with the group objects assigned in OnEntityLoaded
                // or RepeatGroup.
                list = questions.Where(x => x.GroupId == group).ToList();
                // SetupDetailView already applies InitiallyVisible for groups; setting it here
                // again has the same result.
                SetupDetailView(group, list).IsVisible = group.InitiallyVisible;
            }

            UpdateGroupCommands();

            // ClearViews removes this subscription first, so rebuilding does not attach the
            // handler twice.
            if (m_gridView is IFlexiGridView2 f2)
                f2.ViewExpanded += ViewExpanded;
        }

        /// <summary>
        /// Group views are named by their group id, so the "General" view, whose name is not a
        /// Guid, is ignored here.
        /// </summary>
        void ViewExpanded(object sender, ViewExpandedEventArgs e)
        {
            // update "IsExpanded" property when toggled from the user (e.g. when Form Rules aren't in use)
            Guid id;
            if (e.View.Name != null && Guid.TryParse(e.View.Name, out id) &&
                m_questionnaire != null && m_questionnaire.Groups != null) {
                foreach (QuestionGroup g in m_questionnaire.Groups) {
                    if (g.Id == id) {
                        g.IsExpanded = e.IsExpanded;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Searches the loaded questionnaire; see the static overload for the rules.
        /// </summary>
        internal DynamicEntity FindQuestionNote(string name)
        {
            return FindQuestionNote(name, m_questionnaire);
        }

        /// <summary>
        /// All attachment records of the questionnaire named after the question.
        /// </summary>
        public static IEnumerable<DynamicEntity> FindQuestionNotes(string name, Questionnaire questionnaire)
        {
            // Matches by attachment display name across every attachment model and yields every
            // match, not just the first.
            foreach (var attModel in questionnaire.GetAttachmentModels())
            {
                var collection = questionnaire.GetChildrenCollection(attModel.ParentRelationship);
                if (collection != null)
                    foreach (var x in collection.Where(x => x.TryGetValue<string>(attModel.DisplayName) == name))
                        yield return x;
            }
        }

        /// <summary>
        /// The icon of a visual inspection group, named "question-group"; static images stay in the
        /// template unless they were copied into the questionnaire.
        /// </summary>
        public static DynamicEntity FindVisualGroupNote(string questionName, string templateName, string groupName, Questionnaire questionnaire)
        {
            // Example: template "T" and group "G" give the note name "T-G"; the questionnaire's
            // own attachments are searched first, then those of a loaded template.
            var noteName = templateName + "-" + groupName;
            return FindQuestionNotes(noteName, questionnaire).FirstOrDefault()
                ?? (questionnaire.TemplateEntity is Questionnaire template ? FindQuestionNotes(noteName, template).FirstOrDefault() : null);
        }

        /// <summary>
        /// Delegates to the BlobStore, which works out the image content for the attachment record.
        /// </summary>
        public static string GetBase64Image(DynamicEntity entity)
        {
            return BlobStore.GetBase64Image(entity);
        }

        /// <summary>
        /// Finds the attachment model through the question's own AttachmentModel and returns the
        /// first attachment whose display name equals the name, or null when that model has no
        /// collection.
        /// </summary>
        public static DynamicEntity FindQuestionNote(string name, Questionnaire questionnaire)
        {
            // Names of duplicated groups are stripped back to the base name before the lookup.
            if (Question.IsStaticQuestionName(name))
            {
                int instanceNumber;
                name = QuestionBuilder.StripDuplicateGroupName(name, out instanceNumber);
            }

            var attModel = questionnaire.FindQuestionByName(name).AttachmentModel;
            var collection = questionnaire.GetChildrenCollection(attModel.ParentRelationship);

            if (collection != null)
                return collection.FirstOrDefault(x =>
                    x.TryGetValue<string>(attModel.DisplayName) == name);

            return null;
        }

        /// <summary>
        /// In each attachment model, only the first record with the matching display name is
        /// removed.
        /// </summary>
        internal void DeleteQuestionNote(string name)
        {
            foreach (var attModel in m_questionnaire.GetAttachmentModels())
            {
                var results = m_questionnaire.GetChildrenCollection(attModel.ParentRelationship);
                if (results != null)
                {
                    var entity = results.FirstOrDefault(x =>
                        x.TryGetValue<string>(attModel.DisplayName) == name);

                    if (entity != null)
                    {
                        attModel.RemoveEntityFromCollection(results, entity);
                    }
                }
            }
        }

        /// <summary>
        /// The display-name property is looked up from the attachment's own metadata, which is the
        /// same property the find methods compare.
        /// </summary>
        void RenameQuestionNote(string name, string newName)
        {
            var entity = FindQuestionNote(name);
            if (entity != null)
            {
                entity[Metadata.GetAttachmentDisplayName(entity.Meta)] = newName;
            }
        }

        /// <summary>
        /// Shows the question's image. With no attachment the placeholder image is set. With an
        /// attachment whose content cannot be read, the attachment icon is set. Otherwise the
        /// content is decoded, either later through the asynchronous loader or at once through
        /// Platform.LoadImage.
        /// </summary>
        internal void LoadImageForQuestion(IDetailItem dvItem, string name)
        {
            object image = null;
            var questionNote = FindQuestionNote(name);
            if (questionNote != null)
            {
                byte[] data = null;
                image = "Tabs.Attachment.png";
                // Despite its name, the flag is true for offline notes, whose content is read from
                // the BlobStore. An online note falls back to the BlobStore only when its body
                // holds the placeholder.
                var loadDocumentBodRemotely = !questionNote.IsOnline;
                if (!loadDocumentBodRemotely)
                {
                    var attModel = Metadata.Models.GetAttachmentModel(questionNote.EntityName, true);
                    var body = questionNote.TryGetValue<string>(attModel.BinaryContentPropertyName);
                    if (!String.IsNullOrEmpty(body))
                    {
                        if (body != "UkVTQ082NA==")
                        {
                            // An online note whose body is real data is decoded from base64 here
                            // and never touches the BlobStore.
                            data = Convert.FromBase64String(body);
                        }
                        else
                        {
                            loadDocumentBodRemotely = true;
                        }
                    }
                }
                if (loadDocumentBodRemotely)
                {
                    var configuration = Configuration.Instance;
                    // A note without a stored blob leaves data null, so the item shows the
                    // attachment icon.
                    if (BlobStore.Exists(configuration, questionNote.EntityName, questionNote.Id))
                    {
                        using (var stream = BlobStore.OpenRead(configuration, questionNote.EntityName, questionNote.Id))
                        {
                            // The blob stream is copied into memory because the loaders below take
                            // a byte array.
                            var result = new MemoryStream();
                            stream.CopyTo(result);
                            data = result.ToArray();
                        }
                    }
                }
                if (data != null)
                {
                    // When asynchronous loading is available, the item is updated later in the
                    // callback and is never added to m_images.
                    var self = Platform.LoadImageAsync;
                    if (self != null)
                    {
                        // The image is limited to 600 by 600; a null bitmap from the loader shows
                        // the attachment icon.
                        self(data, 600, 600, 0, (bi, exc) =>
                        {
                            dvItem.Value = bi ?? "Tabs.Attachment.png";
                        });
                        return;
                    }

                    try
                    {
                        // A failure while decoding does not propagate; the catch shows the
                        // attachment icon.
                        image = Platform.LoadImage(data, 600, 600);
                        if (image != null)
                        {
                            if (m_images == null)
                                m_images = new List<object>();
                            m_images.Add(image);
                        }
                    }
                    catch
                    {
                        image = "Tabs.Attachment.png";
                    }
                }
            }

            if (image != null)
            {
                dvItem.Value = image;
            }
            else
            {
                SetImageQuestionEmpty(dvItem);
            }
        }

        /// <summary>
        /// Filled images offer view and delete, or view only when the item is a meta item or the
        /// questionnaire is completed; empty images offer the document actions that both the
        /// platform and the question allow.
        /// </summary>
        void ImageItem_Click(object sender, EventArgs e)
        {
            var completedQuestionnaire = m_questionnaire.IsCompleted;

            var dvItem = (IDetailItem)sender;
            m_docItemName = dvItem.Name;
            // Names starting with '-' are meta items: they only open read-only.
            bool isMetaItem = !string.IsNullOrEmpty(dvItem.Name) && dvItem.Name[0] == '-';
            if (!IsItemEmpty(dvItem))
            {
                if (isMetaItem || completedQuestionnaire)
                {
                    // Choice 0 opens the attachment in view mode, with DocActionsReadOnly
                    // narrowing what the dialog allows.
                    HandleImageClickMenu(0, dvItem, DocActionsReadOnly);
                }
                else
                {
                    // The chosen index goes to HandleImageClickMenu, where 0 opens the attachment
                    // and 1 deletes it; any other index does nothing there.
                    FormExtensions.MessageBox(Form, x => HandleImageClickMenu(x, dvItem), "Cmd.Action", "Cmd.Cancel", "Cmd.View", "Cmd.Delete");
                }
            }
            else if (!isMetaItem && !completedQuestionnaire)
            {
                var question = m_questionnaire.FindQuestionByName(dvItem.Name);
                // An unknown question allows every action. Gallery permission also grants
                // Attachment.
                var allowedActions = question != null ? question.AllowedDocActions : int.MaxValue;
                if ((allowedActions & DocActionGallery) != 0)
                    allowedActions |= DocActionAttachment;
                var supportedActions = (int)Platform.Instance.QueryDocumentActions;

                // The default action is always added to the supported set, but a command is built
                // for it only when the question also allows it.
                supportedActions |= DocActionDefault;
                supportedActions &= ~DocActionsUnsupported;

                var commands = new List<FormCommand>();
                // Builds one command for each action bit that the platform supports and the
                // question allows.
                for (int i = 0; i < 32; ++i)
                {
                    // Example: supported 7 and allowed 68 share only bit 4, so the single Gallery
                    // command is built.
                    var val = 1 << i;
                    if ((supportedActions & val) != 0 && (allowedActions & val) != 0)
                    {
                        commands.Add(DocumentController.CreateDocCommand((DocumentAction)val));
                    }
                }

                if (commands.Count > 0)
                {
                    // The adapter shows the list of commands and passes the chosen one to
                    // ExecuteDocCommand.
                    var command = new FormCommandAdapter(Form, ExecuteDocCommand, commands.ToArray());
                    command.Execute();
                }
            }
        }

        /// <summary>
        /// Finds the first attachment with the item's name across the attachment models and views
        /// or deletes it; deleting also resets the item to its placeholder and marks the controller
        /// dirty.
        /// </summary>
        void HandleImageClickMenu(int x, IDetailItem dvItem, int? mask = null)
        {
            foreach (var attModel in m_questionnaire.GetAttachmentModels())
            {
                var results = m_questionnaire.GetChildrenCollection(attModel.ParentRelationship);
                if (results != null)
                {
                    var index = results.IndexOf(e => e.TryGetValue<string>(attModel.DisplayName) == dvItem.Name);
                    if (index >= 0)
                    {
                        switch (x)
                        {
                            case 0:
                                ShowNoteDialog(results[index], null, mask);
                                return;
                            case 1:
                                SetImageQuestionEmpty(dvItem);
                                IsDirty = true;
                                var entity = results[index];
                                attModel.RemoveEntityFromCollection(results, entity);
                                return;
                        }
                    }
                }


            }
        }

        /// <summary>
        /// Unknown questions leave the item value unchanged.
        /// </summary>
        void SetImageQuestionEmpty(IDetailItem dvItem)
        {
            var question = m_questionnaire.FindQuestionByName(dvItem.Name);
            if (question != null)
            {
                dvItem.Value = question.PlaceHolderImagePath;
            }
        }

        /// <summary>
        /// Capture, Gallery and Attachment go to the document service when the platform provides
        /// one, and its result arrives in OnDocumentReady; any other action, or a missing service,
        /// creates a new attachment and opens it in the note dialog.
        /// </summary>
        void ExecuteDocCommand(FormCommand command)
        {
            var param = (DocumentAction)command.Param;
            var action = (int)param;
            // These actions use the document service when one exists; other actions, or a missing
            // service, open the note dialog for a new attachment.
            if (action == DocActionGallery || action == DocActionAttachment || action == DocActionCapture)
            {
                if (m_docService == null)
                {
                    m_docService = Platform.GetService<IDocumentService>();

                    if (m_docService != null)
                    {
                        // One file per action, because one attachment is stored per image
                        // question.
                        m_docService.AllowMultipleFiles = false;
                        m_docService.Form = Form;
                        m_docService.DocumentReady += OnDocumentReady;
                    }
                }
                if (m_docService != null)
                {
                    m_docService.ExecuteAction(param);
                    return;
                }
            }

            // A new attachment record named after the clicked item is created in the model's
            // collection and opened with the chosen command.
            var attModel = m_questionnaire.FindQuestionByName(m_docItemName).AttachmentModel;
            var results = GetImageCollection(attModel);
            var entity = attModel.CreateNew(m_questionnaire, results);
            entity[attModel.DisplayName] = m_docItemName;

            var options = new Dictionary<string, object>();
            options["Command"] = (DocumentAction)command.Param;
            ShowNoteDialog(entity, options);


        }

        /// <summary>
        /// Opens an attachment in the edit dialog with commands limited by the question's allowed
        /// actions, narrowed by forcedMask when one is given; when the dialog clears, the item's
        /// image is reloaded.
        /// </summary>
        void ShowNoteDialog(DynamicEntity att, Dictionary<string, object> options, int? forcedMask = null)
        {
            if (options == null)
                options = new Dictionary<string, object>();

            var attModel = Metadata.Models.GetAttachmentModel(att.EntityName, true);
            // The parent property is set to the questionnaire before editing, and DirectEditParent
            // names it for the dialog.
            attModel.EnsureParentProperty(att, m_questionnaire);

            options["DirectEditParent"] = attModel.ParentPropertyName;
            options["DirectEditShowDetails"] = false;
            options["SaveSignatureAsImage"] = true;

            // The question is found through the attachment's display name, which must match a
            // question name.
            var docMask = m_questionnaire.FindQuestionByName(att.TryGetValue<string>(attModel.DisplayName)).AllowedDocActions;

            if (forcedMask != null)
            {
                docMask &= forcedMask.Value;
            }
            options["CommandsMask"] = docMask;
            // Read-only means the mask holds no bits outside DocActionsReadOnly.
            var isReadOnly = (docMask & ~DocActionsReadOnly) == 0;
            var documentBody = attModel.BinaryContentPropertyName;
            // An online attachment without its body is loaded first, then the dialog is opened
            // again by the callback. If the body is still missing, the dialog is not shown.
            if (!Configuration.Instance.Settings.LoadOnlineQuestionnaireImages
                && att.IsOnline && att[documentBody] == null)
            {
                // Loads the full record online; on success the body is copied in and this method
                // is called again with the same options and mask.
                att.Repository.LoadInstanceById(true, att.Id, (instance, ex) =>
                {
                    if (ex != null)
                    {
                        Form.SayError(ex);
                        return;
                    }
                    if (instance != null && instance.TryGetValue<string>(documentBody) != null)
                    {
                        att[documentBody] = instance[documentBody];
                        // The loaded body comes from the server, so the attachment is not marked
                        // as changed.
                        att.IsDirty = false;
                        ShowNoteDialog(att, options, forcedMask);
                    }
                }, () => Form.ShowLocalizedWait("Msg.Loading"));
                return;
            }

            // A null dialog means no dialog was shown, so no handler is attached.
            var dlg = FormManager.Instance.ShowEditDialog(att, null, options);
            if (dlg != null)
            {
                EventHandler handler = null;
                // The handler removes itself so that only the first Cleared event refreshes the
                // image.
                handler = (s, ee) =>
                {
                    dlg.Cleared -= handler;

                    var questionName = att.TryGetValue<string>(attModel.DisplayName);
                    // The item is looked up again by name when the dialog clears, so a view
                    // rebuilt in the meantime is still found.
                    var dvItem = FindQuestionItem(questionName);
                    if (dvItem != null)
                    {
                        LoadImageForQuestion(dvItem, questionName);

                        if (!isReadOnly)
                        {
                            IsDirty = true;
                        }
                    }

                };

                dlg.Cleared += handler;
            }
        }

        /// <summary>
        /// Stores an image for a question as its attachment record, from a file or from bytes.
        /// </summary>
        internal void SaveDocument(string questionName, string filePath, Stream data)
        {
            // The attachment model comes from the named question; with a null stream, the file at
            // filePath is used.
            SaveDocumentAttachment(m_questionnaire.FindQuestionByName(questionName).AttachmentModel, questionName, filePath, data);
        }

        /// <summary>
        /// Creates a new attachment in the model's collection, stores the body from the stream, or
        /// from the file when data is null, names it after the question and marks the controller
        /// dirty.
        /// </summary>
        internal void SaveDocumentAttachment(AttachmentModel attModel, string name, string fileName, Stream data)
        {
            var results = GetImageCollection(attModel);
            var entity = attModel.CreateNew(m_questionnaire, results);
            // The relationship ties the stored body to the questionnaire through the model's
            // parent property.
            var relationship = new Relationship(attModel.ParentPropertyName) { Target = m_questionnaire };
            if (data == null)
                DocumentController.SaveDocumentBody(entity, fileName, true, relationship);
            else
                DocumentController.SaveDocumentBody(entity, data, fileName, true, relationship);
            entity[attModel.DisplayName] = name;
            results.Add(entity);
            IsDirty = true;
        }

        /// <summary>
        /// An empty file path means no document was produced, so nothing is added.
        /// </summary>
        void OnDocumentReady(object sender, DocumentReadyEventArgs e)
        {
            if (string.IsNullOrEmpty(e.FilePath))
                return;

            var attModel = m_questionnaire.FindQuestionByName(m_docItemName).AttachmentModel;
            var results = GetImageCollection(attModel);
            var entity = attModel.CreateNew(m_questionnaire, results);

            // The body is read from the returned file path and linked to the questionnaire through
            // the model's parent property.
            DocumentController.SaveDocumentBody(entity, e.FilePath, true, new Relationship(attModel.ParentPropertyName) { Target = m_questionnaire });

            entity[attModel.DisplayName] = m_docItemName;

            results.Add(entity);
            IsDirty = true;

            var dvItem = FindQuestionItem(m_docItemName);
            // The new attachment is already in the collection, so the reload shows its image at
            // once.
            LoadImageForQuestion(dvItem, m_docItemName);
        }

        /// <summary>
        /// Returns the children collection for the model's parent relationship, creating and
        /// registering an empty one on first use with a CreateNewCallback from the attachment
        /// repository.
        /// </summary>
        DynamicEntityCollection GetImageCollection(AttachmentModel attModel, Questionnaire parent = null)
        {
            var recordsKey = attModel.ParentRelationship;

            parent = parent ?? m_questionnaire;
            var results = parent.GetChildrenCollection(recordsKey);

            if (results == null)
            {
                results = new DynamicEntityCollection();
                var repo = DynamicRepository.GetInstance(attModel.Entity);
                results.CreateNewCallback = repo.CreateNewInstance;
                parent.SetChildrenCollection(results, recordsKey, parent.EntityName);
            }

            return results;
        }

        #endregion

        #region DetailView

        static int CompareGroupOrder(QuestionGroup x, QuestionGroup y)
        {
            // Index dominates and RepeatIndex breaks ties: the Index difference is scaled by
            // 0x1000 (4096), so groups at Index 2 and 3 differ by -4096 whatever their repeat
            // numbers are. This holds while repeat differences stay below 4096.
            return (x.Index - y.Index) * 0x1000 + (x.RepeatIndex - y.RepeatIndex);
        }

        /// <summary>
        /// The view is named after the group id, or "General" for ungrouped questions; index -1
        /// appends it. Items are rebuilt from the question list sorted by Index.
        /// </summary>
        IDetailView SetupDetailView(QuestionGroup group, List<Question> list, int index = -1)
        {
            IDetailView dv = group != null ? AddView(group.Id.ToString(), group.Label, index) : AddView("General", null, index);

            // setup header image
            if (m_gridView is IFlexiGridView2 f2 && group != null)
            {
                int instanceNumber;
                // The instance suffix is stripped so every repeated instance shares the header
                // image of its base group, named "Questionnaire.<base name>.png".
                var idxGroupName = QuestionBuilder.StripDuplicateGroupName(group.Name, out instanceNumber);

                var viewImageName = "Questionnaire." + idxGroupName + ".png";
                if (Platform.ImageExists(viewImageName))
                {
                    f2.SetViewHeaderImage(dv, viewImageName);
                    f2.ShowViewHeader(dv, 1);
                }
                // Collapsed groups start collapsed; ViewExpanded keeps IsExpanded in step when the
                // user toggles a view later.
                if (!group.IsExpanded)
                    f2.ExpandView(dv, false);
            }

            // Redraw is held off while items are removed and rebuilt and turned back on at the
            // end.
            dv.SetRedraw(false);
            RemoveItems(dv);
            // The list passed in is sorted in place, by ascending Index.
            list.Sort((a, b) => a.Index - b.Index);
            QuestionBuilder.SetupView(dv, list, m_styles);
            if (group != null)
                dv.IsVisible = group.InitiallyVisible;
            dv.SetRedraw(true);

            return dv;
        }

        /// <summary>
        /// Removes items from the end so the remaining indexes stay valid during removal.
        /// </summary>
        static void RemoveItems(IDetailView view)
        {
            for (int i = view.Count - 1; i >= 0; --i)
                view.RemoveItem(i);
        }

        /// <summary>
        /// Question items have a name, no bound DataMember and no leading '-', which excludes bound
        /// fields and meta items.
        /// </summary>
        public static bool IsDynamicItem(IDetailItem item)
        {
            return !string.IsNullOrEmpty(item.Name) && string.IsNullOrEmpty(item.DataMember) && item.Name[0] != '-';
        }


        /// <summary>
        /// Checks stop at the first failure, in this order: item error messages, repeat counts,
        /// OnSave rules, then the iFrame. Each failure is reported through validationError; an
        /// empty string means failure with no message to show.
        /// </summary>
        public override string ValidateAsync(DynamicEntity entity, Action<string> validationError)
        {
            // first look for an error message in the detail items
            foreach (var dv in DetailViews)
            {
                // The first item in view order with an error message stops validation.
                int cnt = dv.Count;
                for (int i = 0; i < cnt; ++i)
                {
                    var msg = dv[i].ErrorMessage;
                    if ( !string.IsNullOrEmpty(msg) )
                    {
                        validationError(msg);
                        // Returning null means the result is delivered through the callback, not
                        // as a return value.
                        return null;
                    }
                }
            }

            // check repeatable groups
            var templates = new Dictionary<Guid, QuestionGroup>();
            // Example: template T with MinRepeatCount 2 and instances 1 and 2: instance 2 marks T
            // valid (null), and instance 1 cannot replace an existing key, so T passes. With
            // instance 1 alone, T maps to that group and fails.
            foreach (QuestionGroup group in m_questionnaire.Groups)
            {
                if (group.RepeatEnabled && group.TemplateGroup != null)
                {
                    var id = group.TemplateGroup.Id;
                    if (group.RepeatIndex >= group.MinRepeatCount)
                        templates[id] = null; // always valid
                    else if (!templates.ContainsKey(id))
                        templates[id] = group;
                }
            }
            // Only the first failing template is reported.
            var invalidGroup = templates.Values.FirstOrDefault(g => g != null);
            if (invalidGroup != null)
            {
                validationError(Localization.Format("Msg.QuestionGroupCountErr", invalidGroup.Label, invalidGroup.MinRepeatCount));
                return null;
            }

            List<QuestionGroup> handlingGroups;
            if (PrepareScript(RuleIndex.OnSave, out handlingGroups))
            {
                // Fresh variables are created for each run, so a message left from an earlier run
                // cannot leak in.
                var errMsg = new SimpleVariable("ErrorMessage", null);
                var warningMsg = new SimpleVariable("WarningMessage", null);
                m_vars[errMsg.Name] = errMsg;
                m_vars[warningMsg.Name] = warningMsg;
                RunPreparedScript(RuleIndex.OnSave, handlingGroups, (sender, success) =>
                {
                    // A failed rule run reports an empty message, which fails validation without a
                    // text.
                    if (!success) validationError("");
                    else
                    {
                        var errStr = errMsg.Value as string;
                        // A rule that sets ErrorMessage fails validation with that text, which
                        // AfterValidation localizes.
                        if (!string.IsNullOrEmpty(errStr))
                        {
                            validationError(errStr);
                            return;
                        }

                        var warnStr = warningMsg.Value as string;
                        if (!string.IsNullOrEmpty(warnStr))
                        {
                            warnStr = Engine.GetRuleLocalizedText(warnStr);
                            // Choosing the first button (Yes) continues to iFrame validation; any
                            // other choice fails quietly with an empty message.
                            Form.MessageBox(r =>
                            {
                                if (r == 0)
                                {
                                    // Choosing Yes moves on to the web view check, which reports
                                    // the final result through validationError.
                                    ValidateIFrame(entity, validationError);
                                }
                                else
                                {
                                    validationError("");
                                }
                            }, warnStr, false, null, Localization.Get("Cmd.Yes"), Localization.Get("Cmd.No"));
                        }
                        else ValidateIFrame(entity, validationError);
                    }
                });
            }
            else return ValidateIFrame(entity, validationError);

            return null;
        }

        /// <summary>
        /// When the web view returns null it will report through the callback itself. Otherwise its
        /// message, or null when there is no web view, is passed to validationError, and null from
        /// here tells the caller the callback has been used.
        /// </summary>
        string ValidateIFrame(DynamicEntity entity, Action<string> validationError)
        {
            // With no loaded web view, validationError receives null, which SaveAndContinueWith's
            // callback treats as success.
            string errMsg = null;
            if (m_web != null && m_web.IsLoaded)
            {
                errMsg = m_web.ValidateAsync(entity, validationError);
                if (errMsg == null)
                {
                    return errMsg;
                }
            }

            validationError(errMsg);
            return null;
        }

        /// <summary>
        /// Fills each view from the answers, then subscribes to question changes. IsDirty is reset
        /// last, so loading leaves the controller clean.
        /// </summary>
        protected override void Load(DynamicEntity entity)
        {
            foreach (var v in DetailViews)
                LoadView(v);

            m_questionnaire.QuestionChanged += OnQuestionChanged;
            IsDirty = false;
        }

        /// <summary>
        /// Sets each item's value from the answers, wires image clicks and computes errors; the
        /// view is then disabled for completed questionnaires and its change and button events are
        /// subscribed.
        /// </summary>
        void LoadView(IDetailView detailView)
        {
            detailView.SetRedraw(false);
            try
            {
                var cnt = detailView.Count;
                for (int i = 0; i < cnt; ++i)
                {
                    var item = detailView[i];

                    // Image items get their image from the attachments, not from the answers.
                    if (item is IDetailItemImage2 dii)
                    {
                        dii.IsEnabled = true;
                        dii.ImageClick += ImageItem_Click;
                        LoadImageForQuestion(dii, dii.Name);
                    }
                    else if (!(item is IDetailItemImage) && IsDynamicItem(item) && m_questionnaire.TryGetAnswer(item.Name, out var value))
                    {
                        try
                        {
                            // A value outside the item's allowed range throws; only numeric items
                            // recover from that, other items rethrow.
                            item.Value = value;
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            if (item is IDetailItemNumeric numeric)
                            {
                                object v = null;
                                if (!numeric.IsNullable)
                                {
                                    // Example: a non-nullable item with Minimum 5 gets 5; with
                                    // Minimum -3 it gets 0; a nullable item gets null.
                                    v = 0;
                                    if (0 < numeric.Minimum)
                                        v = numeric.Minimum;
                                }
                                numeric.Value = v;
                            }
                            else
                                throw;
                        }
                    }
                    // Errors are computed for every item, including items whose value was not set.
                    UpdateItemError(item);
                }

                // A non-null DataSource is set once items hold their values.
                detailView.DataSource = new object();
            }
            finally
            {
                detailView.SetRedraw(true);
            }

            // A completed questionnaire is shown read-only.
            detailView.IsEnabled = !m_questionnaire.IsCompleted;
            detailView.ItemChanged += detailView_ItemChanged;
            detailView.TextButtonClick += detailView_TextButtonClick;
        }

        /// <summary>
        /// Releases everything tied to the loaded questionnaire: the event subscription, the
        /// services, the synchronous images, the views, the shared variable storage and the script
        /// state.
        /// </summary>
        protected override void Clear()
        {
            m_questionnaire.QuestionChanged -= OnQuestionChanged;
            IsDirty = false;

            if (m_docService != null)
            {
                m_docService.Dispose();
                m_docService = null;
            }
            if (m_scanner != null)
            {
                m_scanner.Dispose();
                m_scanner = null;
            }

            // Images are disposed only when the platform provides a dispose function; a failing
            // dispose ends the loop quietly.
            var disposeImg = Platform.DisposeImage;
            if (m_images != null && disposeImg != null) {
                try {
                    foreach (var img in m_images)
                        disposeImg(img);
                } catch {
                }
            }
            m_images = null;

            ClearViews();

            // Detaching shared variable storage stops it from writing into the cleared
            // questionnaire.
            if (m_formSharedVariable != null)
                m_formSharedVariable.SetupStorage(null);
            // Scripts and variables are dropped, so a later load parses rules again and builds a
            // fresh variable set.
            m_scripts = null;
            m_vars = null;

            // The web controller is kept for reuse but marked not loaded, so validation and events
            // skip it.
            if (m_web != null)
                m_web.IsLoaded = false;
        }

        /// <summary>
        /// Removes every view from the grid and the list and detaches ViewExpanded, so BuildView
        /// can subscribe it again without doubling.
        /// </summary>
        void ClearViews()
        {
            foreach (var dv in DetailViews)
                RemoveDetailView(dv);
            DetailViews.Clear();

            if (m_gridView is IFlexiGridView2 f2)
                f2.ViewExpanded -= ViewExpanded;
        }

        /// <summary>
        /// Unsubscribes the view's events and image clicks before removing it from the grid, then
        /// disposes it when it supports IDisposable; the caller removes it from DetailViews.
        /// </summary>
        void RemoveDetailView(IDetailView detailView)
        {
            detailView.ItemChanged -= detailView_ItemChanged;
            detailView.TextButtonClick -= detailView_TextButtonClick;

            for (int i = 0; i < detailView.Count; ++i)
            {
                if (detailView[i] is IDetailItemImage2 dii)
                {
                    dii.ImageClick -= ImageItem_Click;
                }
            }

            detailView.DataSource = null;
            detailView.ClearContents();
            m_gridView.RemoveView(detailView);

            (detailView as IDisposable)?.Dispose();
        }

        #region Questionnaire event handlers
        /// <summary>
        /// Reflects a question value changed in the model back into its item and marks the
        /// controller dirty when an item exists.
        /// </summary>
        void OnQuestionChanged(object sender, QuestionChangedEventArgs e)
        {
            var value = e.Question.Value;
            var item = FindQuestionItem(e.Question.Name);
            if (item != null)
            {
                item.Value = value;
                IsDirty = true;
            }
            // Reporting properties are updated only for loaded questionnaires that are not
            // templates.
            if (!m_questionnaire.IsTemplate && IsLoaded)
                UpdateReportingProperties(e.Question, value);
        }

        /// <summary>
        /// Copies an answer into the questionnaire property mapped to the question, converting it
        /// as needed; a conversion failure shows a message instead of writing.
        /// </summary>
        void UpdateReportingProperties(Question question, object newValue)
        {
            var reportingProperty = m_questionnaire.TryGetReportingProperty(question);
            if (reportingProperty == null)
                return;
            if (reportingProperty.Name == "renvaren_regardingid")
            {
                m_questionnaire.RegardingId = (IReference)newValue;
                return;
            }
            var success = true;
            string errorMessage = null;
            // A type mismatch is converted with the invariant culture; a lookup answer is parsed
            // again from its serialized form and must target an allowed entity.
            if (newValue != null && question.Type != reportingProperty.Type)
                try {
                    // Example: a numeric answer for a string reporting property is converted to
                    // its text with invariant formatting.
                    newValue = Convert.ChangeType(newValue, reportingProperty.NativeType, CultureInfo.InvariantCulture);
                } catch (Exception) {
                    success = false;
                }
            else if (newValue != null && question.Type.IsReference()) {
                IReference id = null;
                try {
                    // The answer is parsed from its serialized text, which carries the target
                    // entity name needed for the check below.
                    id = Reference.ParseText(question.SerializedValue);
                } catch (Exception ex) {
                    errorMessage = ex.ToString();
                    success = false;
                }
                if (id != null) {
                    if (!reportingProperty.Targets.Contains(id.EntityName)) {
                        errorMessage = "Failed to assign value of lookup question '" + question.Label + "' to reporting property '" + reportingProperty.Name + "' because the target record is not of expected type.";
                        success = false;
                    } else {
                        newValue = id;
                    }
                }
            }
            if (success) {
                m_questionnaire.TrySetValue(reportingProperty.Name, newValue);
                return;
            }
            Form.SayText(errorMessage ?? "Failed to assign value of question '" + question.Label + "' (" + question.Type +
                ") to reporting property '" + reportingProperty.Name + "' (" + reportingProperty.Type + ") because of incompatible type.");
        }

        /// <summary>
        /// Returns the first item with the name, searching views in display order; null when no
        /// view has it.
        /// </summary>
        internal IDetailItem FindQuestionItem(string name)
        {
            foreach (var detailView in DetailViews)
            {
                int cnt = detailView.Count;
                for (int i = 0; i < cnt; ++i)
                {
                    var item = detailView[i];
                    if (item != null && item.Name == name)
                        return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Views are matched by the group id string, the name given to them in SetupDetailView.
        /// </summary>
        IDetailView GetView(QuestionGroup group)
        {
            var id = group.Id.ToString();
            return DetailViews.FirstOrDefault(dv => id.Equals(dv.Name, StringComparison.Ordinal));
        }

        /// <summary>
        /// Takes a group's view out of the grid (to be shown elsewhere); index is its place, -1 when not found.
        /// </summary>
        internal IDetailView GetDetailView(Guid groupId, out int index)
        {
            // The view is removed from the grid only; it stays in DetailViews, so item lookups
            // still find it.
            var id = groupId.ToString();
            index = DetailViews.IndexOf(dv => id.Equals(dv.Name, StringComparison.Ordinal));
            if (index < 0)
                return null;
            var view = DetailViews[index];
            m_gridView.RemoveView(view);
            return view;
        }

        /// <summary>
        /// Puts a view taken out by GetDetailView back at its place.
        /// </summary>
        internal void ReinsertDetailView(IDetailView view, int index)
        {
            // The label width follows the same rule as AddView: 2 when the group has a label,
            // otherwise 0.
            var group = m_questionnaire.Groups.Cast<QuestionGroup>().FirstOrDefault(g => g.Id.ToString() == view.Name);
            m_gridView.InsertAt(index, view, group == null || string.IsNullOrEmpty(group.Label) ? 0 : 2, true, GridUnit.Logical(-1));
        }

        /// <summary>
        /// Adds another instance of a repeatable group (after its last instance) and passes it on.
        /// </summary>
        internal void NewGroup(Guid templateGroupId, Action<QuestionGroup> created, bool resetValues = false)
        {
            // The last group in collection order that shares the template is repeated.
            var last = m_questionnaire.Groups.Cast<QuestionGroup>().LastOrDefault(g => g.TemplateGroup != null && g.TemplateGroup.Id == templateGroupId);
            if (last == null)
                return;
            int count = m_questionnaire.Groups.Count;
            // With resetValues false, copyValues stays null, so the source group's
            // RepeatCopiesValues setting decides.
            RepeatGroup(last.Id, resetValues ? false : (bool?)null);
            // The callback runs only when RepeatGroup actually added a group; the new group is the
            // last one because RepeatGroup appends it.
            if (m_questionnaire.Groups.Count > count && created != null)
                created((QuestionGroup)m_questionnaire.Groups[m_questionnaire.Groups.Count - 1]);
        }

        /// <summary>
        /// Returns -1 when the group has no view.
        /// </summary>
        int GetViewIndex(QuestionGroup group)
        {
            var id = group.Id.ToString();
            return DetailViews.IndexOf(dv => id.Equals(dv.Name, StringComparison.Ordinal));
        }

        /// <summary>
        /// The item must exist or an ArgumentException is thrown; the answer text is JSON-parsed
        /// into the native type of the question's type and set on the item.
        /// </summary>
        internal void TrySetAnswer(string questionName, string answerValue)
        {
            var item = FindQuestionItem(questionName);
            if (item == null)
            {
                throw new ArgumentException("Question item not found.", questionName);
            }

            foreach (Question question in m_questionnaire.Questions)
            {
                if (question.Name == questionName)
                {
                    item.Value = Json.Parse(answerValue, MetaProperty.GetNativeType(question.Type));
                    return;
                }
            }
        }

        /// <summary>
        /// Starts editing the first item with the name; an unknown name does nothing.
        /// </summary>
        internal void FocusQuestion(string name)
        {
            foreach (var detailView in DetailViews)
            {
                int cnt = detailView.Count;
                for (int i = 0; i < cnt; ++i)
                {
                    var item = detailView[i];
                    if (item != null && item.Name == name)
                    {
                        detailView.StartEditItem(i);
                        return;
                    }
                }
            }
        }

        internal void OverridePicklistOptions(string questionName, bool allowNull, string options)
        {
            // The question is matched by PrimaryName while the item is matched by Name.
            var q = m_questionnaire.Questions.FirstOrDefault(x => x.PrimaryName == questionName) as Question;

            var itemCombo = FindQuestionItem(questionName) as IDetailItemComboBox;
            if (itemCombo == null)
            {
                throw new ArgumentException("Question item not found.", questionName);
            }

            // The item's list is replaced; the allowNull flag and the options text decide its
            // entries.
            itemCombo.ListDataSource = QuestionBuilder.CreatePropertyComboItems(q, allowNull, options, true);
        }

        internal void ChangeLookupViews(string questionName, string lookupViewsConfig)
        {
            var q = m_questionnaire.Questions.FirstOrDefault(x => x.PrimaryName == questionName) as Question;
            var itemLink = FindQuestionItem(questionName) as IDetailItemLink;
            if (itemLink == null)
            {
                throw new ArgumentException("Question item not found.", questionName);
            }

            // The handler must be an ItemReferenceLink; its allowed lookup views are replaced by
            // the given configuration.
            var referenceLink = (ItemReferenceLink)itemLink.Handler;
            referenceLink.SetupAllowedViews(lookupViewsConfig);
        }
        #endregion

        /// <summary>
        /// Shows or hides a question item together with its description item in the same view.
        /// </summary>
        public static void UpdateItemVisible(Question question, IDetailView view, IDetailItem item, bool value)
        {
            if (item != null)
            {
                item.IsVisible = value;
            }
            if (view != null)
            {
                // Reading item.Name here needs a non-null item whenever view is given.
                var mdName = QuestionBuilder.DescriptionItemName(item.Name);
                var mdItem = view[mdName];
                if (mdItem != null)
                {
                    mdItem.IsVisible = value;
                }
            }
        }

        /// <summary>
        /// Only an actual change does anything: turning validation on recomputes the error, and
        /// turning it off clears it.
        /// </summary>
        public static void UpdateItemValidate(IDetailItem item, bool validate)
        {
            if (item.Validate != validate)
            {
                item.Validate = validate;
                if (validate)
                    UpdateItemError(item);
                else
                    item.ErrorMessage = null;
            }
        }

        public static void UpdateItemError(IDetailItem item)
        {
            // Errors are computed with this class's emptiness rule, so image items follow
            // IsItemEmpty below.
            DetailViewController.UpdateItemError(item, IsItemEmpty);
        }

        /// <summary>
        /// Non-image items use the shared detail view rule.
        /// </summary>
        public static bool IsItemEmpty(IDetailItem item)
        {
            if (item is IDetailItemImage dii)
            {
                var val = dii.Value;
                if (val == null)
                    return true;
                var str = val as string;
                // An image item counts as empty when its value is null or a string other than the
                // attachment icon, such as a placeholder path.
                return str != null && str != "Tabs.Attachment.png";
            }
            return DetailViewController.IsItemEmpty(item);
        }

        /// <summary>
        /// For question items, recomputes the error and stores the answer, then runs the OnChange
        /// rules for the questionnaire level and for the question's group, and finally notifies the
        /// web view.
        /// </summary>
        void detailView_ItemChanged(object sender, DetailViewItemArgs e)
        {
            var item = e.Item;
            if (IsDynamicItem(item))
            {
                UpdateItemError(item);

                var value = item.Value;
                var valString = value as string;
                if (!string.IsNullOrEmpty(valString))
                {
                    // Answers are stored as XML, so invalid characters are removed before saving.
                    value = HttpUtility.XmlNormalizeString(valString);
                }
                // it's XML so we must remove invalid characters, see \n (LF) in desc for ex.
                if (!(item is IDetailItemImage))
                {
                    m_questionnaire.TrySetAnswer(item.Name, value);
                }

                var handlingGroups = new List<QuestionGroup>();
                // Guid.Empty holds the questionnaire-level rules, represented in the handling list
                // by a null group.
                if (ScriptExists(Guid.Empty, RuleIndex.OnChange))
                    handlingGroups.Add(null);
                var question = m_questionnaire.FindQuestionByName(item.Name);
                if (question != null && question.GroupId != null)
                {
                    var group = (QuestionGroup)question.GroupId;
                    var template = group.TemplateGroup;
                    if (template != null && ScriptExists(template.Id, RuleIndex.OnChange))
                        handlingGroups.Add(group);
                }
                if (handlingGroups.Count > 0)
                {
                    // Variables may not exist yet when rules were loaded but no rule ran, so they
                    // are created before running.
                    InitializeScriptVariables(ref m_vars);
                    // Only the changed question is passed, so each handling group runs its rule at
                    // most once, and no continuation follows.
                    RunOnChangeScript(handlingGroups, new List<Question>(1) { question }, null);
                }
                if (m_web != null && m_web.IsLoaded)
                {
                    m_web.OnDetailItemChanged(item);
                }
            }
        }

        /// <summary>
        /// Barcode text boxes start a scan that fills the item; any other text button kind goes to
        /// the shared detail view handler with the host entity.
        /// </summary>
        void detailView_TextButtonClick(object sender, DetailViewItemTextClickArgs e)
        {
            var item = (IDetailItemTextBox)e.Item;
            var kind = item.Kind;
            if (kind == ItemTextBoxKind.Barcode)
            {
                // Scanning starts only when both the item and its view are enabled.
                if (item.IsEnabled && ((IDetailView)sender).IsEnabled)
                {
                    if (m_scanner == null)
                    {
                        m_scanner = Platform.GetService<IBarcodeScanner>();

                        if (m_scanner != null)
                        {
                            m_scanner.ScanCompleted += ItemScanCompleted;
                        }
                    }
                    if (m_scanner != null)
                    {
                        // The target is remembered because the scan result arrives later through
                        // ItemScanCompleted.
                        m_scanTargetItem = item;
                        m_scanner.StartScan();
                    }
                }
            }
            else
            {
                var value = item.Value as string;
                var entity = Entity;
                DetailViewController.OnTextButtonClick(Form, entity, kind, value, e.LongPress);
            }
        }

        /// <summary>
        /// Only the first barcode is used; an empty result leaves the item unchanged.
        /// </summary>
        void ItemScanCompleted(object sender, ScanCompletedEventArgs args)
        {
            if (args.Barcodes != null && args.Barcodes.Length > 0)
            {
                if (m_scanTargetItem != null)
                {
                    UsageLogger.LogFeature("IBarcodeScanner", "renvaren_questionnaire");
                    m_scanTargetItem.Value = args.Barcodes[0];
                }
            }
        }
        #endregion

        #region Question group commands and form rules
        /// <summary>
        /// The group's flag always changes, while the view is updated only when asked and when the
        /// grid supports expanding.
        /// </summary>
        public void ExpandGroup(QuestionGroup group, IDetailView dv, bool expand, bool updateView = true)
        {
            group.IsExpanded = expand;
            if (updateView && dv != null && m_gridView is IFlexiGridView2 f2)
                f2.ExpandView(dv, group.IsExpanded);
        }

        /// <summary>
        /// Refreshes insert and delete commands for repeatable groups.
        /// </summary>
        void UpdateGroupCommands()
        {
            var processed = new HashSet<Guid>();
            foreach (QuestionGroup group in m_questionnaire.Groups)
            {
                var template = group.TemplateGroup;
                // HashSet.Add returns false for a template already handled, so each repeatable
                // template refreshes its commands once; non-repeatable groups always pass through.
                if (template == null || !group.RepeatEnabled || processed.Add(template.Id))
                    UpdateGroupCommands(group);
            }
        }

        void UpdateGroupCommands(QuestionGroup group)
        {
            var template = group.TemplateGroup;
            if (template != null && group.RepeatEnabled)
                UpdateRepeatableGroupCommands(template);
        }

        /// <summary>
        /// Counts all instances of a template and enables insert or delete on each instance's view;
        /// the limits come from the first instance found.
        /// </summary>
        void UpdateRepeatableGroupCommands(IReference templateGroup)
        {
            var allGroups = m_questionnaire.Groups.Cast<QuestionGroup>().Where(g => templateGroup.Equals(g.TemplateGroup)).ToList();
            int count = allGroups.Count;
            if (count <= 0)
                return;

            var groupSettings = allGroups[0];
            int max = groupSettings.MaxRepeatCount;
            // At least one instance always remains: min is raised to 1 even when MinRepeatCount is
            // 0. A negative MaxRepeatCount means no upper limit.
            int min = Math.Max(1, groupSettings.MinRepeatCount);

            // For example, with max 3 and 3 instances, insert is off; with min 1 and 1 instance,
            // delete is off.
            var insertEnabled = max < 0 || count < max;
            var deleteEnabled = count > min;

            // A completed questionnaire can neither add nor remove instances.
            if (m_questionnaire.IsCompleted)
                insertEnabled = deleteEnabled = false;

            foreach (var group in allGroups)
            {
                var view = GetView(group);
                // Instances without a view get no commands.
                if (view == null)
                    continue;

                // Each lambda captures its own group, so each view's commands act on that view's
                // instance.
                ICommand visibleCommandInsert = insertEnabled ? CommandFactory.Create<QuestionController>(this, "New", "", c => c.RepeatGroup(group.Id)) : null;
                ICommand visibleCommandDelete = deleteEnabled ? CommandFactory.Create<QuestionController>(this, "Delete", "", c => c.DeleteGroup(group.Id)) : null;
                m_gridView.UpdateCommands(view, visibleCommandInsert, visibleCommandDelete);
            }
        }

        /// <summary>
        /// The new instance gets RepeatIndex one past the highest existing index for the same
        /// template and is placed right after that instance's view. For example, with instances 1
        /// and 2 present, the clone becomes 3 and goes after instance 2's view.
        /// </summary>
        void RepeatGroup(Guid id, bool? copyValues = null)
        {
            // An unknown id does nothing.
            var idx = m_questionnaire.Groups.IndexOf(e => e.Id == id);
            if (idx < 0)
                return;
            var sourceGroup = (QuestionGroup)m_questionnaire.Groups[idx];
            var template = sourceGroup.TemplateGroup;
            var maxRepeat = 0;
            var insertPos = 1;
            foreach (QuestionGroup g in m_questionnaire.Groups)
            {
                if (template.Equals(g.TemplateGroup)) {
                    var repeat = g.RepeatIndex;
                    // With >=, a later instance with the same RepeatIndex becomes the insert
                    // point.
                    if (repeat >= maxRepeat) {
                        maxRepeat = repeat + 1;
                        insertPos = GetViewIndex(g) + 1;
                    }
                }
            }

            // The clone receives the new repeat index, which its question names are built from.
            var newGroup = sourceGroup.Clone(maxRepeat);
            newGroup.InitiallyVisible = true; // the user-requested operation is implicitly expanded
            // An explicit copyValues wins; otherwise values are reset unless the source group is
            // set to copy them.
            var resetValues = copyValues.HasValue ? copyValues.Value : !sourceGroup.RepeatCopiesValues;
            var sourceQuestions = m_questionnaire.Questions.Cast<Question>().Where(q => sourceGroup.Equals(q.GroupId)).ToList();
            // Each question is cloned into the new group, with values reset or copied as decided
            // above.
            var newQuestions = sourceQuestions.Select(q => q.Clone(newGroup, resetValues)).ToList();
            // The new questions and group are appended, so NewGroup can read the new group as the
            // last element.
            m_questionnaire.Questions.AddRange(newQuestions);
            m_questionnaire.Groups.Add(newGroup);

            // Questions and the group are added to the model before the view is built and loaded,
            // because LoadView reads answers from m_questionnaire.
            var dv = SetupDetailView(newGroup, newQuestions, insertPos);
            LoadView(dv);
            // Editing starts on the first item of the new instance.
            if (dv.Count > 0)
                dv.StartEditItem(0);
            IsDirty = true;

            // Order after a repeat: OnChange for the new questions (when present), then the
            // group's OnLoad, then OnRepeaGroup, then the insert/delete commands are refreshed.
            Action repeatCallback = () => RunRepeatScript(newGroup, newQuestions, sourceGroup, sourceQuestions, () => UpdateRepeatableGroupCommands(template));
            Action onLoadCallback = () => RunOnLoadScript(newGroup, newQuestions, repeatCallback);

            if (ScriptExists(template.Id, RuleIndex.OnChange))
            {
                // IsLoaded is set to false for the OnChange pass, and RunOnLoadScript for the
                // group does not set it back.
                InitializeScriptVariables(ref m_vars);
                ((SimpleVariable)m_vars["IsLoaded"]).Value = false;
                // The rules run only for the new group and its questions.
                RunOnChangeScript(new List<QuestionGroup>(1){ newGroup }, newQuestions, onLoadCallback);
            }
            else
                onLoadCallback();

            // The web view hears about the repeat at once, while the rule chain above may still be
            // running.
            if (m_web != null && m_web.IsLoaded)
                m_web.OnQuestionGroupRepeated(newGroup.Id, sourceGroup.Id);
        }

        /// <summary>
        /// Deleting needs both the group and its view. An OnDeleteGroup rule may block the delete
        /// by setting ErrorMessage; a failing rule run stops the delete without a message here.
        /// </summary>
        void DeleteGroup(Guid id)
        {
            var idx = m_questionnaire.Groups.IndexOf(e => e.Id == id);
            if (idx < 0)
                return;
            var group = (QuestionGroup)m_questionnaire.Groups[idx];
            var idxView = DetailViews.IndexOf(view => view.Name == group.Id.ToString());
            if (idxView < 0)
                return;
            var detailView = DetailViews[idxView];
            var template = group.TemplateGroup;
            if (template != null && ScriptExists(template.Id, RuleIndex.OnDeleteGroup))
            {
                InitializeScriptVariables(ref m_vars);
                var errMsg = new SimpleVariable("ErrorMessage", null);
                var warningMsg = new SimpleVariable("WarningMessage", null);
                m_vars[errMsg.Name] = errMsg;
                m_vars[warningMsg.Name] = warningMsg;
                RunPreparedScript(group, RuleIndex.OnDeleteGroup, (sender, success) =>
                {
                    if (success)
                    {
                        var errStr = errMsg.Value as string;
                        if (!string.IsNullOrEmpty(errStr))
                        {
                            Form.SayText(Engine.GetRuleLocalizedText(errStr));
                            return;
                        }

                        ValidateDeleteGroup(group, detailView);
                    }
                });
            }
            else {
                ValidateDeleteGroup(group, detailView);
            }
        }

        /// <summary>
        /// When the web view accepts the delete hook it calls OnDeleteGroup itself through the
        /// callback; otherwise the delete happens here.
        /// </summary>
        void ValidateDeleteGroup(QuestionGroup group, IDetailView view)
        {
            // handle Iframe
            if (m_web != null && m_web.IsLoaded && m_web.OnQuestionGroupDeleted(group.Id, () => OnDeleteGroup(group, view)))
                return;
            OnDeleteGroup(group, view);
        }

        /// <summary>
        /// Question removal walks backwards so RemoveAt does not shift indexes still to be visited;
        /// image questions also drop their attachment records.
        /// </summary>
        void OnDeleteGroup(QuestionGroup group, IDetailView detailView)
        {
            // The view is removed and the controller marked dirty before the model changes, so the
            // view is gone even if a later step throws.
            var groupId = group.Id;
            RemoveDetailView(detailView);
            DetailViews.Remove(detailView);
            IsDirty = true;

            var questions = new List<Question>();
            var questionnaireQuestions = m_questionnaire.Questions;
            for (int i = questionnaireQuestions.Count - 1; i >= 0; --i)
            {
                var q = (Question)questionnaireQuestions[i];
                var qGroup = q.GroupId;
                if (qGroup != null && groupId.Equals(qGroup.Id))
                {
                    questions.Add(q);
                    questionnaireQuestions.RemoveAt(i);

                    if (q.IsImage)
                    {
                        // Image questions also lose their attachment record, found by the question
                        // name.
                        DeleteQuestionNote(q.Name);
                    }
                }
            }
            // The group leaves the model after its questions.
            m_questionnaire.Groups.Remove(group);

            // rename remaining groups
            var template = group.TemplateGroup;
            foreach (QuestionGroup it in m_questionnaire.Groups)
            {
                var groupId2 = it.Id.ToString();
                var detailView2 = DetailViews.FirstOrDefault(dv => dv.Name == groupId2);
                // Later instances of the same template move down by one and their question names
                // are rebuilt from the new number. For example, after deleting instance 2 of 4,
                // instances 3 and 4 become 2 and 3. Attachment display names and view item names
                // are renamed alongside so lookups by name keep matching.
                if (it.RepeatIndex > group.RepeatIndex && it.TemplateGroup.Equals(template))
                {
                    // The decremented index is stored on the group and used for the rebuilt names.
                    var instanceNumber = --it.RepeatIndex;
                    foreach (Question q in questionnaireQuestions)
                    {
                        if (it.Equals(q.GroupId))
                        {
                            var name = q.Name;
                            var newName = QuestionBuilder.DuplicateName(name, instanceNumber);

                            if (q.IsImage && !q.IsStatic)
                            {
                                // Static image questions keep their attachments unchanged.
                                RenameQuestionNote(name, newName);
                            }

                            if (detailView2 != null)
                            {
                                var item = detailView2[name];
                                if (item != null)
                                    item.Name = newName;
                            }

                            // The question is renamed last, because the steps above look up the
                            // attachment and the item by the old name.
                            q.Name = newName;
                        }
                    }
                }
            }

            // Counts changed, so the insert and delete commands of the remaining instances are
            // refreshed.
            UpdateRepeatableGroupCommands(template);
        }
        #endregion

        #region Scripts
        /// <summary>
        /// Reads the questionnaire-level rules, with shared variables, and the rules of each group,
        /// keyed by template id and without shared variables.
        /// </summary>
        void TryLoadWorkflow()
        {
            // read workflows
            if (m_questionnaire == null)
                return;

            object rules;
            if (m_questionnaire.TryGetValue("renvaren_rules", out rules) && rules != null)
                LoadScripts(Guid.Empty, (string)rules, true);
            // Groups with the same template write into the same slot array, so for each non-empty
            // row the last group read wins.
            foreach (QuestionGroup group in m_questionnaire.Groups)
            {
                if (group.TemplateGroup != null && group.TryGetValue("renvaren_rules", out rules) && rules != null)
                    LoadScripts(group.TemplateGroup.Id, (string)rules, false);
            }
        }

        /// <summary>
        /// Rows are newline-separated: a version header that must parse as 1, then the
        /// shared-variables row only when loadSharedVars is true, then one script per RuleIndex in
        /// enum order (OnLoad, OnChange, OnSave, OnRepeaGroup, OnDeleteGroup). Missing trailing
        /// rows leave those rules unset, and empty rows register nothing.
        /// </summary>
        void LoadScripts(Guid groupId, string configSt, bool loadSharedVars)
        {
            int pos = 0;
            // Example: "1\nshared\nonload\n\nonsave" with shared variables gives OnLoad and OnSave
            // scripts; the empty row leaves OnChange unset, and the missing rows leave the repeat
            // and delete rules unset.
            var rows = configSt.Split('\n');

            // read format header
            var header = rows[pos++];
            int icomment;
			// Only a ';' after the first character starts a trailing comment on the header row; a
			// header that begins with ';' is parsed whole.
			if ((icomment = header.IndexOf(';')) > 0)
                header = header.Substring(0, icomment);
            // Example: "1;v1 rules" is cut to "1" before parsing; any version other than 1 throws.
            var configVersion = ViewParser.TryParseVersion(header);
            if (configVersion != 1)
                throw new InvalidOperationException($"Invalid questionnaire workflow format {configVersion}");

            // read shared variables
            if (loadSharedVars)
            {
                // Escaped "\n" sequences in the shared-variables row are turned back into real
                // line breaks, because a literal newline would have split the row.
                var memberNotes = rows[pos++].Replace("\\n", "\n");
                if (!string.IsNullOrEmpty(memberNotes))
                {
                    var shared = Engine.ParseSharedVariables(memberNotes);
                    m_formSharedVariable = new EntityCustomVariable(shared);
                    m_formSharedVariable.SetupStorage(m_questionnaire);
                }
            }

            // Row position follows the enum order, so reordering RuleIndex members changes which
            // stored script runs for which event.
            for (int i = 0; i < (int)RuleIndex.Count && pos < rows.Length; ++i)
                AddScript(groupId, (RuleIndex)i, rows[pos++]);
        }

        void AddScript(Guid groupTemplate, RuleIndex index, string script)
        {
            // Empty rows register nothing, so the slot stays null and ScriptExists reports false.
            if (string.IsNullOrEmpty(script))
                return;

            if (m_scripts == null)
                m_scripts = new Dictionary<Guid, object[]>();

            object[] scripts;
            if (!m_scripts.TryGetValue(groupTemplate, out scripts))
                m_scripts[groupTemplate] = scripts = new object[(int)RuleIndex.Count];
            scripts[(int)index] = script;
        }

        /// <summary>
        /// Lists the handlers for a rule: null first for the questionnaire level, then groups whose
        /// template has the rule, in display order. Variables are created only when there is at
        /// least one handler.
        /// </summary>
        bool PrepareScript(RuleIndex index, out List<QuestionGroup> handlingGroups)
        {
            handlingGroups = new List<QuestionGroup>();
            if (ScriptExists(Guid.Empty, index))
                handlingGroups.Add(null);

            var groups = m_questionnaire.Groups.Cast<QuestionGroup>().ToList();
            groups.Sort(CompareGroupOrder);

            foreach (var group in groups)
            {
                var template = group.TemplateGroup;
                if (template != null && ScriptExists(template.Id, index))
                    handlingGroups.Add(group);
            }

            if (handlingGroups.Count > 0)
            {
                InitializeScriptVariables(ref m_vars);
                return true;
            }

            return false;
        }

        /// <summary>
        /// False when no rules were loaded, when the template has no slot array, or when that slot
        /// is empty.
        /// </summary>
        bool ScriptExists(Guid groupId, RuleIndex index)
        {
            object[] currScripts;
            return m_scripts != null && m_scripts.TryGetValue(groupId, out currScripts) && currScripts[(int)index] != null;
        }

        /// <summary>
        /// Creates the shared variable set only once; later calls keep the existing dictionary, and
        /// Clear sets it back to null.
        /// </summary>
        protected void InitializeScriptVariables(ref Dictionary<string, IVariable> vars)
        {
            if (vars == null)
            {
                vars = new Dictionary<string, IVariable>();
                vars.Add("Relationship", new RelationshipVariable(Relationship));
                vars.Add("Questionnaire", new EntityVariable(m_questionnaire));
                vars.Add("Questions", new QuestionsVariable());
                vars.Add("Group", new QuestionGroupVariable());
                vars.Add("QuestionGroups", new QuestionGroupsVariable(this, m_questionnaire.Groups, DetailViews));
                vars.Add("Configuration", new ConfigurationVariable(Configuration.Instance.Settings));
                vars.Add("Shared", m_formSharedVariable);
                vars.Add("Command", new CommandVariable());
                vars.Add("ChangedItem", new SimpleVariable("ChangedItem", string.Empty));
                // IsLoaded is copied at creation time; later changes are written into this
                // variable by the callers.
                vars.Add("IsLoaded", new SimpleVariable("IsLoaded", IsLoaded));
                // Caption reads and writes the form caption live through the controller.
                vars.Add("Caption", new WrappedVariable("Caption", CrmType.String, this, a => ((QuestionController)a).Form.Caption,
                    (a, b) => ((QuestionController)a).Form.Caption = (string)b));
            }
        }

        /// <summary>
        /// Chains the groups one after another: each next group starts only when the previous
        /// script reports success, and the first failure is passed straight to continueWith. The
        /// groups list must not be empty.
        /// </summary>
        void RunPreparedScript(RuleIndex index, List<QuestionGroup> groups, Action<object, bool> continueWith, int currentIndex = 0)
        {
            // Example: with groups [A, B, C], A runs first, B starts on A's success, and C gets
            // continueWith directly; a failure in A or B goes straight to continueWith.
            Action<object, bool> curr = null;
            if (currentIndex < groups.Count - 1)
                curr = (s, res) =>
                {
                    if (res)
                        RunPreparedScript(index, groups, continueWith, currentIndex + 1);
                    else
                        continueWith(s, res);
                };
            else
                curr = continueWith;

            RunPreparedScript(groups[currentIndex], index, curr);
        }

        /// <summary>
        /// Sets the Questions and Group variables for the questionnaire level or for one group,
        /// prepares the script and executes it. If preparation fails, an error is shown and false
        /// is returned, and neither OnScriptCompleted nor continueWith runs.
        /// </summary>
        bool? RunPreparedScript(QuestionGroup group, RuleIndex index, Action<object, bool> continueWith)
        {
            var externals = new ExternalActions(Form);
            // OnScriptCompleted always runs before the caller's continuation, so the running count
            // is updated first.
            Action<object, bool> internalCont = OnScriptCompleted;
            if (continueWith != null)
                internalCont = (sender, success) =>
                {
                    OnScriptCompleted(sender, success);
                    continueWith(sender, success);
                };

            // The root variable covers all questions; group runs narrow Questions to the group and
            // expose the root as RootQuestions.
            var qVar = new QuestionsVariable(m_questionnaire.Questions.Cast<Question>(), DetailViews, m_styles);
            if (group == null)
            {
                m_vars["Questions"] = qVar;
                m_vars["Group"] = new QuestionGroupVariable();
            }
            else
            {
                var dv = GetView(group);
                m_vars["RootQuestions"] = qVar;
                m_vars["Questions"] = new QuestionsVariable(m_questionnaire.Questions.Cast<Question>().Where(q => group.Equals(q.GroupId)), group, dv, m_styles);
                m_vars["Group"] = new QuestionGroupVariable(this, group, dv);
            }

            // The slot is passed by ref so Engine.Setup can replace the stored script text with
            // its prepared form in place; OnScriptCompleted later finds a failing rule by matching
            // the Workflow's Program in these slots. A group here must have a TemplateGroup,
            // because group scripts are keyed by template id.
            var ctx = Engine.Setup(ref m_scripts[group == null ? Guid.Empty : group.TemplateGroup.Id][(int)index], m_questionnaire.EntityName, m_vars, externals, internalCont);
            if (ctx == null)
            {
                Form.SayText("Error applying Form Rule. See About Log.");
                return false;
            }
            // Incremented only after a context was created, and decremented in OnScriptCompleted;
            // the count is only logged above 50, never limited.
            m_runningScripts++;
            if (m_runningScripts > 50)
                FormExtensions.Log("Too many running scripts (" + m_runningScripts + "):" + m_questionnaire.EntityName);
            // Callers here ignore the returned value and rely on the completion callback.
            return ctx.Execute();
        }

        /// <summary>
        /// Decrements the running count and, on failure, logs which questionnaire, group and rule
        /// failed, found by matching the failing program against the prepared slots.
        /// </summary>
        void OnScriptCompleted(object sender, bool success)
        {
            m_runningScripts--;
            if (!success)
            {
                var index = -1;
                var ctx = sender as ExecutionContext;
                if (ctx != null && m_scripts != null)
                {
                    var group = Guid.Empty;
                    foreach (var it in m_scripts)
                    {
                        // Slots still holding plain text are not Workflow objects, so only
                        // prepared scripts can match.
                        index = it.Value.IndexOf(r =>
                        {
                            var w = r as MobileCrm.UI.Workflow.Workflow;
                            return w != null && w.Program == ctx.Program;
                        });
                        if (index >= 0)
                        {
                            group = it.Key;
                            break;
                        }
                    }

                    var info = "Questionnaire:" + m_questionnaire.PrimaryName;
                    if (index >= 0)
                    {
                        if (!Guid.Empty.Equals(group))
                            info += "|Group:" + group;
                        info += "|Rule:" + (RuleIndex)index;
                    }

                    Engine.Log(null, info);
                    Form.SayText("Error applying Form Rule. See About Log.");
                }
            }
        }

        /// <summary>
        /// Runs the OnChange rule of groups[groupIndex] once per question that belongs to that
        /// group (or once per question for the questionnaire-level entry, null). Questions outside
        /// the group count as completed at once, so toComplete reaches zero only after every
        /// question is accounted for. The next group runs only while every result so far is true.
        /// An empty question list never calls continueWith.
        /// </summary>
        void RunOnChangeScript(List<QuestionGroup> groups, List<Question> questions, Action continueWith, int groupIndex = 0)
        {
            // Example: groups [null, G] and questions q1 (no group) and q2 (in G): the null pass
            // runs the rule for q1 and q2, then G's pass runs it for q2 and counts q1 as complete
            // at once.
            bool result = true;
            var toComplete = questions.Count;
            Action<object, bool> c1 = (sender, r) =>
            {
                result &= r;
                // The group's pass ends when the last question completes; asynchronous results may
                // arrive in any order.
                if (--toComplete == 0)
                {
                    if (result && ++groupIndex < groups.Count)
                        RunOnChangeScript(groups, questions, continueWith, groupIndex);
                    else if (continueWith != null)
                        continueWith();
                }
            };

            var group = groups[groupIndex];
            foreach (var item in questions)
            {
                if (group == null || group.Equals(item.GroupId))
                {
                    ((SimpleVariable)m_vars["ChangedItem"]).Value = group == null ? item.Name : item.TemplateName;
                    RunPreparedScript(group, RuleIndex.OnChange, c1);
                }
                else c1(null, true);
            }
        }

        /// <summary>
        /// Marks variables as loaded and runs the OnLoad rules; OnCommandChanged runs afterwards
        /// whether the rules succeed or not, or at once when there are none.
        /// </summary>
        void RunOnLoadScript()
        {
            if (m_vars != null)
                ((SimpleVariable)m_vars["IsLoaded"]).Value = true;

            List<QuestionGroup> handlingGroups;
            if (PrepareScript(RuleIndex.OnLoad, out handlingGroups))
            {
                RunPreparedScript(RuleIndex.OnLoad, handlingGroups, (sender, success) => OnCommandChanged(), 0);
            }
            else OnCommandChanged();
        }

        /// <summary>
        /// Runs the new group's OnLoad rule, if its template has one, then the callback whatever
        /// the result.
        /// </summary>
        void RunOnLoadScript(QuestionGroup newGroup, List<Question> newQuestions, Action callback)
        {
            var hasScript = ScriptExists(newGroup.TemplateGroup.Id, RuleIndex.OnLoad);
            if (hasScript)
            {
                InitializeScriptVariables(ref m_vars);
                RunPreparedScript(newGroup, RuleIndex.OnLoad, (s, r) => { callback(); });
            }
            else if (callback != null) callback();
        }

        /// <summary>
        /// Runs the OnRepeaGroup rule with the source group and its questions exposed, then the
        /// callback whatever the result.
        /// </summary>
        void RunRepeatScript(QuestionGroup newGroup, List<Question> newQuestions, QuestionGroup sourceGroup, List<Question> sourceQuestions, Action callback)
        {
            if (ScriptExists(sourceGroup.TemplateGroup.Id, RuleIndex.OnRepeaGroup))
            {
                InitializeScriptVariables(ref m_vars);
                // First throws when the source group's view is not in DetailViews.
                m_vars["SourceGroup"] = new QuestionGroupVariable(this, sourceGroup, DetailViews.First(dv => dv.Name == sourceGroup.Id.ToString()));
                m_vars["SourceQuestions"] = new QuestionsVariable(sourceQuestions, sourceGroup, DetailViews.First(dv => dv.Name == sourceGroup.Id.ToString()), m_styles);
                RunPreparedScript(newGroup, RuleIndex.OnRepeaGroup, (sender, success) => callback());
            }
            else if (callback != null) callback();
        }
        #endregion

        #region Json access
        /// <summary>
        /// Wraps a group and its view for scripts and JSON; reads come from the group or view, and
        /// writes go straight to them.
        /// </summary>
        internal class QuestionGroupRec
        {
            QuestionGroup _group;
            IDetailView _detailView;
            QuestionController _controller;

            public QuestionGroupRec(QuestionController controller, QuestionGroup group, IDetailView view)
            {
                _controller = controller;
                _group = group;
                _detailView = view;
            }

            [JsonProperty]
            public string Id
            {
                get { return _group.Id.ToString(); }
            }

            [JsonProperty]
            public string Name
            {
                get { return _group.Name; }
            }

            [JsonProperty]
            public string Label
            {
                get { return _group.Label; }
            }

            [JsonProperty]
            public int Index
            {
                get { return _group.Index; }
            }

            [JsonProperty]
            public string Description
            {
                get { return _group.Description; }
                set { _group.Description = value; }
            }

            [JsonProperty]
            public string TemplateGroup
            {
                get
                {
                    var templateGroup = _group.TemplateGroup;
                    return templateGroup == null ? null : templateGroup.Id.ToString();
                }
            }

            [JsonProperty]
            public int RepeatIndex
            {
                get { return _group.RepeatIndex; }
            }

            [JsonProperty]
            public bool RepeatEnabled
            {
                get { return _group.RepeatEnabled; }
            }

            [JsonProperty]
            public bool IsVisible
            {
                // A group without a view reads as hidden and disabled, and setting these does
                // nothing.
                get { return _detailView != null && _detailView.IsVisible; }
                set { if (_detailView != null) _detailView.IsVisible = value; }
            }

            [JsonProperty]
            public bool IsEnabled
            {
                get { return _detailView != null && _detailView.IsEnabled; }
                set { if (_detailView != null) _detailView.IsEnabled = value; }
            }

            [JsonProperty]
            public bool IsExpanded
            {
                get { return _group.IsExpanded; }
                // Expanding goes through the controller so the grid view follows the flag.
                set { _controller.ExpandGroup(_group, _detailView, value); }
            }
        }

        /// <summary>
        /// A new set of wrappers is created on each read, and each looks up its view at that time.
        /// </summary>
        [JsonProperty]
        public IEnumerable<QuestionGroupRec> Groups
        {
            get
            {
                if (m_questionnaire != null)
                {
                    return m_questionnaire.Groups.Cast<QuestionGroup>().Select(g => new QuestionGroupRec(this, g, GetView(g)));
                }
                return null;
            }
        }

        /// <summary>
        /// Wraps a question with its item and view for scripts; reads fall back to the question
        /// when there is no item.
        /// </summary>
        internal class QuestionRec
        {
            Question _question;
            IDetailView _view;
            IDetailItem _item;
            Dictionary<string, DetailViewItemStyle> _styles;

            /// <summary>
            /// The cache maps item names to their view and item; questions with no item keep a null
            /// _item, so setters do nothing.
            /// </summary>
            public QuestionRec(Question q, Dictionary<string, KeyValuePair<IDetailView, IDetailItem>> cache, Dictionary<string, DetailViewItemStyle> styles)
            {
                _question = q;
                _styles = styles;

                var name = q.Name;
                {
                    KeyValuePair<IDetailView, IDetailItem> pair;
                        if (cache.TryGetValue(name, out pair))
                    {
                        _item = pair.Value;
                        _view = pair.Key;
                    }
                }
            }

            [JsonProperty]
            public string Id
            {
                get { return _question.Id.ToString(); }
            }

            [JsonProperty]
            public string Name
            {
                get { return _question.Name; }
            }

            [JsonProperty]
            public string Label
            {
                // The item's label wins, so a label changed by a script is read back.
                get { return _item == null || _item.Label == null ? _question.Label : _item.Label; }
                set { if (_item != null) _item.Label = value; }
            }

            [JsonProperty]
            public int Index
            {
                get { return _question.Index; }
            }

            [JsonProperty]
            public int Storage
            {
                get { return _question.Storage; }
            }

            [JsonProperty]
            public string Description
            {
                get { return _question.Description; }
                set
                {
                    _question.Description = value;
                    if (_view != null) {
                        // The description item is found by its derived name in the question's
                        // view; without it only the question's text changes.
                        var i = _view.IndexOf(QuestionBuilder.DescriptionItemName(Name));
                        if (i >= 0) _view[i].Label = value;
                    }
                }
            }

            [JsonProperty]
            public string GroupId
            {
                get
                {
                    var groupId = _question.GroupId;
                    return groupId == null ? null : groupId.Id.ToString();
                }
            }

            [JsonProperty]
            public CrmType Type
            {
                get { return _question.Type; }
            }

            [JsonProperty]
            public string Style
            {
                get
                {
                    if (_item != null)
                    {
                        var style = _item.ItemStyle;
                        return style == null ? null : style.Name;
                    }
                    return null;
                }
                set
                {
                    if (_item != null && value != Style)
                    {
                        DetailViewItemStyle style;
                        // An unknown style name falls back to the default item style.
                        if (!_styles.TryGetValue(value, out style) || style == null)
                            style = ControllerFactory.Instance.DefaultDetailItemStyle;
                        _item.ItemStyle = style;
                    }
                }
            }

            [JsonProperty]
            public object Value
            {
                get { return _question.Value; }
                // The value is written to the item, not to the question; without an item the write
                // does nothing.
                set { if (_item != null) _item.Value = value; }
            }

            [JsonProperty]
            public bool IsVisible
            {
                get { return _item != null && _item.IsVisible; }
                set
                {
                    // With an item, both it and its description item change visibility.
                    QuestionController.UpdateItemVisible(this._question, this._view, _item, value);
                }
            }

            [JsonProperty]
            public bool IsEnabled
            {
                get { return _item != null && _item.IsEnabled; }
                set { if (_item != null) _item.IsEnabled = value; }
            }

            [JsonProperty]
            public bool Validate
            {
                get { return _item != null && _item.Validate; }
                set
                {
                    if (_item != null)
                    {
                        UpdateItemValidate(_item, value);
                    }
                }
            }

            [JsonProperty]
            public bool Focus
            {
                get
                {
                    // Always reads false; only setting true has an effect, which starts editing
                    // the question's item.
                    return false;
                }
                set
                {
                    if (value && _view != null)
                    {
                        var i = _view.IndexOf(Name);
                        if (i >= 0)
                        {
                            _view.StartEditItem(i);
                        }
                    }
                }
            }

            [JsonProperty]
            public string ErrorMessage
            {
                get { return _item == null ? null : _item.ErrorMessage; }
                set { if (_item != null) _item.ErrorMessage = value; }
            }
        }

        /// <summary>
        /// Builds a name-to-item map over all views each time it is read; for duplicate names the
        /// later view wins.
        /// </summary>
        [JsonProperty]
        IEnumerable<QuestionRec> Questions
        {
            get
            {
                if (m_questionnaire == null)
                {
                    return null;
                }

                var cache = new Dictionary<string, KeyValuePair<IDetailView, IDetailItem>>();
                foreach (var dv in DetailViews)
                {
                    var count = dv.Count;
                    for (int i = 0; i < count; ++i)
                    {
                        var item = dv[i];
                        if (item != null)
                            cache[item.Name] = new KeyValuePair<IDetailView, IDetailItem>(dv, item);
                    }
                }

                return m_questionnaire.Questions.Cast<Question>().Select(q => new QuestionRec(q, cache, m_styles));
            }
        }
        #endregion

        #region Load iFrame
        void TryLoadIFrame()
        {
            if (m_questionnaire == null)
                return;

            string renvaren_script = null;
            try
            {
                object value;
                // A configured script wins; otherwise a file named after the questionnaire is
                // tried. Any read error skips the iFrame.
                if (m_questionnaire.TryGetValue("renvaren_script", out value) && !string.IsNullOrEmpty((string)value) && WebController.IFrameExists((string)value))
                {
                    renvaren_script = (string)value;
                }
                else if (!m_questionnaire.TryGetValue("renvaren_name", out value) || !WebController.IFrameExists(renvaren_script = "file://Questionnaire/" + (string)value + ".html"))
                    return;
            }
            catch
            {
                return;
            }

            // The hidden web view is created once and reused; each load calls Initialize with the
            // new script.
            if (m_web == null)
            {
                m_web = new WebController();
                m_web.CreateHiddenWebView(Form, "", "");
                m_web.AssociateQuestionnaire(this);
            }

            m_web.Initialize(renvaren_script);
            m_web.IsLoaded = true;
        }
        #endregion
    }
}
