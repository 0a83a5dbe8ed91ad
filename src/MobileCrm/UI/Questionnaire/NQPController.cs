/*
 * Hosts a questionnaire web page inside a form and answers the page's script callbacks. Initialize
 * builds the page URL from the questionnaire id and an optional regarding target. The page then
 * calls back into the methods marked JavascriptCallbackAttribute to set the app bar, report
 * events, load and save entities, and manage sf_contentversion attachments. The controller sends
 * commands back through handleCommand on one script bridge, which is created when first needed.
 * The saved and dirtyChanged events set EntityId and IsDirty, and runReport needs both. With a
 * Salesforce connection, entity load and save also rewrite the serialized answers: GUID references
 * become external ids on save, and the reverse happens on load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

using MobileCrm.Controllers;
using Renvaren.Controls;
using Renvaren.Common;

using Renvaren.UI;
using MobileCrm.UI.Controllers;
using MobileCrm.Data;
using MobileCrm.Data.WebService.Salesforce;

using System.Data;
using System.IO;
using System.Threading.Tasks;

namespace MobileCrm.UI.Questionnaire
{
    /// <summary>
    /// Uses View, View.Form and IsDirty from WebController, so every callback needs the view to
    /// exist. Each callback answers the page through exactly one of success or failure, and "null"
    /// means there is no payload.
    /// </summary>
    public class NQPController : WebController
    {
        /// <summary>
        /// Created on the first command sent to the page and reused afterwards. It stays null until
        /// View exists and a command is sent.
        /// </summary>
        IJavascriptBridge m_jsBridge;
        /// <summary>
        /// When a target is set, Initialize adds it to the page URL as the regarding parameter.
        /// </summary>
        public Relationship Relationship { get; set; }
        /// <summary>
        /// Set by the page's saved event. runReport only proceeds when this holds a
        /// renvaren_questionnaireanswer reference.
        /// </summary>
        public IReference EntityId { get; set; }

        public override void Initialize(string configuration)
        {
            // The configuration string is the questionnaire id and is appended as it is. For
            // example, "abc" gives ".../NQP/index.html?questionnaireid=abc".
            var pageUrl = WebController.MakeLocalOrContentUrl("/NQP/") + "index.html?questionnaireid=" + configuration;

            if (Relationship?.Target != null)
            {
                // Only the caption is URL-escaped. The entity name and id go in unchanged, and
                // semicolons separate the three parts, as in "&regarding=account;<id>;My%20Name".
                // A null caption becomes an empty third part.
                var regardingCaption = Uri.EscapeDataString(Relationship.Target.PrimaryName ?? string.Empty);
                pageUrl = $"{pageUrl}&regarding={Relationship.Target.EntityName};{Relationship.Target.Id};{regardingCaption}";
            }

            // Base initialization receives the finished URL, so the regarding part must be added
            // before this call.
            base.Initialize(pageUrl);
        }

        public override Renvaren.UI.IView CreateView(Renvaren.UI.IForm form, string name, string label)
        {
            var v = (IWebDocumentView)base.CreateView(form, name, label);

            // Uses OR so the flags already set by the base view are kept, and JavaScript errors on
            // the page are also raised as events.
            v.LoadSettings |= WebDocumentLoadSettings.JavascriptErrorEvent;

            return v;
        }

        internal void TrySave(bool willClose, Action continueWith)
        {
            // The page's handleCommand receives "SaveClose" when the form is about to close and
            // "Save" otherwise. continueWith runs only if the page confirms.
            string commandName = willClose ? "SaveClose" : "Save";
            OnQuestionnaireCommand(commandName, continueWith);
        }

        /// <summary>
        /// Shared by TrySave, the app bar buttons and the Action menu. It sends a command name to
        /// the page and does not wait for the reply.
        /// </summary>
        void OnQuestionnaireCommand(string commandName, Action continueWith = null)
        {
            if (m_jsBridge == null)
            {
                // View must be available here. The bridge is reused by every later command.
                m_jsBridge = View.CreateJavascriptBridge();
            }
            // The command name is placed inside double quotes in the script text. The page's reply
            // arrives later through the callback.
            m_jsBridge.InvokeScriptWithAsyncResult($"handleCommand(\"{commandName}\")", (result, error) =>
            {
                // Only the string "true" counts as success. A boolean, any other text, or a
                // reported error all skip continueWith, and the error value is not examined.
                if (result as string == "true")
                {
                    continueWith?.Invoke();
                }
            });
        }

        /// <summary>
        /// Expects JSON shaped as {title, commands:[{name, label, disabled?}]}. It places the first
        /// enabled Save-prefixed command in the fixed secondary slot and the other enabled commands
        /// in the primary slot.
        /// </summary>
        [JavascriptCallbackAttribute("setQuestionnaireAppBar")]
        internal void SetQuestionnaireAppBar(string data, Action<string> success, Action<string> failure)
        {
            IForm questionnaireForm = View.Form;
            List<ICommand> primaryCommands = new List<ICommand>();
            // If the view has no form, nothing is parsed and the page still gets success.
            if (questionnaireForm != null)
            {
                try
                {
                    using var structure = JsonDocument.Parse(data);

                    var program = structure.RootElement;

                    // GetProperty throws when "title" or "commands" is missing. The catch below
                    // turns that into a failure answer, but a caption set before the error stays
                    // on the form.
                    string caption = program.GetProperty("title").GetString();
                    View.Form.Caption = caption;

                    var commands = program.GetProperty("commands").EnumerateArray();

                    // Used by the Action menu to resend the chosen command's name to the page.
                    Action<string> cmdHandler = (st) => OnQuestionnaireCommand(st);
                    bool savePresent = false;
                    foreach (var elem in commands)
                    {
                        string name = elem.GetProperty("name").GetString();
                        string label = elem.GetProperty("label").GetString();

                        // A localized "Cmd."+name text overrides the label sent by the page.
                        // Without one, the page's label is kept.
                        label = Localization.GetTextOrDefault("Cmd." + name, label);

                        bool disabled = false;
                        if (elem.TryGetProperty("disabled", out var dis))
                        {
                            disabled = dis.GetBoolean();
                        }
                        // Each button captures its own name, so pressing it resends exactly that
                        // command name to the page's handleCommand.
                        var cmd = CommandFactory.Create(this, name, label, (t) => OnQuestionnaireCommand(name));

                        // A disabled Save clears the secondary slot but leaves savePresent false,
                        // so a later Save-prefixed command can still take the slot. For example,
                        // with [Save(disabled), SaveClose, Delete], SaveClose becomes secondary
                        // and Delete is the only primary command. Save-prefixed commands after the
                        // first placed one go to the primary list.
                        if (!savePresent && name.StartsWith("Save"))
                        {
                            //Location of Save is fixed
                            questionnaireForm.SecondaryCommand = disabled ? null : cmd;
                            if (!disabled)
                            {
                                savePresent = true;
                            }
                        }
                        else
                        {
                            // Disabled commands are left out rather than shown disabled.
                            if (!disabled)
                            {
                                primaryCommands.Add(cmd);
                            }
                        }
                    }

                    // With two or more commands, one "Action" button opens a message box that
                    // lists their labels. The chosen index maps back into primaryCommands, whose
                    // order matches the label array.
                    if (primaryCommands.Count > 1)
                    {
                        var cmd = CommandFactory.Create<NQPController>(this, "Action", t =>
                        {
                            questionnaireForm.MessageBox(
                                (res) => { cmdHandler(primaryCommands[res].Name); },
                                Localization.Get("Cmd.Action"),
                                false, Localization.Get("Cmd.Cancel"), primaryCommands.Select(cmd => cmd.Label).ToArray());
                        });

                        questionnaireForm.PrimaryCommand = cmd;
                    }
                    else if (primaryCommands.Count == 1)
                    {
                        // A single command is placed directly, with no menu.
                        questionnaireForm.PrimaryCommand = primaryCommands[0];
                    }
                    else
                    {
                        // Clears any primary command left from an earlier call.
                        questionnaireForm.PrimaryCommand = null;
                    }
                }
                catch (Exception ex)
                {
                    // Any parse error or missing property ends the method here, so success is not
                    // also sent.
                    failure($"Adding questionnaire commands failed: {ex.Message}");
                    return;
                }
            }
            success("null");
        }

        [JavascriptCallbackAttribute("getOpenAIApiKey")]
        internal void GetOpenAiApiKey(string data, Action<string> success, Action<string> failure)
        {
            // A null setting becomes an empty string, and the value is sent to the page as a JSON
            // string.
            var apiKey = Configuration.Instance.Settings.ProtectedSettings.ProjectSecrets.OpenAIApiKey ?? string.Empty;
            success(Json.Stringify(apiKey));
        }

        [JavascriptCallbackAttribute("isConnectedToSalesforce")]
        internal void IsConnectedToSalesforce(string data, Action<string> success, Action<string> failure)
        {
            // Answers with the connection flag as a JSON boolean.
            success(Json.Stringify(Configuration.Instance.Settings.IsConnectedToSalesforce));
        }

        /// <summary>
        /// Expects JSON {name, data?}. Because the method is async, success or failure may be sent
        /// after awaited loads finish. Exceptions raised after an await are still caught by the try
        /// below.
        /// </summary>
        [JavascriptCallbackAttribute("handleEvent")]
        internal async void HandleEvent(string data, Action<string> success, Action<string> failure)
        {
            var questionnaireForm = View.Form;

            try
            {
                using var structure = JsonDocument.Parse(data);

                var program = structure.RootElement;

                string name = program.GetProperty("name").GetString();

                switch (name)
                {
                    // Records the saved answer as a renvaren_questionnaireanswer reference. A
                    // missing or non-GUID id leaves EntityId as it was.
                    case "saved":
                        {
                            if (program.TryGetProperty("data", out var idData) &&
                                idData.TryGetProperty("savedQuestionnaireId", out var idPart))
                            {
                                var questionnaireId = idPart.GetString();
                                if (questionnaireId != null && Guid.TryParse(questionnaireId, out var savedId))
                                {
                                    EntityId = new Reference(savedId, "renvaren_questionnaireanswer");
                                }
                            }
                            break;
                        }
                    // Closes the hosting form when there is one. Without a form the event is only
                    // acknowledged.
                    case "closeForm":
                        {
                            if (questionnaireForm != null)
                            {
                                questionnaireForm.Close();
                            }
                            break;
                        }
                    case "runReport":
                        {
                            Questionnaire questionnaire;

                            // A report needs a saved answer with no unsaved edits. In any other
                            // case the user is told to save, and the break still leads to
                            // success("null").
                            if (this.EntityId != null && this.EntityId.EntityName == "renvaren_questionnaireanswer" && !IsDirty)
                            {
                                questionnaire = await QuestionController.LoadQuestionnaire(this.EntityId, false);
                            }
                            else
                            {
                                View.Form.SayText(Localization.GetTextOrDefault("Alert.SaveNQPBeforeRunningReport", "Please save the questionnaire before running the report."));
                                break;
                            }

                            // Thrown exceptions reach the catch below and are sent to the page as
                            // failure.
                            if (questionnaire == null)
                            {
                                throw new Exception(Localization.GetTextOrDefault("Err.CannotLoadQuestionnaireForReport", "Cannot run the report. The Questionnaire was not found. Try to save it first."));
                            }


                            //template is required
                            await QuestionController.LoadQuestionnaireTemplate(questionnaire);

                            // The template must be a Questionnaire with FeatureVersion 1000 or
                            // higher. Anything else, including a null template, fails the report.
                            var qTemplate = questionnaire.TemplateEntity as Questionnaire;
                            if (qTemplate != null && qTemplate.FeatureVersion >= 1000)
                            {
                                //when called from NQP, questionTemplates should not be assigned to questions, however we need this
                                //to be able to determine which form to use for view
                                if (NQPTemplateDeserializer.DeserializeNQPTemplateForReport(qTemplate))
                                {
                                    // Templates are assigned to questions only when the report
                                    // deserializer returns true. Otherwise the report runs without
                                    // that assignment.
                                    Questionnaire.AssignTemplatesToQuestions(questionnaire, qTemplate);
                                }
                            }
                            else
                            {
                                throw new Exception(Localization.GetTextOrDefault("Err.CannotLoadTemplateForReport", "Cannot run the report. The Questionnaire Template was not found."));
                            }

                            // The format string itself starts with an underscore, so the name has
                            // two underscores between PrimaryName and the timestamp.
                            var questionnaireName = questionnaire.PrimaryName + "_" + DateTime.Now.ToString("_yyyyMMdd_HHmmss");
                            // The report covers this one questionnaire and opens modally over the
                            // form without running automatically.
                            var qrc = new QuestionnaireReportController(new List<Questionnaire> { questionnaire }, null, questionnaireName);
                            qrc.AutoRun = false;
                            qrc.ShowModal(View.Form);
                            break;
                        }
                    case "viewReport":
                        {
                            // Accepted and answered with success, with no other action.
                            break;
                        }
                    case "dirtyChanged":
                        // Copies the page's dirty flag into the base IsDirty, which runReport
                        // checks.
                        if (program.TryGetProperty("data", out var data2) &&
                            data2.TryGetProperty("isDirty", out var dirty))
                        {
                            bool isDirty = dirty.GetBoolean();
                            this.IsDirty = isDirty;
                        }
                        break;
                    // Unknown event names are acknowledged with success and have no effect.
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Parse errors, missing name properties and report errors all end up here.
                failure($"Handling of event failed: {ex.Message}");
                return;
            }
            success("null");
        }

        [JavascriptCallbackAttribute("entityload")]
        internal void NqpEntityLoad(string jsonData, Action<string> success, Action<string> failure)
        {
            // Without a Salesforce connection the hook stays null and entities are exported
            // unchanged.
            Action<DynamicEntity> postProcessEntity = null;
            if (Configuration.Instance.Settings.IsConnectedToSalesforce)
            {
                postProcessEntity = (entity) =>
                {
                    // Only questionnaire storage entities carry serialized answers that need
                    // external ids turned back into GUIDs.
                    if (SalesforceSchema.IsQuestionnaireStorageEntity(entity.EntityName))
                    {
                        ConvertSalesforceIdsToRenvarenGuidsInEntity(entity);
                    }
                };
            }

            // ExportToJSON runs the query in jsonData, applies the hook to each entity, and
            // answers through success or failure.
            DynamicEntity.ExportToJSON(jsonData, success, failure, postProcessEntity);
        }

        [JavascriptCallbackAttribute("entitysave")]
        internal void NqpEntitySave(string jsonData, Action<string> success, Action<string> failure)
        {
            // Two hooks are used. processEntity rewrites answers before the save, and
            // postProcessEntity builds the answer after it. Both stay null without a Salesforce
            // connection.
            Action<DynamicEntity> processEntity = null;
            Action<(DynamicEntity entity, string entityType, Action<string> success, Action<string> failure)> postProcessEntity = null;

            if (Configuration.Instance.Settings.IsConnectedToSalesforce)
            {
                processEntity = (entity) =>
                {
                    if (SalesforceSchema.IsQuestionnaireStorageEntity(entity.EntityName))
                    {
                        ProcessLocalGuidsForQuestionnaireEntity(entity);
                    }
                };

                postProcessEntity = (args) =>
                {
                    // The hook receives the success and failure callbacks and answers the page
                    // itself, so a content version can finish its relationship updates first.
                    ProcessEntitySaveResult(jsonData, args.entity, args.entityType, args.success, args.failure);
                };
            }

            DynamicEntity.CreateFromJSON(jsonData, success, failure, processEntity, postProcessEntity);
        }

        /// <summary>
        /// For a sf_contentversion whose save payload names a parent, it updates the parent
        /// relationships before answering. Every other entity is answered at once with its
        /// serialized JSON.
        /// </summary>
        static void ProcessEntitySaveResult(string jsonData, DynamicEntity entity, string entityType, Action<string> success,
            Action<string> failure)
        {
            try
            {
                if (entity.EntityName == "sf_contentversion")
                {
                    var cvModel = Metadata.Models.GetAttachmentModel("sf_contentversion", true);
                    var contentVersionParentRef = ExtractContentVersionParentRef(jsonData);
                    // Without a parent reference the content version is answered like any other
                    // entity.
                    if (contentVersionParentRef != null)
                    {
                        cvModel.UpdateRelationshipsAfterSaveAsync(
                            new List<DynamicEntity> { entity },
                            contentVersionParentRef,
                            () => success(DynamicEntityJsonSerializer.SerializeToJSON(entity, entityType)),
                            (ex) => failure(ex.GetExtendedMessage()),
                            (_) => null);
                        // Returning here keeps success from being sent twice. The answer comes
                        // from the relationship update's callbacks.
                        return;
                    }
                }
                success(DynamicEntityJsonSerializer.SerializeToJSON(entity, entityType));
            }
            catch (Exception ex)
            {
                failure(ex.GetExtendedMessage());
            }
        }

        // Extracts the `_contentVersionParentRef` reference from the NQP save JSON so
        // ProcessEntitySaveResult can identify the parent. Returns null when the
        // payload doesn't carry one.
        static IReference ExtractContentVersionParentRef(string jsonData)
        {
            // Parses the whole save payload again. The payload must have the shape {"properties":
            // {"_contentVersionParentRef": {...}}}, and any other shape gives null.
            var root = JsonFactory.ParseAsDictionary(jsonData);
            if (root.TryGetValue("properties", out var propsObj) &&
                propsObj is IDictionary<string, object> properties &&
                properties.TryGetValue("_contentVersionParentRef", out var parentObj) &&
                parentObj is IDictionary<string, object> parentDict)
            {
                return ReferenceJsonSerializer.DeserializeFromJsonObject(parentDict);
            }
            return null;
        }

        static void ProcessLocalGuidsForQuestionnaireEntity(DynamicEntity entity)
        {
            TransformSerializedAnswers(entity, (parsedJson, idMapper) =>
            {
                var localGuids = new HashSet<string>();
                bool changed = CollectLocalGuidsFromJson(parsedJson, idMapper, localGuids);
                if (localGuids.Count > 0)
                {
                    // Replaces any earlier "@localGuids" value. The set removes duplicates, and
                    // its iteration order decides the order of the comma-separated list.
                    parsedJson["@localGuids"] = string.Join(",", localGuids);
                }
                // The answers are rewritten even when no value changed but unmapped GUIDs were
                // found, so the list is still stored.
                return changed || localGuids.Count > 0;
            }, $"Failed to process @localGuids for {entity.EntityName} ({entity.Id})");
        }

        static void ConvertSalesforceIdsToRenvarenGuidsInEntity(DynamicEntity entity)
        {
            TransformSerializedAnswers(entity, (parsedJson, idMapper) =>
            {
                bool changed = ConvertSalesforceIdsToRenvarenGuids(parsedJson, idMapper);
                if (parsedJson.ContainsKey("@localGuids"))
                {
                    parsedJson.Remove("@localGuids");
                    changed = true;
                }
                return changed;
            }, $"Failed to convert Salesforce IDs to Renvaren GUIDs for {entity.EntityName} ({entity.Id})");
        }

        /// <summary>
        /// Shared pipeline for both directions. It reads renvaren_serializedanswers, decompresses
        /// when needed, parses, transforms, stringifies, recompresses if the input was compressed,
        /// and writes the result back. An empty field or a false result from the transform leaves
        /// the entity untouched. Errors are logged with errorContext and are not rethrown.
        /// </summary>
        static void TransformSerializedAnswers(DynamicEntity entity, Func<IDictionary<string, object>, IdMapper, bool> transform, string errorContext)
        {
            try
            {
                string serializedAnswers = entity.TryGetValue<string>("renvaren_serializedanswers");
                if (string.IsNullOrEmpty(serializedAnswers))
                {
                    return;
                }

                bool wasCompressed = false;
                if (QuestionnairePacker.IsCompressedString(serializedAnswers))
                {
                    serializedAnswers = QuestionnairePacker.DecompressString(serializedAnswers);
                    wasCompressed = true;
                }

                IdMapper idMapper = null;
                try
                {
                    // The mapper is released in finally. The null check covers the case where
                    // GetInstance throws before assigning it.
                    IdMapper.GetInstance(ref idMapper);

                    var parsedJson = JsonFactory.ParseAsDictionary(serializedAnswers);
                    // A false result means nothing changed, so the stored text, including its
                    // compression, stays exactly as loaded.
                    if (!transform(parsedJson, idMapper))
                    {
                        return;
                    }

                    var sb = new System.Text.StringBuilder();
                    JsonFactory.StringifyDictionary(sb, parsedJson, new StringifyOptions(true, true, false));
                    serializedAnswers = sb.ToString();

                    if (wasCompressed)
                    {
                        // Keeps the stored form the same as before, so compressed answers stay
                        // compressed.
                        serializedAnswers = QuestionnairePacker.CompressString(serializedAnswers);
                    }

                    // This assignment is the last step, so an error anywhere earlier leaves the
                    // original field value in place.
                    entity["renvaren_serializedanswers"] = serializedAnswers;
                }
                finally
                {
                    idMapper?.ReleaseInstance();
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(new Exception($"{errorContext}: {ex.Message}", ex));
            }
        }

        /// <summary>
        /// Walks the answer tree recursively and returns true if any value was rewritten. A value
        /// counts as a reference when its second ';'-separated segment parses as a GUID. Strings
        /// directly inside arrays are not checked, only dictionary items.
        /// </summary>
        static bool CollectLocalGuidsFromJson(IDictionary<string, object> jsonObj, IdMapper idMapper, HashSet<string> localGuids)
        {
            if (jsonObj == null)
            {
                return false;
            }

            bool changed = false;
            // Iterates over a snapshot because matching values are assigned back into jsonObj
            // during the loop.
            var keysToCheck = jsonObj.ToList();

            foreach (var kvp in keysToCheck)
            {
                // Skips the marker key so its comma list is never treated as a reference.
                if (kvp.Key == "@localGuids")
                {
                    continue;
                }

                if (kvp.Value is IDictionary<string, object> nestedDict)
                {
                    // A dictionary with a "v" string is checked here and then walked again below.
                    // That second pass finds the same unmapped GUID once more, and the HashSet
                    // keeps only one copy.
                    if (nestedDict.TryGetValue("v", out var value) && value is string strValue)
                    {
                        var parts = strValue.Split(';');
                        // For example, "account;<guid>" splits into two parts and qualifies, while
                        // a value without ';' gives one part and is skipped.
                        if (parts.Length >= 2 && Guid.TryParse(parts[1], out var guidValue))
                        {
                            var externalId = idMapper.FindExternalId(guidValue);
                            if (!string.IsNullOrEmpty(externalId))
                            {
                                parts[1] = externalId;
                                nestedDict["v"] = string.Join(";", parts);
                                changed = true;
                            }
                            else
                            {
                                // An unmapped GUID stays in the value and is only added to the
                                // set.
                                localGuids.Add(parts[1]);
                            }
                        }
                    }
                    if (CollectLocalGuidsFromJson(nestedDict, idMapper, localGuids))
                    {
                        changed = true;
                    }
                }
                else if (kvp.Value is string strVal)
                {
                    var parts = strVal.Split(';');
                    if (parts.Length >= 2 && Guid.TryParse(parts[1], out var guidValue))
                    {
                        var externalId = idMapper.FindExternalId(guidValue);
                        if (!string.IsNullOrEmpty(externalId))
                        {
                            parts[1] = externalId;
                            jsonObj[kvp.Key] = string.Join(";", parts);
                            changed = true;
                        }
                        else
                        {
                            localGuids.Add(parts[1]);
                        }
                    }
                }
                else if (kvp.Value is object[] nestedArray)
                {
                    foreach (var item in nestedArray)
                    {
                        if (item is IDictionary<string, object> nestedObj && CollectLocalGuidsFromJson(nestedObj, idMapper, localGuids))
                        {
                            changed = true;
                        }
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Reverses CollectLocalGuidsFromJson for values whose second segment looks like a
        /// Salesforce id. The value is joined with commas plus a trailing comma and passed to
        /// ToRenvarenReferenceText. For example, "contact;003X;Name" is sent as
        /// "contact,003X,Name,", and a reply of "contact,&lt;guid&gt;,Name," is trimmed and stored
        /// as "contact;&lt;guid&gt;;Name".
        /// </summary>
        static bool ConvertSalesforceIdsToRenvarenGuids(IDictionary<string, object> jsonObj, IdMapper idMapper)
        {
            if (jsonObj == null)
            {
                return false;
            }

            bool changed = false;
            // Uses a snapshot so values can be replaced while iterating.
            var keysToCheck = jsonObj.ToList();

            // The trailing comma matches the comma-separated reference text form expected by
            // ToRenvarenReferenceText. It is trimmed again after the conversion.
            const string referenceCacheSuffix = ",";

            foreach (var kvp in keysToCheck)
            {
                if (kvp.Key == "@localGuids")
                {
                    continue;
                }

                if (kvp.Value is IDictionary<string, object> nestedDict)
                {
                    if (nestedDict.TryGetValue("v", out var value) && value is string strValue)
                    {
                        var parts = strValue.Split(';');
                        if (parts.Length >= 2)
                        {
                            var referenceGuid = parts[1];
                            if (!string.IsNullOrEmpty(referenceGuid) && SalesforcePropertyMetadata.IsValueSalesforceId(referenceGuid))
                            {
                                var renvarenValue = string.Join(",", parts) + referenceCacheSuffix;
                                var renvarenReferenceText = LookupQuestionSyncProcessor.ToRenvarenReferenceText(renvarenValue, idMapper);
                                // An empty reply, or one identical to the input, means no mapping
                                // was found and the value is left unchanged.
                                if (!string.IsNullOrEmpty(renvarenReferenceText) && renvarenReferenceText != renvarenValue)
                                {
                                    var renvarenParts = renvarenReferenceText.TrimEnd(',').Split(',');
                                    // A converted value needs at least a type and an id after
                                    // splitting. Otherwise the original is kept.
                                    if (renvarenParts.Length >= 2)
                                    {
                                        nestedDict["v"] = string.Join(";", renvarenParts);
                                        changed = true;
                                    }
                                }
                            }
                        }
                    }
                    // Nested objects are walked after their "v" value, so deeper references are
                    // converted too.
                    if (ConvertSalesforceIdsToRenvarenGuids(nestedDict, idMapper))
                    {
                        changed = true;
                    }
                }
                else if (kvp.Value is string strVal)
                {
                    var parts = strVal.Split(';');
                    if (parts.Length >= 2)
                    {
                        var referenceGuid = parts[1];
                        if (!string.IsNullOrEmpty(referenceGuid) && SalesforcePropertyMetadata.IsValueSalesforceId(referenceGuid))
                        {
                            var renvarenValue = string.Join(",", parts) + referenceCacheSuffix;
                            var renvarenReferenceText = LookupQuestionSyncProcessor.ToRenvarenReferenceText(renvarenValue, idMapper);
                            if (!string.IsNullOrEmpty(renvarenReferenceText) && renvarenReferenceText != renvarenValue)
                            {
                                var renvarenParts = renvarenReferenceText.TrimEnd(',').Split(',');
                                if (renvarenParts.Length >= 2)
                                {
                                    jsonObj[kvp.Key] = string.Join(";", renvarenParts);
                                    changed = true;
                                }
                            }
                        }
                    }
                }
                else if (kvp.Value is object[] nestedArray)
                {
                    // Only dictionary items in arrays are walked. Plain strings in arrays are not
                    // converted.
                    foreach (var item in nestedArray)
                    {
                        if (item is IDictionary<string, object> nestedObj && ConvertSalesforceIdsToRenvarenGuids(nestedObj, idMapper))
                        {
                            changed = true;
                        }
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Expects JSON {parentEntityName, parentId} and answers with the parent's content versions
        /// as an entity query. Each version's filetype is set from its file extension where a MIME
        /// type is known.
        /// </summary>
        [JavascriptCallbackAttribute("loadContentVersions")]
        internal async void LoadContentVersions(string jsonData, Action<string> success, Action<string> failure)
        {
            var attModel = Metadata.Models.GetAttachmentModel("sf_contentversion", false);
            if (attModel == null)
            {
                // When no sf_contentversion attachment model exists, the page gets an empty list
                // instead of an error.
                success(DynamicEntityJsonSerializer.SerializeEntityQuery(new List<DynamicEntity>(), "DynamicEntities", false));
                return;
            }

            try
            {
                string parentEntityName;
                string parentIdStr;
                using (var doc = JsonDocument.Parse(jsonData))
                {
                    var root = doc.RootElement;
                    if (!root.TryGetProperty("parentEntityName", out var peEl))
                    {
                        failure("loadContentVersions: missing parentEntityName");
                        return;
                    }
                    parentEntityName = peEl.GetString();
                    // parentId may be missing at this point. A null or malformed value then fails
                    // the GUID check below.
                    parentIdStr = root.TryGetProperty("parentId", out var pidEl) ? pidEl.GetString() : null;
                }

                if (!Guid.TryParse(parentIdStr, out var parentGuid))
                {
                    failure($"loadContentVersions: missing or invalid parentId '{parentIdStr}' for parentEntityName '{parentEntityName}'");
                    return;
                }

                var parentRef = new Reference(parentGuid, parentEntityName);

                // Turns the callback-based load into an awaitable task. An error passed to the
                // callback is rethrown by the await and reaches the catch.
                var tcs = new TaskCompletionSource<List<DynamicEntity>>();
                attModel.LoadAttachmentEntitiesAsync(
                    online: Configuration.Instance.IsOnline,
                    parentReference: parentRef,
                    completedCallback: (entities, ex) =>
                    {
                        if (ex != null) tcs.TrySetException(ex);
                        else            tcs.TrySetResult(entities);
                    },
                    showWait: _ => null);

                var entities = await tcs.Task;

                if (entities != null)
                {
                    foreach (var entity in entities)
                    {
                        var fileExt = entity.TryGetValue<string>("fileextension");
                        if (!string.IsNullOrEmpty(fileExt))
                        {
                            // The extension gets a leading dot, so "pdf" is looked up as ".pdf".
                            // When no type is found, filetype keeps its loaded value.
                            var mimeType = Renvaren.UI.MimeTypeResolver.TryGetMimeType("." + fileExt, null);
                            if (!string.IsNullOrEmpty(mimeType))
                            {
                                entity.TrySetValue("filetype", mimeType);
                            }
                        }
                    }
                }

                // A null result from the load is sent as an empty list.
                var serialized = DynamicEntityJsonSerializer.SerializeEntityQuery(entities ?? new List<DynamicEntity>(), "DynamicEntities", false);
                success(serialized);
            }
            catch (Exception ex)
            {
                failure(ex.GetExtendedMessage());
            }
        }

        /// <summary>
        /// Expects JSON {id, versiondata?, title?, pathonclient?, filetype?}. It loads the content
        /// version, applies the changes to the loaded row or to a new version the model creates,
        /// and saves every row in the collection. Missing fields are passed on as null.
        /// </summary>
        [JavascriptCallbackAttribute("updateContentVersionBody")]
        internal async void UpdateContentVersionBody(string jsonData, Action<string> success, Action<string> failure)
        {
            try
            {
                var attModel = Metadata.Models.GetAttachmentModel("sf_contentversion", true);

                using (var doc = JsonDocument.Parse(jsonData))
                {
                    var root = doc.RootElement;
                    Guid cvId;
                    // A missing or non-GUID id is answered with failure before anything is loaded.
                    if (!root.TryGetProperty("id", out var idEl) || !Guid.TryParse(idEl.GetString(), out cvId))
                    {
                        failure("updateContentVersionBody: missing or invalid id");
                        return;
                    }

                    string versionData = root.TryGetProperty("versiondata", out var vdEl) ? vdEl.GetString() : null;
                    string title = root.TryGetProperty("title", out var titEl) ? titEl.GetString() : null;
                    string pathOnClient = root.TryGetProperty("pathonclient", out var poEl) ? poEl.GetString() : null;
                    string fileType = root.TryGetProperty("filetype", out var ftEl) ? ftEl.GetString() : null;

                    var config = Configuration.Instance;

                    // Step 1 — read the current version
                    var current = await DynamicRepository.LoadInstanceAsync(
                        config.IsOnline, "sf_contentversion", typeof(DynamicEntity), cvId);
                    if (current == null)
                        throw new InvalidOperationException($"ContentVersion '{cvId}' not found.");

                    // Step 3 saves every entity in this collection, so whatever the model adds to
                    // it is persisted together with the current row.
                    var dic = new DynamicEntityCollection { current };

                    // Step 2 — apply modifications onto a draft
                    DynamicEntity draft;
                    // The attachment model decides whether an edit needs a new version or can
                    // update the loaded row in place.
                    if (attModel.IsNewVersionNeededForSave(current))
                    {
                        draft = attModel.CreateNewVersionInCollection(dic, current.Id);
                    }
                    else
                    {
                        draft = current;
                    }

                    draft.TrySetValue("title", title);
                    draft.TrySetValue("pathonclient", pathOnClient);
                    draft.TrySetValue("filetype", fileType);

                    // An empty body, or one equal to the marker string stored below, is skipped.
                    // This way a marker sent back by the page does not overwrite the existing
                    // body.
                    if (!string.IsNullOrEmpty(versionData) && versionData != "UkVTQ082NA==")
                    {
                        // The body goes to a file only when offline and when the database blob
                        // store is not used. Otherwise the base64 text stays in the field.
                        bool storeBinaryInFile = !config.Settings.UseDatabaseBlobStore && !config.IsOnline;
                        if (storeBinaryInFile)
                        {
                            // The decoded bytes are written to a blob file keyed by entity name
                            // and the draft's id. The field itself then holds only the marker
                            // string.
                            using (Stream s = BlobStore.OpenCreate(config, "sf_contentversion", draft.Id))
                            {
                                byte[] binary = Convert.FromBase64String(versionData);
                                s.Write(binary, 0, binary.Length);
                                draft.TrySetValue("versiondata", "AAAA");          
                                draft.TrySetValue("versiondata", "UkVTQ082NA==");
                            }
                        }
                        else
                        {
                            // Stores the base64 text as received.
                            draft.TrySetValue("versiondata", versionData);
                        }
                    }

                    // Step 3 — persist the dictionary (new and/or updated rows)
                    await Task.WhenAll(dic.Select(SaveInstanceAsync));

                    // Sent only after every save task finishes. A failed save rethrows through the
                    // await into the catch.
                    success("null");
                }
            }
            catch (Exception ex)
            {
                failure(ex.GetExtendedMessage());
            }
        }

        /// <summary>
        /// Expects JSON {ids:[guid,...]}. A missing or empty list is acknowledged without any work.
        /// A malformed list throws and is answered with failure.
        /// </summary>
        [JavascriptCallbackAttribute("deleteAttachments")]
        internal async void DeleteAttachments(string jsonData, Action<string> success, Action<string> failure)
        {
            try
            {
                using (var doc = JsonDocument.Parse(jsonData))
                {
                    var root = doc.RootElement;
                    List<Guid> ids = root.TryGetProperty("ids", out var idsEl)
                        ? System.Text.Json.JsonSerializer.Deserialize<List<Guid>>(idsEl.GetRawText())
                        : null;

                    if (ids == null || ids.Count == 0)
                    {
                        success("null");
                        return;
                    }

                    // Ids that do not resolve to a stored entity are dropped, so when none
                    // resolve, the delete call is skipped.
                    var toDelete = await ResolveEntitiesToDeleteAsync(ids);

                    if (toDelete.Count > 0)
                    {
                        // Deletes through SaveMultiple with an empty update list.
                        await SaveMultipleAsync(new List<DynamicEntity>(), toDelete);
                    }

                    success("null");
                }
            }
            catch (Exception ex)
            {
                failure(ex.GetExtendedMessage());
            }
        }

        /// <summary>
        /// With Salesforce, the ids are content versions. Each one is loaded, its distinct
        /// contentdocumentid values are collected, and those documents are returned for deletion.
        /// For example, two versions of one document give a single document. Otherwise the ids are
        /// loaded as entities of the default attachment model. Ids that do not load are skipped in
        /// both cases.
        /// </summary>
        private static async Task<List<DynamicEntity>> ResolveEntitiesToDeleteAsync(List<Guid> ids)
        {
            var config = Configuration.Instance;
            if (config.Settings.IsConnectedToSalesforce)
            {
                var contentVersions = await Task.WhenAll(ids.Select(id =>
                    DynamicRepository.LoadInstanceAsync(
                        config.IsOnline, "sf_contentversion", typeof(DynamicEntity), id)));
                // A version that failed to load, or has no document reference, gives a null Guid?,
                // and OfType<Guid> drops it.
                var documentIds = contentVersions
                    .Select(cv => cv?.TryGetValue<IReference>("contentdocumentid")?.Id)
                    .OfType<Guid>()
                    .Distinct();
                var contentDocuments = await Task.WhenAll(documentIds.Select(cdId =>
                    DynamicRepository.LoadInstanceAsync(
                        config.IsOnline, "sf_contentdocument", typeof(DynamicEntity), cdId)));
                return contentDocuments.Where(cd => cd != null).ToList();
            }
            else
            {
                var attModel = Metadata.Models.GetAttachmentModel(null, true);
                var entities = await Task.WhenAll(ids.Select(id =>
                    DynamicRepository.LoadInstanceAsync(
                        config.IsOnline, attModel.EntityName, typeof(DynamicEntity), id)));
                return entities.Where(e => e != null).ToList();
            }
        }

        /// <summary>
        /// Turns the callback-based SaveMultiple into a task that faults when the callback reports
        /// an exception.
        /// </summary>
        private static Task SaveMultipleAsync(List<DynamicEntity> toUpdate, List<DynamicEntity> toDelete)
        {
            var tcs = new TaskCompletionSource<bool>();
            DynamicRepository.SaveMultiple(
                Configuration.Instance.IsOnline,
                toUpdate,
                toDelete,
                ex => { if (ex != null) tcs.TrySetException(ex); else tcs.TrySetResult(true); });
            return tcs.Task;
        }

        /// <summary>
        /// Same wrapping for a single entity, so UpdateContentVersionBody can await several saves
        /// with Task.WhenAll.
        /// </summary>
        private static Task SaveInstanceAsync(DynamicEntity entity)
        {
            var tcs = new TaskCompletionSource<bool>();
            DynamicRepository.SaveInstance(entity,
                ex => { if (ex != null) tcs.TrySetException(ex); else tcs.TrySetResult(true); });
            return tcs.Task;
        }
    }

}
