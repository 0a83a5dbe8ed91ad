/*
 * Turns a questionnaire template's serialized JSON into the entity shapes used for reporting.
 * DeserializeNQPTemplateForReport reads the template's serialized text, decompressing it when it
 * is not plain JSON, and rewrites the storage settings into an options string. It then walks the
 * items, passing each to a per-type converter that creates Question and QuestionGroup entities and
 * fills in their kind, display format and a legacy options string. The two repository fields are
 * shared static state that the entry method assigns before converting any item, so the private
 * converters depend on that call order.
 */
using Renvaren.Common;
using MobileCrm.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MobileCrm.UI.Questionnaire
{
    public static class NQPTemplateDeserializer
    {
        /// <summary>
        /// Assigned by DeserializeNQPTemplateForReport on every call and read by the question and
        /// group converters; both are null until the first call.
        /// </summary>
        private static DynamicRepository groupRepo;
        private static DynamicRepository questionRepo;

        /// <summary>
        /// Returns false without touching the template when there is no non-empty serialized
        /// template string. Otherwise it replaces the template's Questions and Groups and returns
        /// true, or throws when either repository cannot be obtained.
        /// </summary>
        public static bool DeserializeNQPTemplateForReport(Questionnaire template)
        {
            if (!(template.TryGetValue("renvaren_serializedtemplate", out object nqpTemplate) && nqpTemplate is string ct && !string.IsNullOrEmpty(ct)))
            {
                return false;
            }

            string json = ct;
            // Text that does not start with a brace is treated as a compressed payload: the GZIP
            // prefix is added before decompressing, and if decompression throws, the raw text is
            // parsed as JSON instead.
            if (!ct.StartsWith("{"))
            {
                try
                {
                    json = QuestionnairePacker.DecompressString("GZIP" + ct);
                }
                catch
                {
                    json = ct;
                }
            }

            var serialized = JsonFactory.ParseAsDictionary(json);
            if (serialized.TryGetValue("description", out var description) && description is string)
                template.Description = (string)description;

            if (serialized.TryGetValue("storageConfig", out object storageConfig) && storageConfig is Dictionary<string, object> sc)
            {
                // Defaults for any key the storage config leaves out. Boolean settings are held as
                // JSON literal text, and the field masks are held as objects that are interpolated
                // into the string below unchanged.
                string serVersion = "f1.0";
                object compress = "false";
                object questionFieldsToSerialize = JsonQuestionFieldsMask.None;
                object groupFieldsToSerialize = JsonGroupFieldsMask.None;
                object questionnaireFieldsToSerialize = JsonQuestionnaireFieldsMask.None;
                object includeAnswersWithDefaultValue = "false";
                object serializeFieldsWithDefaultValue = "false";

                if (sc.TryGetValue("version", out object scVersion) && scVersion is string scVersionStr)
                {
                    serVersion = scVersionStr;
                }
                if (sc.TryGetValue("compress", out object scCompress))
                {
                    // ToJsonLiteral turns a bool into lowercase true or false, because
                    // interpolating a bool directly gives True or False, which is not valid JSON;
                    // values that are not bools pass through unchanged.
                    compress = ToJsonLiteral(scCompress);
                }
                if (sc.TryGetValue("questionnaireFieldsToSerialize", out object scQuestionnaireFields))
                {
                    questionnaireFieldsToSerialize = scQuestionnaireFields;
                }
                if (sc.TryGetValue("groupFieldsToSerialize", out object scGroupFields))
                {
                    groupFieldsToSerialize = scGroupFields;
                }
                if (sc.TryGetValue("questionFieldsToSerialize", out object scQuestionFields))
                {
                    questionFieldsToSerialize = scQuestionFields;
                }
                if (sc.TryGetValue("includeAnswersWithDefaultValue", out object scIncludeAnswersWithDefaultValue))
                {
                    includeAnswersWithDefaultValue = ToJsonLiteral(scIncludeAnswersWithDefaultValue);
                }
                if (sc.TryGetValue("serializeFieldsWithDefaultValue", out object scSerializeFieldsWithDefaultValue))
                {
                    serializeFieldsWithDefaultValue = ToJsonLiteral(scSerializeFieldsWithDefaultValue);
                }

                // Builds the options JSON by string interpolation; for example, version f2.0 with
                // compress true gives a storageConfig starting {"ver":"f2.0","compressed":true,.
                // Every value except the version is inserted without quotes, so each one must
                // already be a valid JSON literal.
                string fullConfig = $"{{\"answerEntity\": \"renvaren_questionnaireanswer\", \"storageConfig\": {{\"ver\":\"{serVersion}\",\"compressed\":{compress}," +
                    $"\"jsonConfig\":{{\"includeUnanswered\":{includeAnswersWithDefaultValue},\"serializeDefaultFields\":{serializeFieldsWithDefaultValue}," +
                    $"\"questionnaireProps\":{questionnaireFieldsToSerialize}, \"groupProps\":{groupFieldsToSerialize}, \"questionProps\":{questionFieldsToSerialize}}}}}}}";

                template.TrySetValue("renvaren_options", fullConfig);
            }

            // initiate cached repositories
            questionRepo = DynamicRepository.GetInstance("renvaren_question", typeof(Question), false);
            // Both repositories are fetched before any item is read. If either entity is not
            // enabled, the error names each missing one, for example 'renvaren_question',
            // 'renvaren_questiongroup' when both are absent.
            groupRepo = DynamicRepository.GetInstance("renvaren_questiongroup", typeof(QuestionGroup), false);

            if (questionRepo == null || groupRepo == null)
            {
                List<string> missingEntities = new List<string>();
                if (questionRepo == null) missingEntities.Add("'renvaren_question'");
                if (groupRepo == null) missingEntities.Add("'renvaren_questiongroup'");

                throw new InvalidOperationException(Localization.Format("Err.NQPReportEntitiesNotEnabled", string.Join(", ", missingEntities)));
            }

            // New collections replace any earlier contents, so calling this twice on the same
            // template does not pile up questions or groups.
            template.Questions = new DynamicEntityCollection();
            template.Groups = new DynamicEntityCollection();

            if (serialized.TryGetValue("items", out object itemsObj))
            {
                // Top-level items are converted in order; questions nested inside groups are
                // handled by the group converter instead.
                foreach (var itemObj in itemsObj as object[])
                {
                    DeserializeNQPItemForReport(template, itemObj as Dictionary<string, object>);
                }
            }

            return true;
        }

        private static void DeserializeNQPItemForReport(Questionnaire template, Dictionary<string, object> item)
        {
            // Items with no itemType, or with a type other than question, group or
            // repeatableGroup, are skipped without error. Both group kinds share one converter,
            // which also reads the repeat settings.
            if (!item.TryGetValue("itemType", out var itemTypeObj))
                return;

            switch (itemTypeObj as string)
            {
                case "question":
                    DeserializeNQPQuestionForReport(template, item);
                    break;
                case "group":
                case "repeatableGroup":
                    DeserializeNQPGroupForReport(template, item);
                    break;
            }
        }

        private static Question DeserializeNQPQuestionForReport(Questionnaire template, Dictionary<string, object> item)
        {
            // Name, label and description are copied only when they are present as strings, and
            // showOnReport is written only when it is an actual bool.
            var question = questionRepo.CreateNewInstance() as Question;
            question.Name = GetProperty<string>(item, "name");
            question.Label = GetProperty<string>(item, "label");
            question.Description = GetProperty<string>(item, "description");
            if (item.TryGetValue("showOnReport", out var showOnReport) && showOnReport is bool bShowOnReport)
                question.TrySetValue("renvaren_showonreport", bShowOnReport);

            // A question with no type is returned without being added to the template's Questions
            // and without being marked loaded.
            if (!item.TryGetValue("type", out var typeObj))
                return question;

            switch (typeObj as string)
            {
                case "shortText":
                    question.TrySetValue("renvaren_kind", CrmType.String);
                    question.TrySetValue("renvaren_displayformat", CrmDisplayFormat.Static);
                    break;
                case "longText":
                    question.TrySetValue("renvaren_kind", CrmType.String);
                    question.TrySetValue("renvaren_displayformat", CrmDisplayFormat.Multiline);
                    break;
                case "email":
                    question.TrySetValue("renvaren_kind", CrmType.String);
                    question.TrySetValue("renvaren_displayformat", CrmDisplayFormat.EmailAddressHyperlink);
                    break;
                case "url":
                    question.TrySetValue("renvaren_kind", CrmType.String);
                    question.TrySetValue("renvaren_displayformat", CrmDisplayFormat.WebsiteHyperlink);
                    break;
                case "singleSelect":
                    question.TrySetValue("renvaren_kind", CrmType.String);                 // displayformat dropdownlist
                    CrmDisplayFormat displayFormatSingle = CrmDisplayFormat.StaticList;
                    // The dynamic list is chosen only when allowCustom is the bool true; a string
                    // value such as "true" keeps the static list.
                    if (item.TryGetValue("allowCustom", out var allowCustomForSingle)
                        && allowCustomForSingle is bool bAllowCustomForSingle && bAllowCustomForSingle)
                    {
                        displayFormatSingle = CrmDisplayFormat.DynamicList;
                    }
                    // The stored display format is the list format plus the integer value of
                    // Static, so this enum arithmetic merges both into one number.
                    question.TrySetValue("renvaren_displayformat", displayFormatSingle + (int)CrmDisplayFormat.Static);
                    // Options are written only when the item holds an options array; otherwise the
                    // helper returns null.
                    var labelsSingle = SerializeChoiceOptionsToLegacy(item);
                    if (labelsSingle != null)
                        question.TrySetValue("renvaren_options", labelsSingle);
                    break;
                case "multiSelect":
                    question.TrySetValue("renvaren_kind", CrmType.String);                 // displayformat checklistbox
                    CrmDisplayFormat displayFormatMulti = CrmDisplayFormat.StaticCheckListBox;
                    if (item.TryGetValue("allowCustom", out var allowCustom)
                        && allowCustom is bool bAllowCustom && bAllowCustom)
                    {
                        displayFormatMulti = CrmDisplayFormat.DynamicCheckListBox;
                    }
                    // Uses the same combination as single select, but with the check list box
                    // formats.
                    question.TrySetValue("renvaren_displayformat", displayFormatMulti + (int)CrmDisplayFormat.Static);
                    var labelsMulti = SerializeChoiceOptionsToLegacy(item);
                    if (labelsMulti != null)
                        question.TrySetValue("renvaren_options", labelsMulti);
                    break;
                case "yesNo":
                    question.TrySetValue("renvaren_kind", CrmType.Boolean);
                    // Yes/no labels become a key;label list with false first; for example, on
                    // label Yes and off label No give 0;No;1;Yes.
                    var labelsYesNo = SerializeYesNoOptionsToLegacy(item);
                    if (labelsYesNo != null)
                        question.TrySetValue("renvaren_options", labelsYesNo);
                    break;
                case "wholeNumber":
                    question.TrySetValue("renvaren_kind", CrmType.Integer);
                    break;
                case "decimalNumber":
                    question.TrySetValue("renvaren_kind", CrmType.Decimal);
                    // Precision is copied only when the item stores it as a non-empty string; a
                    // numeric precision is ignored because GetProperty returns null for values
                    // that are not strings.
                    var precision = GetProperty<string>(item, "precision");
                    if (precision != null && !string.IsNullOrEmpty(precision))
                        question.TrySetValue("renvaren_precision", precision);
                    break;
                case "rating":
                    question.TrySetValue("renvaren_kind", CrmType.Decimal);
                    var step = GetProperty<string>(item, "step");
                    // Precision is the number of digits after the decimal point in the step text:
                    // for step 0.25, length 4 minus index 1 minus 1 gives 2. A step with no point,
                    // or no step at all, gives 0.
                    if (!string.IsNullOrEmpty(step) && step.Contains('.'))
                        question.TrySetValue("renvaren_precision", step.Length - step.IndexOf('.') - 1);
                    else
                        question.TrySetValue("renvaren_precision", 0);
                    // serialize rating range as json to renvaren_options
                    var rating = SerializeRatingOptionsToLegacy(item);
                    if (rating != null)
                        question.TrySetValue("renvaren_options", rating);
                    break;
                case "date":
                    question.TrySetValue("renvaren_kind", CrmType.DateTime);
                    question.TrySetValue("renvaren_displayformat", CrmDisplayFormat.DateOnly);
                    break;
                case "dateTime":
                    question.TrySetValue("renvaren_kind", CrmType.DateTime);
                    question.TrySetValue("renvaren_displayformat", CrmDisplayFormat.DateAndTime);
                    break;
                case "optionSet":
                    question.TrySetValue("renvaren_kind", CrmType.Integer);
                    var options = SerializeOptionSetOptionsToLegacy(item);
                    if (options != null)
                        question.TrySetValue("renvaren_options", options);
                    break;
                case "lookup":
                    question.TrySetValue("renvaren_kind", CrmType.UniqueIdentifier);
                    break;
                case "signature":
                    question.TrySetValue("renvaren_kind", CrmType.Binary);
                    // A missing storageEntity becomes an empty string, so the legacy options
                    // string still has all three of its parts.
                    string signatureEntity = GetProperty<string>(item, "storageEntity") ?? string.Empty;
                    var sigOptions = SerializeSignatureOptionsToLegacy(item, signatureEntity);
                    if (sigOptions != null)
                        question.TrySetValue("renvaren_options", sigOptions);
                    break;
                case "imageMedia":
                    question.TrySetValue("renvaren_kind", CrmType.Binary);
                    // As with signatures, a missing storageEntity becomes empty rather than null.
                    string storageEntity = GetProperty<string>(item, "storageEntity") ?? string.Empty;
                    var imageOptions = SerializeImageOptionsToLegacy(item, storageEntity);
                    if (imageOptions != null)
                        question.TrySetValue("renvaren_options", imageOptions);
                    break;
            }
            // Questions reached through a group are added here as well, so Questions holds every
            // typed question, whether grouped or not.
            template.Questions.Add(question);
            question.MarkLoaded();
            return question;
        }

        private static void DeserializeNQPGroupForReport(Questionnaire template, Dictionary<string, object> item)
        {
            // The group is added before its children are converted. Each child is treated as a
            // question whatever its itemType, and is then linked to this group through GroupId.
            var group = groupRepo.CreateNewInstance() as QuestionGroup;
            group.Name = GetProperty<string>(item, "name");
            group.Label = GetProperty<string>(item, "label");
            group.Description = GetProperty<string>(item, "description");
            if (item.TryGetValue("showOnReport", out var showOnReport) && showOnReport is bool bShowOnReport)
                group.TrySetValue("renvaren_showonreport", bShowOnReport);

            template.Groups.Add(group);

            if (item.TryGetValue("items", out var questionsObj))
            {
                var questions = questionsObj as object[];
                if (questions != null)
                    foreach (object questionObj in questions)
                    {
                        var question = DeserializeNQPQuestionForReport(template, questionObj as Dictionary<string, object>);
                        question.GroupId = group;
                    }
            }

            if (item.TryGetValue("repeat", out var repeatObj))
            {
                // Repeat settings become version 2 JSON, and only int min and max values are
                // written. For example, min 1 and max 5 give
                // {"version":2,"minCount":1,"maxCount":5}, and a repeat object with neither gives
                // {"version":2}.
                var repeat = repeatObj as Dictionary<string, object>;
                if (repeat != null)
                {
                    var sbRepeat = new StringBuilder("{\"version\":2");
                    if (repeat.TryGetValue("min", out var minObj) && minObj is int min)
                        sbRepeat.AppendFormat(",\"minCount\":{0}", min);

                    if (repeat.TryGetValue("max", out var maxObj) && maxObj is int max)
                        sbRepeat.AppendFormat(",\"maxCount\":{0}", max);
                    sbRepeat.Append("}");
                    group.TrySetValue("renvaren_repeatconfig", sbRepeat.ToString());
                }
            }

            group.MarkLoaded();
        }

        /// <summary>
        /// Builds the legacy choice string, in which each label serves as both value and text:
        /// labels A and B become A;A;B;B, which is then escaped and wrapped in an options JSON
        /// object.
        /// </summary>
        private static string SerializeChoiceOptionsToLegacy(Dictionary<string, object> item)
        {
            if (item.TryGetValue("options", out var optionsObj)
                && optionsObj is object[] options)
            {
                // Because of the return inside the loop, a non-empty array produces one string
                // from all of its labels, while an empty array falls through to null.
                foreach (var group in options)
                {
                    IEnumerable<string> labels = options
                        .Select(option => GetProperty<string>(option as Dictionary<string, object>, "label") ?? string.Empty);

                    return "{\"options\": \"" + JsonFactory.StringifyText(string.Join(";", labels.Select(label => label + ";" + label)), '"', false) + "\"}";
                }
            }
            return null;
        }

        private static string SerializeYesNoOptionsToLegacy(Dictionary<string, object> item)
        {
            if (item.TryGetValue("onItem", out var onItemObj)
                && onItemObj is Dictionary<string, object> onItem
                && item.TryGetValue("offItem", out var offItemObj)
                && offItemObj is Dictionary<string, object> offItem)
            {
                string labelTrue = GetProperty<string>(onItem, "label"), labelFalse = GetProperty<string>(offItem, "label");
                // Both labels must be non-empty strings; otherwise no options are written for the
                // question.
                if (!string.IsNullOrEmpty(labelTrue) && !string.IsNullOrEmpty(labelFalse))
                {
                    return "0" + ";" + labelFalse + ";" + "1" + ";" + labelTrue;
                }
            }
            return null;
        }

        private static string SerializeOptionSetOptionsToLegacy(Dictionary<string, object> item)
        {
            if (item.TryGetValue("options", out var optionsObj)
                && optionsObj is object[] options)
            {
                // Each option becomes a key/value object; for value 3 and label High the output is
                // {"options": [{"key":3,"value":"High"}]}.
                var sbOptions = new StringBuilder("{\"options\": [");
                foreach (var option in options)
                {
                    var optionDict = option as Dictionary<string, object>;
                    // The key is inserted unquoted and defaults to 0. The label is inserted
                    // as an escaped JSON string.
                    string key = GetProperty<string>(optionDict, "value") ?? "0",
                        label = GetProperty<string>(optionDict, "label") ?? string.Empty;
                    sbOptions.AppendFormat("{{\"key\":{0},\"value\":\"{1}\"}},", key, JsonFactory.StringifyText(label, '"', false));
                }
                // Removes the trailing comma after the last object; with no options the result is
                // {"options": []}.
                if (options.Length > 0)
                    sbOptions.Remove(sbOptions.Length - 1, 1);
                sbOptions.Append("]}");
                return sbOptions.ToString();
            }
            return null;
        }

        private static string SerializeRatingOptionsToLegacy(Dictionary<string, object> item)
        {
            // Range bounds are parsed with the invariant culture, so 1.5 reads the same in every
            // locale. Missing bounds become 0, and non-numeric text makes decimal.Parse throw.
            var ranges = item.TryGetValue("labelRanges", out var rangesObj) && rangesObj is object[] r ?
                r.OfType<Dictionary<string, object>>()
                .Select(rd => new
                {
                    @from = decimal.Parse(GetProperty<string>(rd, "from") ?? "0", CultureInfo.InvariantCulture),
                    to = decimal.Parse(GetProperty<string>(rd, "to") ?? "0", CultureInfo.InvariantCulture),
                    label = GetProperty<string>(rd, "label") ?? string.Empty
                })
                .ToArray() : null;

            item.TryGetValue("notAnsweredLabel", out var notAnsLabel);

            // System.Text.Json writes the anonymous object's properties as type, notAnsweredLabel
            // and labelRanges; when there is no ranges array, labelRanges is written as null.
            var renvaren_options = new { type = "rating", notAnsweredLabel = notAnsLabel as string, labelRanges = ranges };
            return System.Text.Json.JsonSerializer.Serialize(renvaren_options);
        }

        private static string SerializeSignatureOptionsToLegacy(Dictionary<string, object> item, string storageEntity)
        {
            // The item is not read; the string is fixed except for the storage entity appended
            // after the second separator.
            return "1;Tabs.annotation.png;" + storageEntity;
        }

        private static string SerializeImageOptionsToLegacy(Dictionary<string, object> item, string storageEntity)
        {
            var sbJ = new StringBuilder("{");
            if (item.TryGetValue("maximumImageCount", out var maximumImageCountObj) && maximumImageCountObj is string maximumImageCount)
                sbJ.Append("\"maxCount\":" + maximumImageCount + ",");
            if (item.TryGetValue("width", out var widthObj) && widthObj is string width)
                sbJ.Append("\"imageWidth\":" + width + ",");
            if (item.TryGetValue("height", out var heightObj) && heightObj is string height)
                sbJ.Append("\"imageHeight\":" + height + ",");
            // Removing the last character drops the final comma, or the opening brace when nothing
            // was added. In that second case the length is 0, no closing brace is appended and the
            // JSON part is empty; width 800 alone gives {"imageWidth":800}.
            sbJ.Length--;
            if (sbJ.Length > 0)
                sbJ.Append("}");
            // The result is a semicolon-separated list of seven slots, with the storage entity in
            // the third and the JSON in the last; the repeated separators keep the empty slots in
            // place.
            return "2147483646;" + ";" + storageEntity + ";" + ";" + ";" + ";" + sbJ.ToString();
        }

        private static object ToJsonLiteral(object value)
        {
            return value is bool b ? (b ? "true" : "false") : value;
        }

        private static T GetProperty<T>(Dictionary<string, object> dict, string propertyName)
        {
            // Returns default when the dictionary is null, the key is missing, or the value is not
            // of type T, so a number stored where a string is requested gives null.
            return dict != null && dict.TryGetValue(propertyName, out object val) && val is T ? (T)val : default;
        }
    }
}
