/*
 * Reads and writes a questionnaire's questions and groups as JSON with formatversion 1.
 * Deserialize builds each entity through the questionnaire, presets defaults, overlays the JSON
 * fields and adds it to the matching collection. Serialize writes the questions whose Storage is
 * above Disabled, then the serializable groups and, on Salesforce, the ids still lacking a
 * Salesforce counterpart. Fields equal to their entry in the type's JsonFieldsMap are left out.
 * Both methods release the id mapper in a finally block, so a failed pass leaves no mapper held.
 */
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MobileCrm.UI.Questionnaire
{
    class LegacyJsonSerializer : BaseStorageSerializer
    {
        /// <summary>
        /// Chooses the Storage given to deserialized questions: PackedValues when set, Rules
        /// otherwise.
        /// </summary>
        bool m_compress;

        public LegacyJsonSerializer(Questionnaire q, bool compress, bool isOnSalesforce)
            : base(q, isOnSalesforce)
        {
            m_compress = compress;
        }

        public override void Deserialize(string data)
        {
            var json = JsonFactory.ParseAsDictionary(data);
            // Any other or missing version throws a localized error before anything is added.
            if (json.TryGetValue("formatversion", out object value) && "1".Equals((string)value))
            {
                // LegacyJSON format
                try
                {
                    if (json.TryGetValue("groups", out value) && value is object[] gItems)
                    {
                        DynamicEntityCollection groups = m_questionnaire.Groups;
                        foreach (var item in gItems)
                        {
                            QuestionGroup g = m_questionnaire.CreateQuestionnaireEntity<QuestionGroup>();
                            // Defaults are set before the JSON is applied, so stored fields
                            // override them.
                            g["renvaren_expanded"] = true;
                            g["renvaren_repeatindex"] = 0;
                            DeserializeEntity((IDictionary<string, object>)item, g);
                            groups.Add(g);
                        }
                    }

                    if (json.TryGetValue("answers", out value) && value is object[] aItems)
                    {
                        DynamicEntityCollection questions = m_questionnaire.Questions;
                        foreach (var item in aItems)
                        {
                            Question q = m_questionnaire.CreateQuestionnaireEntity<Question>();
                            q.Storage = m_compress ? (int)Storage.PackedValues : (int)Storage.Rules;
                            q["renvaren_required"] = 473220000; // required=notset
                            q["renvaren_displayformat"] = 473220000; // displayformat=notset
                            q["renvaren_isseparator"] = false; // isseparator=false;
                            DeserializeEntity((IDictionary<string, object>)item, q);
                            questions.Add(q);
                        }
                    }
                }
                finally
                {
                    // Release questionnaire here even if exception occurred
                    ReleaseIdMapper();
                }
            }
            else
                throw new Exception(Localization.Get("Alert.QuestionnaireInvalidJsonVersion"));
        }

        private void DeserializeEntity(IDictionary<string, object> json, DynamicEntity target)
        {
            var meta = target.Meta;
            target.IsTracked = false;
            target["renvaren_visible"] = true;  // resetting IsVisible (@see DynamicEntity.ImportValues)
            foreach(var kv in json)
            {
                // Keys are stored without the "renvaren_" prefix, so the prefixed name is tried
                // first.
                var mp = meta.FindProperty("renvaren_" + kv.Key) ?? meta.FindProperty(kv.Key);
                // A key matching no property throws and ends the whole load; groups already added
                // to the questionnaire stay there.
                if (mp != null)
                {
                    object val;
                    var nativeType = mp.NativeType;
                    // References are parsed from their text and Guids from their string form.
                    // Every other type is converted with the invariant culture, so numbers read
                    // the same under every locale.
                    if (nativeType == typeof(IReference))
                    {
                        val = Reference.ParseText((string)kv.Value);
                    }
                    else if (nativeType == typeof(Guid))
                    {
                        val = new Guid((string)kv.Value);
                    }
                    else if (m_isOnSalesforce && (mp.Name == "renvaren_value") && json["kind"] is string kind && kind == "473220007" /*Kind.LookupReference*/)
                    {
                        // On Salesforce the value of a lookup question is mapped back to a local
                        // reference; when the mapper returns null, the stored id is kept.
                        var id = (string)kv.Value;
                        val = ConvertLookupIdFromSF(id) ?? id;
                    }
                    else
                        val = Convert.ChangeType(kv.Value, nativeType, CultureInfo.InvariantCulture);
                    target[mp.Name] = val;
                }
                else
                    throw new Exception(String.Format("Invalid serialized {1} data. Field {0} not found.", kv.Key, meta.Name));
            }
        }

        /// <summary>
        /// Strips a leading "renvaren_", so "renvaren_kind" becomes "kind"; other names come back
        /// unchanged.
        /// </summary>
        private static string TrimRenvarenPrefix(string fieldName)
        {
            if (!fieldName.StartsWith("renvaren_", StringComparison.InvariantCulture))
                return fieldName;
            return fieldName.Substring("renvaren_".Length);
        }

        public override string Serialize()
        {
            // ansCnt counts written questions and decides whether a comma goes before each one.
            int ansCnt = 0;
            StringBuilder buf = new StringBuilder("{\"formatversion\":1,\"answers\":[");
            try
            {
                // The set is created only on Salesforce, so ConvertId and ConvertLookupIdToSF
                // record unmapped ids only then.
                if (m_isOnSalesforce)
                    localGuids = new HashSet<string>();

                foreach (Question q in m_questionnaire.Questions)
                {
                    if (q.Storage > (int)Storage.Disabled)
                    {
                        if (ansCnt++ > 0)
                            buf.Append(',');
                        SerializeEntity(buf, q, Question.JsonFieldsMap);
                        // Each question is marked clean as soon as it is written.
                        q.IsDirty = false;
                    }
                }

                // With no question written the buffer is discarded and null is returned; no group
                // is then written or marked clean.
                if (ansCnt > 0)
                {
                    buf.Append(']');
                    int grpCnt = 0;
                    foreach (QuestionGroup g in m_questionnaire.Groups)
                    {
                        if (g.CanBeSerialized)
                        {
                            // The first written group opens the groups array after the answers
                            // array, and later groups add a comma. For example, two answers and
                            // one group give
                            // {"formatversion":1,"answers":[{..},{..}],"groups":[{..}]}.
                            buf.Append((grpCnt++ > 0) ? "," : ",\"groups\":[");
                            SerializeEntity(buf, g, QuestionGroup.JsonFieldsMap);
                            g.IsDirty = false;
                        }
                    }
                    if (grpCnt > 0)
                        buf.Append(']');

                    // The unmapped ids are written as one comma-joined string, not as an array.
                    if (localGuids?.Count > 0)
                        buf.Append(",\"localGuids\":\"").Append(string.Join(",", localGuids)).Append("\"");

                    buf.Append('}');
                }
            }
            finally
            {
                // Release questionnaire here even if exception occurred
                ReleaseIdMapper();
            }

            return (ansCnt > 0) ? buf.ToString() : null;
        }

        /// <summary>
        /// Always writes the primary key and primary name under their unprefixed names. It then
        /// adds each field of fieldMap whose value is non-null and differs from the map's value for
        /// that field.
        /// </summary>
        private void SerializeEntity(StringBuilder sb, DynamicEntity entity, Dictionary<string, object> fieldMap)
        {
            var meta = entity.Meta;
            Dictionary<string, object> jsonData = new Dictionary<string, object>()
                {
                    { TrimRenvarenPrefix(meta.PrimaryKeyName), entity.Id.ToString() },
                    { TrimRenvarenPrefix(meta.PrimaryFieldName), entity.PrimaryName}
                };
            foreach (var kv in fieldMap)
            {
                var fullName = "renvaren_" + kv.Key;
                if (entity.TryGetValue(fullName, out object val) &&
                    val != null && !val.Equals(kv.Value))
                {
                    if (val is DateTime dt)
                    {
                        // All questionnaire dates are UTC only.
                        dt = dt.ToUniversalTime();
                        // The round-trip "O" format keeps fractional seconds and, for a UTC time,
                        // ends with Z.
                        val = dt.ToString("O");
                    }
                    else if (val is IReference reference)
                    {
                        // All questionnaire references printed as fully qualified names
                        val = reference.ToText();
                    }
                    // Runs after references were turned into text, so the conversion receives
                    // reference text. The test matches kind 473220007, the same value Deserialize
                    // checks as a string.
                    if (m_isOnSalesforce && fullName == "renvaren_value" && entity["renvaren_kind"] is int kind && kind - 473220000 == 7 /*Kind.LookupReference*/)
                    {
                        val = ConvertLookupIdToSF((string)val);
                    }

                    // The unprefixed key replaces the primary key or name entry if the map names
                    // the same field.
                    jsonData[kv.Key] = val;
                }
            }
            JsonFactory.StringifyDictionary(sb, jsonData);
        }
    }
}
