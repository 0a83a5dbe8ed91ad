/*
 * Represents a questionnaire record whose groups and questions are child collections reached
 * through relationship names. Answers can also be held in one text field,
 * "renvaren_serializedanswers", as JSON with format version 1, optionally gzip-compressed and
 * Base64-encoded behind a "GZIP" prefix. LoadSerializedQuestions parses that text into new
 * QuestionGroup and Question entries, and UpdateSerializedQuestions writes the questions marked
 * for storage and the serializable groups back. SerializeEntity and DeserializeEntity convert
 * single records using the field maps of Question and QuestionGroup. The class also links a
 * questionnaire to its template by name, maps questions to same-named entity fields for reporting,
 * and raises QuestionChanged when OnQuestionChanged is called.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Linq;
using MobileCrm.Data;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;

namespace MobileCrm.UI.Questionnaire
{
    public class Questionnaire : BaseQuestionnaireEntity
    {
        public const string LogicalName = "renvaren_questionnaire";

        public Questionnaire()
            : base(LogicalName)
        {
        }

        /// <summary>
        /// Names in the form "child entity.lookup field", passed to the base class to get or set
        /// the child collections.
        /// </summary>
        internal const string QuestionGroupToQuestionnaireRelationship = "renvaren_questiongroup.renvaren_questionnaireid";
        internal const string QuestionToQuestionnaireRelationship = "renvaren_question.renvaren_questionnaireid";

        /// <summary>Substitution Entity field name.</summary>
        internal const string RegardingIdName = "renvaren_regardingid";

        private IReference m_regardingId;
        /// <summary>
        /// Kept in three text fields (id, entity name, label) rather than a lookup; the getter
        /// builds a Reference from them once and caches it, and the setter updates the cache and
        /// all three fields together.
        /// </summary>
        public IReference RegardingId
        {
            get
            {
                if (m_regardingId == null)
                {
                    string regardingIdValue = TryGetValue<string>(RegardingIdName);
                    // An empty id leaves the cache null, so the fields are read again on the next
                    // get; a non-empty but malformed id makes Guid.Parse throw.
                    if (!string.IsNullOrEmpty(regardingIdValue))
                    {
                        string regardingName = TryGetValue<string>(RegardingIdName + "name");
                        string regardingLabel = TryGetValue<string>(RegardingIdName + "label");
                        m_regardingId = new Reference(Guid.Parse(regardingIdValue), regardingName, regardingLabel, false);
                    }
                }

                return m_regardingId;
            }
            set
            {
                m_regardingId = value;
                string valueStr, valueName, valueLabel;

                if (m_regardingId != null)
                {
                    valueStr = m_regardingId.Id.ToString();
                    valueName = m_regardingId.EntityName;
                    valueLabel = m_regardingId.PrimaryName;
                }
                else
                    valueStr = valueName = valueLabel = null;

                TrySetValue(RegardingIdName, valueStr);
                TrySetValue(RegardingIdName + "name", valueName);
                TrySetValue(RegardingIdName + "label", valueLabel);
            }
        }

        public override string Name
        {
            get { return (string)this[this.Meta.PrimaryFieldName]; }
            set { this[this.Meta.PrimaryFieldName] = value; }
        }

        public override string Description
        {
            get { return (string)this["renvaren_description"]; }
            set { this["renvaren_description"] = value; }
        }

        public IReference Template
        {
            get { return (IReference)this["renvaren_templateid"]; }
            set { this["renvaren_templateid"] = value; }
        }

        public bool IsTemplate
        {
            get { return (bool)this["renvaren_istemplate"]; }
            set { this["renvaren_istemplate"] = value; }
        }

        /// <summary>
        /// Any positive status counts as completed; a missing field reads as 0, so not completed.
        /// </summary>
        public bool IsCompleted => this.CompletionStatus > 0;

        private const string CompletionField = "renvaren_completionstatus";
        /// <summary>
        /// Checks the entity metadata, not the value, so it is true even while the status is unset.
        /// </summary>
        public bool HasCompletionField => Meta[CompletionField] != null;

        public int CompletionStatus
        {
            get { return TryGetValue<int?>(CompletionField) ?? 0; }
            set { TrySetValue(CompletionField, value); }
        }

        public IReference TemplateId => Template;

        /// <summary>
        /// The answer record the questionnaire is stored in, when it was loaded from one.
        /// </summary>
        public QuestionnaireAnswer AnswerEntity { get; set; }

        public int? Duration
        {
            get { return TryGetValue<int?>("renvaren_duration"); }
            set { TrySetValue("renvaren_duration", value); }
        }

        /// <summary>
        /// Scoring is on when the questionnaire entity has a score field.
        /// </summary>
        public bool ScoringEnabled => Meta["renvaren_score"] != null;

        public decimal? Score
        {
            get { return TryGetValue<decimal?>("renvaren_score"); }
            set { TrySetValue("renvaren_score", value); }
        }

        public string Result
        {
            get { return TryGetValue<string>("renvaren_result"); }
            set { TrySetValue("renvaren_result", value); }
        }

        /// <summary>
        /// The questionnaire's own feature version, else its loaded template's.
        /// </summary>
        public int FeatureVersion
        {
            // Falls back in order: own field, then the template's FeatureVersion when the template
            // is a Questionnaire (which may itself fall back to its own template), then 0.
            get { return TryGetValue<int?>("renvaren_featureversion") ?? (TemplateEntity as Questionnaire)?.FeatureVersion ?? 0; }
        }

        /// <summary>
        /// Static (template) images are copied into the questionnaire, so the template need not be loaded for them.
        /// </summary>
        public bool CopyStaticImages
        {
            get { return GetQuestionProperty<bool?>("renvaren_copystaticimages") ?? false; }
        }

        /// <summary>
        /// The report stored with the questionnaire (or its template) for automatic reporting.
        /// </summary>
        public string AutoReport
        {
            get { return GetQuestionProperty<string>("renvaren_autoreport"); }
        }

        private string m_languageId;
        /// <summary>
        /// The language localized texts are taken in; the application's language unless set.
        /// </summary>
        public string LanguageID
        {
            get { return m_languageId ?? MobileCrm.Localization.LangId; }
            set { m_languageId = value; }
        }

        /// <summary>
        /// Languages of the localization table, without the "custom" fallback group.
        /// </summary>
        public string[] AvailableLocalizations
        {
            // The result of this call is discarded; it is made so the localization table is filled
            // before its keys are read.
            get
            {
                GetLocalizedString(null, null);
                // Empty language keys are left out as well.
                return m_locTable.Keys.Where(k => k != "custom" && k.Length > 0).ToArray();
            }
        }

        /// <summary>
        /// The regarding record of a questionnaire or of a questionnaire answer record.
        /// </summary>
        public static IReference GetRegardingId(DynamicEntity entity)
        {
            // A Questionnaire answers directly; an answer record is handed to QuestionnaireAnswer;
            // anything else, or null, gives null.
            if (entity is Questionnaire q)
                return q.RegardingId;
            return entity != null && entity.EntityName == "renvaren_questionnaireanswer" ? QuestionnaireAnswer.TryGetRegardingId(entity) : null;
        }

        /// <summary>
        /// Links the groups and questions of a questionnaire to the template's by template name.
        /// </summary>
        public static void AssignTemplatesToQuestions(Questionnaire questionnaire, Questionnaire template)
        {
            // Matching is by exact name against each item's TemplateName, so repeated instances
            // such as "G#2" and "G#3" share template "G"; with no match TemplateEntity becomes
            // null, and with duplicate template names the first wins.
            questionnaire.TemplateEntity = template;
            var groups = template.Groups.Cast<QuestionGroup>().ToList();
            foreach (QuestionGroup g in questionnaire.Groups)
                g.TemplateEntity = groups.FirstOrDefault(t => t.Name == g.TemplateName);
            var questions = template.Questions.Cast<Question>().ToList();
            foreach (Question q in questionnaire.Questions)
                q.TemplateEntity = questions.FirstOrDefault(t => t.Name == q.TemplateName);
        }

        public event EventHandler<QuestionChangedEventArgs> QuestionChanged;

        public void OnQuestionChanged(Question q)
        {
            // Copied to a local first, so a handler removed after the null check cannot cause a
            // null call.
            var e = QuestionChanged;
            if (e != null) e(this, new QuestionChangedEventArgs(q));
        }

        public DynamicEntityCollection Groups
        {
            get { return base.GetChildrenCollection(QuestionGroupToQuestionnaireRelationship); }
            set { SetChildrenCollection(value, QuestionGroupToQuestionnaireRelationship, "renvaren_questiongroup"); }
        }

        public DynamicEntityCollection Questions
        {
            get { return base.GetChildrenCollection(QuestionToQuestionnaireRelationship); }
            set { SetChildrenCollection(value, QuestionToQuestionnaireRelationship, "renvaren_question"); }
        }

        /// <summary>
        /// Returns the value of the first non-separator question with this exact name; false with a
        /// null value when there is no match or no question collection.
        /// </summary>
        public bool TryGetAnswer(string name, out object value)
        {
            var questions = Questions;
            if (questions != null)
                foreach (Question q in questions)
                {
                    if (!q.IsSeparator && q.Name == name)
                    {
                        value = q.Value;
                        return true;
                    }
                }
            value = null;
            return false;
        }

        /// <summary>
        /// Sets only the first question with this exact name, separators included, and does nothing
        /// when none matches.
        /// </summary>
        public void TrySetAnswer(string name, object value)
        {
            var questions = Questions;
            if (questions != null)
            {
                foreach (Question q in questions)
                {
                    if (q.Name == name)
                    {
                        q.Value = value;
                        break;
                    }
                }
            }
        }

        private IReadOnlyDictionary<string, MetaProperty> m_reportingProperties;
        private static readonly IReadOnlyDictionary<string, MetaProperty> EmptyReadonlyDict = new ReadOnlyDictionary<string, MetaProperty>(new Dictionary<string, MetaProperty>());
        /// <summary>
        /// On first use builds a cache from each question's template name to the entity metadata
        /// property of the same name, compared case-insensitively; later calls only look up the
        /// question's template name in it.
        /// </summary>
        public MetaProperty TryGetReportingProperty(Question question)
        {
            if (m_reportingProperties == null)
            {
                // This shortcut runs only before the cache exists and returns the regarding
                // field's metadata without building the cache.
                if (question.Name == RegardingIdName)
                    return this.Meta.FindProperty(RegardingIdName);

                Dictionary<string, MetaProperty> dict = null;
                foreach (Question qr in Questions.OfType<Question>())
                {
                    string templateName = qr.TemplateName;
                    string templateNameLower = templateName;
                    MetaProperty metaProperty = null;
                    foreach (var prop in this.Meta.Properties)
                        if (string.Equals(prop.Name, templateNameLower, StringComparison.OrdinalIgnoreCase))
                        {
                            metaProperty = prop;
                            break;
                        }
                    if (metaProperty != null)
                    {
                        if (dict == null)
                            dict = new Dictionary<string, MetaProperty>();
                        // Repeated instances share one template name, so they map to the same
                        // entry.
                        dict[templateName] = metaProperty;
                    }
                }
                // With no matches a shared empty dictionary is stored, so the cache counts as
                // built and is not recomputed.
                m_reportingProperties = dict ?? EmptyReadonlyDict;
            }

            MetaProperty result;
            m_reportingProperties.TryGetValue(question.TemplateName, out result);
            return result;
        }

        /// <summary>
        /// Appends to Groups and Questions the entries described by the serialized answers field;
        /// nothing happens when the field is missing or null. storageLevel is 1 for plain text and
        /// 2 when the text was stored packed, and each loaded question keeps it so
        /// UpdateSerializedQuestions writes it back in the same form.
        /// </summary>
        public void LoadSerializedQuestions()
        {
            int storageLevel = 1;
            object serAnswers;
            bool unpacked;
            if (TryGetValue("renvaren_serializedanswers", out serAnswers, out unpacked) && serAnswers != null)
            {
                string surveyJson = (string)serAnswers;
                // Text read through the questionnaire is already unpacked; it was stored compressed.
                if (unpacked)
                    storageLevel = 2;
                // A packed value is "GZIP" followed by Base64 of gzip-compressed UTF-8 JSON; the
                // four prefix characters are cut off before decoding.
                if (surveyJson.StartsWith("GZIP", StringComparison.InvariantCultureIgnoreCase))
                {
                    using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(surveyJson.Substring(4))))
                    using (GZipStream gzip = new GZipStream(ms, CompressionMode.Decompress))
                    using (StreamReader reader = new StreamReader(gzip, Encoding.UTF8))
                        surveyJson = reader.ReadToEnd();
                    storageLevel = 2;
                }

                IDictionary<string, object> dict = JsonFactory.ParseAsDictionary(surveyJson);
                object a;
                // The version is compared as text, so both 1 and "1" are accepted; a missing or
                // other version throws.
                if (dict.TryGetValue("formatversion", out a) && "1".Equals(Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture), StringComparison.InvariantCultureIgnoreCase))
                {
                    if (dict.TryGetValue("groups", out a))
                    {
                        object[] arr = a as object[];
                        if (arr != null)
                        {
                            var coll = Groups;
                            // Each array element must be a JSON object; any other element makes
                            // the foreach cast throw.
                            foreach (IDictionary<string, object> subdict in arr)
                            {
                                var entry = new QuestionGroup();
                                // Defaults that serialization leaves out when unchanged (expanded
                                // true, repeat index 0), set before the stored keys are applied
                                // over them.
                                entry["renvaren_expanded"] = true;
                                entry["renvaren_repeatindex"] = 0;
                                DeserializeEntity(subdict, entry);
                                coll.Add(entry);
                            }
                        }
                    }
                    if (dict.TryGetValue("answers", out a))
                    {
                        object[] arr = a as object[];
                        if (arr != null)
                        {
                            var coll = Questions;
                            foreach (IDictionary<string, object> subdict in arr)
                            {
                                var q = new Question { Storage = storageLevel };

                                // required when Question is to be built directly from data fields
                                q["renvaren_precision"] = 0;
                                q["renvaren_required"] = 473220000;
                                q["renvaren_displayformat"] = 473220000;
                                q["renvaren_isseparator"] = false;

                                // deserialize stored answer; also re-sets visible, index, ...
                                DeserializeEntity(subdict, q);

                                coll.Add(q);
                            }
                        }
                    }
                }
                else
                    throw new Exception("Unsupported serialized questionnaire version.");
            }
        }

        /// <summary>
        /// Does nothing unless the entity has the serialized answers field. Writes
        /// {"formatversion":1,"answers":[...],"groups":[...]} from the questions with Storage above
        /// 0 and the groups that allow serialization, and clears IsDirty on each written item; when
        /// no question qualifies, nothing is written, groups included.
        /// </summary>
        public void UpdateSerializedQuestions()
        {
            int index;
            if (TryGetPropertyIndex("renvaren_serializedanswers", out index))
            {
                bool dbg = false;
                int cnt = 0;
                StringBuilder sb = new StringBuilder("{\"formatversion\":1,\"answers\":[");

                foreach (Question q in Questions)
                {
                    if (q.Storage > 0)
                    {
                        if (cnt++ > 0)
                            sb.Append(',');
                        SerializeEntity(sb, q, Question.JsonFieldsMap);
                        q.IsDirty = false;

                        if (q.Storage == 2)
                            dbg = true;
                    }
                }

                if (cnt > 0)
                {
                    sb.Append(']');
                    cnt = 0;

                    foreach (QuestionGroup group in Groups)
                    {
                        if (group.CanBeSerialized)
                        {
                            // The first serializable group opens the "groups" array; the rest are
                            // comma-separated, and the key is left out when no group qualifies.
                            sb.Append(cnt++ > 0 ? "," : ",\"groups\":[");
                            SerializeEntity(sb, group, QuestionGroup.JsonFieldsMap);
                            group.IsDirty = false;
                        }
                    }
                    if (cnt > 0)
                        sb.Append(']');

                    sb.Append('}');
                    string res = sb.ToString();

                    // Packed as soon as any written question was loaded from packed text (Storage
                    // 2), matching the format LoadSerializedQuestions reads.
                    if (dbg)
                    {
                        // compress
                        using (MemoryStream ms = new MemoryStream())
                        {
                            // leaveOpen keeps the memory stream usable after the gzip stream is
                            // disposed, which writes its final block before the buffer is read.
                            using (GZipStream zip = new GZipStream(ms, CompressionLevel.Optimal, true))
                            {
                                byte[] data = Encoding.UTF8.GetBytes(res);
                                zip.Write(data, 0, data.Length);
                                zip.Flush();
                            }

                            // GetBuffer can be longer than the data written, so only ms.Length
                            // bytes are encoded.
                            res = "GZIP" + Convert.ToBase64String(ms.GetBuffer(), 0, (int)ms.Length);
                        }
                    }

                    SetPropertyValue(index, res);
                }
            }
        }

        void SerializeEntity(StringBuilder sb, DynamicEntity entity, Dictionary<string, object> fieldMap)
        {
            // Writes one record as a JSON object: id and primary name always, under names without
            // the "renvaren_" prefix, then each map field whose value is non-null and differs from
            // its default. For example a question at index 0 has no "index" key, while index 3
            // gives "index":3.
            var meta = entity.Meta;

            var dict = new Dictionary<string, object> {
                { TrimRenvarenPrefix(meta.PrimaryKeyName), entity.Id.ToString() },       // e.g. question-guid
                { TrimRenvarenPrefix(meta.PrimaryFieldName), entity.PrimaryName },       // e.g. Group 1
            };

            foreach (var field in fieldMap)
            {
                object value = entity["renvaren_" + field.Key];
                if (value != null && !value.Equals(field.Value))
                {
                    if (value is DateTime)
                    {
                        DateTime dt = (DateTime)value;
                        dt = dt.ToUniversalTime();
                        // DateTime values are stored in UTC with the round-trip "O" format.
                        value = dt.ToString("O");
                    }
                    else if (value is IReference)
                        value = ((IReference)value).ToText();

                    dict[field.Key] = value;
                }
            }

            JsonFactory.StringifyDictionary(sb, dict);
        }

        static string TrimRenvarenPrefix(string fieldName)
        {
            // Ordinal check; "renvaren_label" becomes "label", and a name without the prefix is
            // returned unchanged.
            return fieldName.StartsWith("renvaren_", StringComparison.Ordinal) ? fieldName.Substring("renvaren_".Length) : fieldName;
        }

        static void DeserializeEntity(IDictionary<string, object> json, DynamicEntity target)
        {
            var meta = target.Meta;
            // Change tracking is switched off before the values are written.
            target.IsTracked = false;

            // Defaults for keys that serialization omits when unchanged; stored keys overwrite
            // them below.
            target["renvaren_index"] = 0;
            target["renvaren_visible"] = true;

            foreach (var prop in json)
            {
                // Stored keys usually have the "renvaren_" prefix removed, so the prefixed name is
                // tried first. An unknown key throws instead of being skipped.
                MetaProperty mp = meta.FindProperty("renvaren_" + prop.Key) ?? meta.FindProperty(prop.Key);
                if (mp == null)
                    throw new Exception(string.Format("Invalid serialized {1} data. Field {0} not found.", prop.Key, meta.Name));

                object val;
                Type pt = mp.NativeType;
                // Converts the JSON value by the field's metadata type: references from their text
                // form, Guids from strings, other types through Convert.ChangeType with invariant
                // culture.
                if (pt == typeof(IReference))
                    val = Reference.ParseText((string)prop.Value); // "guid|name|label"
                else if (pt == typeof(Guid))
                    val = new Guid((string)prop.Value);
                else
                    val = Convert.ChangeType(prop.Value, mp.NativeType, CultureInfo.InvariantCulture);
                target[mp.Name] = val;
            }
        }

        /// <summary>
        /// Look up a Question in the collection by name
        /// </summary>
        public Question FindQuestionByName(string questionName)
        {
            // A null or empty name returns null without scanning; otherwise the first question
            // with this exact name, or null.
            if (string.IsNullOrEmpty(questionName))
                return null;
            return Questions.Cast<Question>().FirstOrDefault(q => q.Name == questionName);
        }

        private AttachmentModel[] _attachmentModels;
        /// <summary>Gets the attachment entities used by this questionnaire.</summary>
        public AttachmentModel[] GetAttachmentModels()
        {
            // Built once from the distinct attachment entities of image questions and cached;
            // later calls return the same array even if the questions change.
            return _attachmentModels ?? (_attachmentModels =
                Questions.OfType<Question>()
                    .Where(q => q.IsImage)
                    .Select(q => q.AttachmentEntity)
                    .Distinct()
                    .Select(e => Metadata.Models.GetAttachmentModel(e, true))
                    .ToArray());
        }
    }

    /// <summary>
    /// Carries the question passed to OnQuestionChanged; it is set only in the constructor.
    /// </summary>
    public class QuestionChangedEventArgs : EventArgs
    {
        public QuestionChangedEventArgs(Question q)
        {
            Question = q;
        }

        public Question Question { get; private set; }
    }
}
