/*
 * Describes how a questionnaire question maps to and from record fields, and parses that mapping
 * from JSON. TryParse starts from defaults that map in both directions at every stage. It then
 * overrides each setting found in the JSON, and a document that is not an object keeps all the
 * defaults. Any parse failure is replaced by one localized error, so callers see no JSON details.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace MobileCrm.UI.Questionnaire {

    public enum MappingType {
        Never,
        IfNull,
        IfNotNull,
        Ask,
        Always,
    }

    [Flags]
    public enum MappingMode {
        Never = 0,
        OnCreate = 1,
        OnChange = 2,
        OnSave = 4,
        OnComplete = 8,
        /// <summary>
        /// Always is 15, the union of the four stage flags.
        /// </summary>
        Always = OnCreate | OnChange | OnSave | OnComplete
    }

    [Flags]
    public enum ThumbnailImageFit {
        Cover = 0,
        Contain = 1,
    }

    public class QuestionMapping {

        public MappingType Read { get; private set; }
        public MappingType Write { get; private set; }
        public MappingMode Mode { get; private set; }
        public string? SourceBinding { get; private set; }
        public Dictionary<string, string> Bindings { get; private set; }

        public QuestionMapping() {
            Read = MappingType.Always;
            Write = MappingType.Always;
            Mode = MappingMode.Always;
            Bindings = [];
        }

        public static QuestionMapping TryParse(string data) {
            try {
                var mp = new QuestionMapping();
                if (JsonNode.Parse(data) is JsonObject json) {
                    // The numbers are cast straight to the enums, so a mode of 5 means OnCreate
                    // plus OnSave, and values outside the defined members are kept as given.
                    if (json.TryParsePropertyValue<int>("mode", out var mode)) {
                        mp.Mode = (MappingMode)mode;
                    }
                    if (json.TryParsePropertyValue<int>("read", out var read)) {
                        mp.Read = (MappingType)read;
                    }
                    if (json.TryParsePropertyValue<int>("write", out var write)) {
                        mp.Write = (MappingType)write;
                    }
                    if (json.TryParsePropertyValue<string>("source", out var bind)) {
                        mp.SourceBinding = bind;
                    }
                    if (json["bindings"] is JsonArray bindingsArr) {
                        foreach (var bindingsItem in bindingsArr) {
                            // Each binding is a "key.value" string, so "account.name" adds account
                            // to name. Strings with no dot or with more than one are skipped, and
                            // for a repeated key the first entry wins.
                            if (bindingsItem.TryParseValue<string>(out var t) && t is string binding) {
                                var parts = binding.Split('.');
                                if (parts.Length == 2 && !mp.Bindings.ContainsKey(parts[0])) {
                                    mp.Bindings.Add(parts[0], parts[1]);
                                }
                            }
                        }
                    }
                }
                return mp;
            } catch {
                throw new Exception(Localization.Format("Err.InvalidMappingConfiguration"));
            }
        }
    }

    /// <summary>
    /// Pairs a From–To decimal range with a result text.
    /// </summary>
    public class ResultRange {
        public decimal From { get; set; }
        public decimal To { get; set; }
        public string? Result { get; set; }
    }
}
