/*
 * Handles visual inspection questions of a questionnaire: a click on a question's item opens a
 * photo form or a holographic scene, or offers edit and delete for existing data. When a scene
 * opens, this controller is handed to it and answers its callbacks. LoadScene and SaveScene read
 * and write the selected question's value as a JSON list of group positions, plus a scene image
 * and a spatial anchor note. m_selectedQuestion is set by RunVisualQuestion and must be set before
 * those callbacks run. Nested wrappers expose question groups as holograms and each question as a
 * typed cell whose string value is parsed back into the question.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Online;
using Renvaren.Common;
using Renvaren.UI;

namespace MobileCrm.UI.Questionnaire
{
    internal class VisualInspectionsController : IHologramController
    {
        QuestionController m_ctrl;
        /// <summary>
        /// Question whose scene or form is open; RunVisualQuestion sets it and LoadScene, SaveScene
        /// and FindAttachment read it, so scene callbacks depend on it having been set first.
        /// </summary>
        Question m_selectedQuestion;
        IForm m_form;
        /// <summary>
        /// Open inspection form, or null; a Close handler added in ShowVisualInspectionForm resets
        /// it to null.
        /// </summary>
        private VisualInspectionsForm m_visualInspectionForm;
        /// <summary>
        /// Scene service obtained in RunVisualQuestion; Clear disposes it, while SaveScene and
        /// Close3D deactivate it.
        /// </summary>
        private IHolographicScene m_holoScene;

        public VisualInspectionsController(IForm form, QuestionController ctrl)
        {
            this.m_ctrl = ctrl;
            this.m_form = form;
        }


        /// <summary>
        /// Disposes the scene service and drops the reference; does nothing when no scene was
        /// obtained.
        /// </summary>
        public void Clear()
        {
            if (this.m_holoScene != null)
            {
                this.m_holoScene.Dispose();
                this.m_holoScene = null;
            }
        }
        /// <summary>
        /// Chooses what a click on a visual question does: read-only items with data are only
        /// reopened, editable empty items offer the capture actions the question allows, and
        /// editable items with data offer edit or delete.
        /// </summary>
        internal void OnItemClick(Question imageQuestion, IDetailItem dvItem)
        {
            // Disabled items and completed questionnaires are treated as read-only; empty
            // read-only items do nothing.
            if (!dvItem.IsEnabled || m_ctrl.Questionnaire.IsCompleted)
            {
                if (!QuestionController.IsItemEmpty(dvItem))
                {
                    // Whether a spatial anchor note exists decides the mode: with one the
                    // holographic scene reopens, without one the default action opens the
                    // inspection form.
                    var model = FindQuestionNote(GetVisualQuestionAnchorNoteName(imageQuestion), imageQuestion);
                    RunVisualQuestion(imageQuestion, dvItem, model != null ? DocumentAction.TagHolographicScene : default(DocumentAction), model);
                }
            }
            else
            {
                if (imageQuestion.Value == null && QuestionController.IsItemEmpty(dvItem))
                {
                    // AllowedDocActions is a bit mask; for example CapturePhoto|SelectPhoto yields
                    // two entries and a choice box, a single flag runs its action directly, and no
                    // flags do nothing.
                    int allowed = imageQuestion.AllowedDocActions;
                    var actions = new List<KeyValuePair<DocumentAction, string>>();

                    if ((allowed & (int)DocumentAction.CapturePhoto) != 0)
                    {
                        actions.Add(new KeyValuePair<DocumentAction, string>(DocumentAction.CapturePhoto, "Cmd.CapturePhoto"));
                    }
                    if ((allowed & (int)DocumentAction.SelectPhoto) != 0)
                    {
                        actions.Add(new KeyValuePair<DocumentAction, string>(DocumentAction.SelectPhoto, "Cmd.SelectPhoto"));
                    }
                    // The holographic option is listed only when the device also reports
                    // holographic capability.
                    if ((allowed & (int)DocumentAction.TagHolographicScene) != 0 && Platform.HasCapability(DeviceCapability.Holographic))
                    {
                        actions.Add(new KeyValuePair<DocumentAction, string>(DocumentAction.TagHolographicScene, "Cmd.TagHolographicScene"));
                    }
                    if (actions.Count > 1)
                    {
                        // The chosen index x selects the entry of actions, because the button
                        // texts are built from that list in the same order.
                        m_form.MessageBox(x => RunVisualQuestion(imageQuestion, dvItem, actions[x].Key), "Cmd.Action", "Cmd.Cancel", actions.Select(a => a.Value).ToArray());
                    }
                    else if (actions.Count == 1)
                    {
                        RunVisualQuestion(imageQuestion, dvItem, actions[0].Key);
                    }
                }
                else
                {
                    m_form.MessageBox(x =>
                    {
                        // Indexes follow the option order Cmd.Edit, Cmd.Delete, so 1 is Delete and
                        // every other index reaches the Edit branch.
                        if (x == 1)
                        {
                            //Delete
                            DeleteQuestionData(imageQuestion, dvItem);
                        }
                        else
                        {
                            //Edit
                            var model = FindQuestionNote(GetVisualQuestionAnchorNoteName(imageQuestion),imageQuestion);
                            RunVisualQuestion(imageQuestion, dvItem, model != null ? DocumentAction.TagHolographicScene : default(DocumentAction), model);
                        }
                    }, "Cmd.Action", "Cmd.Cancel", "Cmd.Edit", "Cmd.Delete");
                }
            }
        }

        internal void CloseDetailViewPopup()
        {
            if (m_visualInspectionForm != null)
                m_visualInspectionForm.CloseDetailViewPopup();
        }

        /// <summary>
        /// Returns the first child in the attachment model's parent relationship whose display-name
        /// property equals name, or null when none matches or the collection is null.
        /// </summary>
        private DynamicEntity FindQuestionNote(string name, Question imageQuestion)
        {
            var q = this.m_ctrl.Questionnaire;
            var am = imageQuestion.AttachmentModel;
            var entities = q.GetChildrenCollection(am.ParentRelationship);
            if (entities != null)
            {
                return entities.FirstOrDefault(x => x.TryGetValue<string>(am.DisplayName) == name);
            }

            return null;
        }


        /// <summary>
        /// Opens the question in either the holographic scene or the inspection form; defAction is
        /// a flag set, and only its TagHolographicScene bit decides the branch.
        /// </summary>
        private void RunVisualQuestion(Question visualQuestion, IDetailItem dvItem, DocumentAction defAction, DynamicEntity spatialAnchorNote = null)
        {
            // Stored before any branch so that the scene callbacks LoadScene and SaveScene work on
            // this question.
            m_selectedQuestion = visualQuestion;

            if ((defAction & DocumentAction.TagHolographicScene) != 0)
            {
                // When no scene service is registered, nothing opens, because the form branches
                // below are alternatives to this one.
                m_holoScene = Platform.GetService<IHolographicScene>();
                if (m_holoScene != null)
                {
                    // The scene is activated after the template load finishes, even when the load
                    // failed; the error is only reported.
                    QuestionController.LoadQuestionnaireTemplate(m_ctrl.Questionnaire).ContinueWith(task =>
                    {
                        if (task.Exception != null)
                        {
                            m_form.SayError(task.Exception);
                        }
                        m_holoScene.Activate(this);
                    });
                    return;
                }
            }
            else if (m_visualInspectionForm != null)
            {
                // An open form is closed first and the new one is shown from its Close event; the
                // old form's earlier handler clears the field before this one runs, since handlers
                // run in subscription order, so the field ends up holding the new form.
                m_visualInspectionForm.Close += (s, args) =>
                {
                    this.ShowVisualInspectionForm(visualQuestion.Id, defAction, dvItem.IsEnabled && !m_ctrl.Questionnaire.IsCompleted);
                };
                m_visualInspectionForm.CloseForm();
            }
            else
            {
                // The form is editable only when the item is enabled and the questionnaire isn't
                // completed.
                this.ShowVisualInspectionForm(visualQuestion.Id, defAction, dvItem.IsEnabled && !m_ctrl.Questionnaire.IsCompleted);
            }
        }

        /// <summary>
        /// Removes both stored parts of a visual answer, the image note named after the question
        /// and its spatial anchor note, then resets the item image.
        /// </summary>
        private void DeleteQuestionData(Question visualQuestion, IDetailItem dvItem)
        {
            visualQuestion.Value = null;
            m_ctrl.DeleteQuestionNote(visualQuestion.Name);
            m_ctrl.DeleteQuestionNote(GetVisualQuestionAnchorNoteName(visualQuestion));

            // Falls back to the capture-photo image when the question's placeholder image can't be
            // found.
            dvItem.Value = Platform.ImageExists(visualQuestion.PlaceHolderImagePath) ? visualQuestion.PlaceHolderImagePath : "Cmd.CapturePhoto.png";
        }

        /// <summary>
        /// Derives the anchor note name from the question name; for example, a question named Roof
        /// gives Roof_SpatialAnchor.
        /// </summary>
        internal string GetVisualQuestionAnchorNoteName(Question visualQuestion)
        {
            string spatialAnchorName = "_SpatialAnchor";

            return visualQuestion.Name + spatialAnchorName;
        }

        private void ShowVisualInspectionForm(Guid questionId, DocumentAction defAction, bool isEnabled)
        {
            m_visualInspectionForm = new VisualInspectionsForm(m_ctrl, questionId, (int)defAction, isEnabled);
            m_visualInspectionForm.Show();

            m_visualInspectionForm.Close += (s, args) =>
            {
                m_visualInspectionForm = null;
            };
        }

        /// <summary>
        /// Returns the note's binary content as a readable stream, or null for a null note or when
        /// no content is found.
        /// </summary>
        public static Stream GetNoteStream(DynamicEntity note)
        {
            if (note != null)
            {
                // Online notes carry their content as base64 in the property named by the
                // attachment model; offline notes are read from the local blob store.
                bool loadLocal = !note.IsOnline;
                if (!loadLocal)
                {
                    var am = MobileCrm.Data.Metadata.Models.GetAttachmentModel(note.EntityName, true);
                    var base64 = note.TryGetValue<string>(am.BinaryContentPropertyName);
                    // An online note with empty content returns null without trying the blob
                    // store.
                    if (!string.IsNullOrEmpty(base64))
                    {
                        // One fixed marker value means the content isn't inline, so the local blob
                        // store is used instead.
                        if (base64 != "UkVTQ082NA==")
                        {
                            return new MemoryStream(Convert.FromBase64String(base64));
                        }
                        else
                        {
                            loadLocal = true;
                        }
                    }
                }
                if (loadLocal)
                {
                    var config = Configuration.Instance;
                    if (BlobStore.Exists(config, note.EntityName, note.Id))
                    {
                        return BlobStore.OpenRead(config, note.EntityName, note.Id);
                    }
                }
            }

            return null;
        }

        #region IHologramController

        /// <summary>
        /// Creates a new questionnaire group from the template group of the dropped hologram and
        /// reports whether another copy may still be inserted.
        /// </summary>
        public void CreateHologram(IHologram template, Action<IHologram, bool> onCreated)
        {
            if (template == null)
                return;

            // The template must be a QuestionGroupWrapper; any other IHologram throws
            // InvalidCastException here.
            var tpl = (QuestionGroupWrapper)template;
            var templateGroup = tpl.Group.TemplateGroupId;
            m_ctrl.NewGroup(templateGroup.Id, newGroup =>
            {
                var wrapper = new QuestionGroupWrapper(newGroup);
                var groups = m_ctrl.Questionnaire.Groups.Cast<QuestionGroup>();
                // A negative MaxRepeatCount means no limit; otherwise, for example with a limit of
                // 3 and 2 groups from the same template, 2 < 3 so insertion is still allowed.
                bool allowInsert = tpl.Group.MaxRepeatCount < 0 || groups.Count(dg => templateGroup.Equals(dg.TemplateGroupId)) < tpl.Group.MaxRepeatCount;
                onCreated(wrapper, allowInsert);
            }, true);
        }

        public bool DeleteHologram(IHologram hologram)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Looks up the localized text for the command's name with a Cmd. prefix; for example, a
        /// command named Place uses Cmd.Place and falls back to Place.
        /// </summary>
        public string GetVoiceCommandText(HoloSceneCommand command)
        {
            string cmdName = command.ToString();

            return Localization.GetTextOrDefault("Cmd."+cmdName, cmdName);
        }
        
        /// <summary>
        /// Rebuilds the scene for the selected question: positions come from the JSON stored as its
        /// value, holograms from the groups whose template is droppable on it, and anchor data from
        /// its anchor note.
        /// </summary>
        public bool LoadScene(out Stream spatialAnchorData, out IEnumerable<IHologram> holograms)
        {
            var json = m_selectedQuestion.Value as string;
            var positions = new Dictionary<Guid, float[]>();
            if (json != null)
            {
                var items = JsonFactory.ParseAsArray(json);
                // Each entry is read as an object with an id and a 3DPos of the form x|y|z, which
                // is the format SaveScene writes.
                foreach (IDictionary<string, object> o in items)
                {
                    Guid id;
                    // Entries with an unparsable id, an empty position or not exactly three parts
                    // are skipped, leaving those groups without a position.
                    if (Guid.TryParse((string) o["id"], out id))
                    {
                        string pos;
                        if (!string.IsNullOrEmpty(pos = JsonFactory.GetStringProperty(o, "3DPos")))
                        {
                            string[] xyz = pos.Split('|');
                            if (xyz.Length == 3)
                            {
                                // Numbers are parsed with the invariant culture, so 1.5|0|-2 gives
                                // {1.5, 0, -2} on any device locale.
                                positions[id] = xyz.Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                            }
                        }
                    }
                }
            }

            var groups = m_ctrl.Questionnaire.Groups.Cast<QuestionGroup>();
            var droppable = m_selectedQuestion.DroppableVisualInspectionGroups.ToList();
            // Groups are matched by their template's primary name against the question's list of
            // droppable groups.
            var list = groups.Where(g => droppable.Contains(g.TemplateGroupId.PrimaryName));

            // The selection is lazy, so wrappers are built each time the scene enumerates the
            // holograms.
            holograms = list.Select(g => 
            {
                var wrapper = new QuestionGroupWrapper(g);
                float[] pos;
                if (positions.TryGetValue(g.Id, out pos))
                {
                    wrapper.Position = pos;
                }
                return wrapper;
            });

            //look for existing _SpatialAnchor note
            var note = FindAttachment(GetVisualQuestionAnchorNoteName(m_selectedQuestion));
            spatialAnchorData = GetNoteStream(note);

            // Always reports success; a missing anchor note just yields null anchor data.
            return true;
        }

        /// <summary>
        /// Stores the scene for the selected question: group positions as JSON in its value, the
        /// scene image under the question's name and the anchor data under the anchor note name,
        /// then deactivates the scene.
        /// </summary>
        public void SaveScene(IEnumerable<IHologram> holograms, Stream sceneImageData, Stream spatialAnchorData)
        {
            // Each hologram is cast to QuestionGroupWrapper; positions are joined with | in the
            // invariant culture so LoadScene can parse them back.
            var list = from QuestionGroupWrapper w in holograms select new Dictionary<string, object>() { { "id", w.Group.Id }, { "name", w.Group.Name },
                                                                                                        { "3DPos", string.Join("|", w.Position.Select(p => p.ToString(System.Globalization.CultureInfo.InvariantCulture))) }};
            m_selectedQuestion.Value = Json.Stringify(list);
            m_ctrl.SaveDocument(m_selectedQuestion.Name, "3DScene.jpg", sceneImageData);
            m_ctrl.SaveDocumentAttachment(m_selectedQuestion.AttachmentModel, GetVisualQuestionAnchorNoteName(m_selectedQuestion), "SpatialAnchor.bin", spatialAnchorData);

            this.m_holoScene.Deactivate();
        }

        public void Close3D()
        {
            this.m_holoScene.Deactivate();
        }

        /// <summary>
        /// Same lookup as FindQuestionNote, but for the question selected by RunVisualQuestion.
        /// </summary>
        private DynamicEntity FindAttachment(string name)
        {
            var q = this.m_ctrl.Questionnaire;
            var am = this.m_selectedQuestion.AttachmentModel;
            var entities = q.GetChildrenCollection(am.ParentRelationship);
            if (entities != null)
            {
                return entities.FirstOrDefault(x => x.TryGetValue<string>(am.DisplayName) == name);
            }

            return null;
        }

        #endregion

        #region Holograms for 3D Builder

        /// <summary>
        /// Cell for questions with option lists: the scene shows and sends option labels, which are
        /// mapped back to stored values.
        /// </summary>
        class PicklistQuestionWrapper : QuestionWrapper
        {
            List<KeyValuePair<string, object>> _pickListVals;

            public override HologramCellType CellType
            {
                get
                {
                    return HologramCellType.Picklist;
                }
            }

            public override string Value
            {
                get
                {
                    return Question.ValueLabel;
                }
                set
                {
                    // An unknown label finds the default pair, so the question value becomes null.
                    var val = _pickListVals.FirstOrDefault(p => p.Key == value).Value;
                    // Boolean values kept as 0 or 1 become false or true; for example, 1 gives
                    // true.
                    if (Question.Type == CrmType.Boolean && val != null && val.GetType() == typeof(int))
                    {  //convert from onoff primitive to boolean formatted as picklist
                        val = 1.Equals(val);
                    }
                    Question.Value = val;
                }
            }

            public PicklistQuestionWrapper(Question q, bool isPickList)
                : base(q)
            {
                if (!string.IsNullOrEmpty(q.Options))
                {
                    var defObj = q.DefaultValue;
                    // An empty choice is offered only when the question has no default value.
                    bool includeEmpty = defObj == null;
                    _pickListVals = QuestionBuilder.CreatePropertyComboItems(q, includeEmpty, null, isPickList);
                    // The scene may pick only these labels.
                    AllowedValues = _pickListVals.Select(p => p.Key).ToArray();
                }
            }
        }

        /// <summary>
        /// Cell for numeric and duration questions; input that isn't a number or lies outside the
        /// question's range is ignored.
        /// </summary>
        class NumericQuestionWrapper : QuestionWrapper
        {
            Type _nativeType;

            public override HologramCellType CellType
            {
                get
                {
                    return HologramCellType.Number;
                }
            }

            public override string Value
            {
                get
                {
                    return Question.ValueLabel;
                }
                set
                {
                    double val;
                    var invariant = System.Globalization.CultureInfo.InvariantCulture;
                    // Parsing accepts any number style in the invariant culture; for example, with
                    // a minimum of 0 and a maximum of 10, 12 is dropped and 7 is stored.
                    if (double.TryParse(value, System.Globalization.NumberStyles.Any, invariant, out val))
                    {
                        if (Question.Minimum.HasValue && val < Question.Minimum.Value)
                            return;
                        if (Question.Maximum.HasValue && val > Question.Maximum.Value)
                            return;
                        // The text is converted to the question's native type, which the
                        // constructor derives from its CRM type.
                        Question.Value = Convert.ChangeType(value, _nativeType, invariant);
                    }
                }
            }

            public NumericQuestionWrapper(Question q)
                : base(q)
            {
                _nativeType = MetaProperty.GetNativeType(q.Type);
            }
        }

        class DateTimeQuestionWrapper : QuestionWrapper
        {
            public override HologramCellType CellType
            {
                get
                {
                    return HologramCellType.DateTime;
                }
            }

            public override string Value
            {
                get
                {
                    return Question.ValueLabel;
                }
                set
                {
                    DateTime date;
                    // Parses with the current culture; text that isn't a date leaves the value
                    // unchanged.
                    if (DateTime.TryParse(value, out date))
                    {
                        Question.Value = date;
                    }
                }
            }

            public DateTimeQuestionWrapper(Question q)
                : base(q)
            {
            }
        }

        /// <summary>
        /// Cell for lookup questions; the typed text is taken as a primary name and resolved to a
        /// reference.
        /// </summary>
        class LookupQuestionWrapper : QuestionWrapper
        {
            public override HologramCellType CellType
            {
                get
                {
                    return HologramCellType.Lookup;
                }
            }

            public override string Value
            {
                get
                {
                    return Question.ValueLabel;
                }
                set
                {
                    LoadReference(value);
                }
            }

            /// <summary>
            /// Queues one offline fetch per target entity that has metadata, each asking for one
            /// record whose primary field equals the text; the value is set in the callback when a
            /// record is found, not in the setter itself.
            /// </summary>
            void LoadReference(string primaryName)
            {
                foreach (var entityName in Question.Targets)
                {
                    var meta = MobileCrm.Data.Metadata.TryGetEntity(entityName);
                    if (meta != null)
                    {
                        var f = new Fetch(meta) { Count = "1" };
                        f.Entity.Filter.Where(meta.PrimaryFieldName, primaryName);

                        var req = new LoadRequest() { Fetch = f, Repository = new DynamicRepository(f), IsOnline = false };
                        req.Callback = (ctx) =>
                        {
                            var err = (LoadRequest)ctx;
                            // A failed load or no match leaves the question value unchanged.
                            if (err.Exception == null && err.Result.Count > 0)
                            {
                                try
                                {
                                    var entity = err.Result[0];
                                    Question.Value = new Reference(entity.Id, entity.EntityName, entity.PrimaryName);
                                }
                                catch { }
                            }
                        };
                        OnlineRepository.AddRequest(req, req.IsOnline);
                    }
                }
            }

            public LookupQuestionWrapper(Question q)
                : base(q)
            {
            }
        }

        /// <summary>
        /// Base cell that shows a question as plain text; Create picks the typed subclass for each
        /// question.
        /// </summary>
        class QuestionWrapper : IHologramCell
        {
            /// <summary>
            /// PicklistTypes applies only together with non-empty Options, while NumericTypes
            /// covers the numeric questions left over.
            /// </summary>
            static readonly CrmType[] PicklistTypes = { CrmType.Memo, CrmType.String, CrmType.Integer, CrmType.Double, CrmType.Money, CrmType.Decimal };
            static readonly CrmType[] NumericTypes = { CrmType.Integer, CrmType.Double, CrmType.Money, CrmType.Decimal };

            public Question Question { get; private set; }

            public virtual string Value
            {
                get
                {
                    // A null value gives a null string rather than an empty one.
                    var val = Question.Value;
                    return val != null ? val.ToString() : null;
                }
                set
                {
                    Question.Value = value;
                }
            }
            public string Name
            {
                get
                {
                    return Question.Name;
                }
            }
            public string Label
            {
                get
                {
                    return Question.Label;
                }
            }

            public bool IsStatic
            {
                get
                {
                    return Question.IsStatic;
                }
            }

            /// <summary>
            /// Set only by picklist cells; other cells leave it null.
            /// </summary>
            public string[] AllowedValues { get; protected set; }

            /// <summary>
            /// Order matters: string lists are checked first; numeric types with options appear in
            /// PicklistTypes, so they become picklists before the numeric check. Separators and images return null and callers must skip
            /// them.
            /// </summary>
            public static QuestionWrapper Create(Question q)
            {
                if (q.IsSeparator || q.IsImage) //ignore separators and images
                    return null;
                
                if (q.Type == CrmType.String && MetaProperty.IsStringListFormat(q.Format))
                {
                    return new PicklistQuestionWrapper(q, false);
                }

                if(PicklistTypes.Contains(q.Type) && !string.IsNullOrEmpty(q.Options))
                {
                    return new PicklistQuestionWrapper(q, true);
                }

                // The remaining non-text types are checked in the order lookup, date, numeric; for
                // example, an Integer without options or any type formatted as Duration becomes a
                // numeric cell.
                if (q.Type != CrmType.String && q.Type != CrmType.Memo)
                {
                    if (q.Type == CrmType.Lookup)
                    {
                        return new LookupQuestionWrapper(q);
                    }
                    if (q.Type == CrmType.DateTime)
                    {
                        return new DateTimeQuestionWrapper(q);
                    }
                    if (q.Format == CrmDisplayFormat.Duration || NumericTypes.Contains(q.Type))
                    {
                        return new NumericQuestionWrapper(q);
                    }
                }

                // Plain strings, memos and other types such as Boolean fall back to a text cell.
                return new QuestionWrapper(q);
            }

            public QuestionWrapper(Question q)
            {
                Question = q;
            }

            public virtual HologramCellType CellType
            {
                get
                {
                    return HologramCellType.Text;
                }
            }
        }

        /// <summary>
        /// Exposes a questionnaire group as a hologram whose cells are its questions.
        /// </summary>
        class QuestionGroupWrapper : IHologram
        {
            public QuestionGroup Group { get; private set; }

            /// <summary>
            /// Holds the template group's primary name, which is what LoadScene compares with the
            /// droppable names.
            /// </summary>
            public string Name { get; private set; }
            public string Label { get { return Group.Label; } }
            public object Image { get { return null; } }

            IReadOnlyList<IHologramCell> IHologram.Items { get { return Questions; } }

            List<QuestionWrapper> Questions { get; set; }

            public float[] Position { get; set; }

            public string DisplayName
            {
                get { return Group.DisplayName; }
            }

            public QuestionGroupWrapper(QuestionGroup group)
            {
                Group = group;
                Name = group.TemplateGroupId.PrimaryName; //template name for insert

                // Selects the questionnaire's questions that belong to this group, in
                // questionnaire order; separators and images get no wrapper and are left out.
                var questions = from Question q in ((Questionnaire)@group.Questionnaire).Questions where @group.Equals(q.GroupId) select q;
                var list = new List<QuestionWrapper>();
                foreach (var q in questions)
                {
                    var qw = QuestionWrapper.Create(q);
                    if (qw != null)
                    {
                        list.Add(qw);
                    }
                }
                Questions = list;
            }
        }

        #endregion
    }
}
