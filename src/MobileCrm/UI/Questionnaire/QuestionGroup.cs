/*
 * Wraps a questionnaire group record: typed accessors over its "renvaren_" fields, a clone used to
 * create repeated instances, and repeat settings read from a JSON text field. IsOwnProperty
 * returns false for the fields in DependentProperties, so those values are taken from the template
 * group rather than from this record. Clone gives the copy a fresh key, marks it new and dirty,
 * and sets its repeat index, which renames it. The repeat configuration is parsed once and cached,
 * and MinRepeatCount, MaxRepeatCount, RepeatEnabled and RepeatCopiesValues all read that parsed
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MobileCrm.Data;

namespace MobileCrm.UI.Questionnaire
{
    public class QuestionGroup : BaseQuestionnaireEntity
    {
        public QuestionGroup()
            : base("renvaren_questiongroup")
        {
            // New groups start serializable; Clone can only switch this off for a copy, never back
            // on.
            CanBeSerialized = true;
        }

        /// <summary>
        /// Properties a group created from a template takes from the template.
        /// </summary>
        public static readonly string[] DependentProperties = { "renvaren_label", "renvaren_description", "renvaren_repeatconfig", "renvaren_rules" };

        protected override bool IsOwnProperty(string name)
        {
            // Exact, case-sensitive match against the list; any other field name counts as the
            // group's own.
            return !DependentProperties.Contains(name);
        }

        /// <summary>
        /// The label (from the template when not set here), else the name.
        /// </summary>
        public string DisplayName
        {
            get { var label = GetQuestionProperty<string>("renvaren_label"); return string.IsNullOrEmpty(label) ? Name : label; }
        }

        public QuestionGroup Clone(int newGroupIndex, bool canBeSerialized = true)
        {
            // The cast relies on the repository creating QuestionGroup instances; Copy then takes
            // over this group's field values.
            var gr = (QuestionGroup)Repository.CreateNewInstance();
            gr.Copy(this);

            // Replaces the key copied from the source, so the copy has its own identity.
            gr[Meta.PrimaryKeyName] = Guid.NewGuid();
            gr.MarkNew();
            // Set after Copy so the rename in the RepeatIndex setter works on the copied name; if
            // the new index equals the source's, no rename happens.
            gr.RepeatIndex = newGroupIndex;
            gr.IsDirty = true;
            // The copy is serializable only when both the source and the caller allow it.
            gr.CanBeSerialized = this.CanBeSerialized && canBeSerialized;
            gr.TemplateEntity = TemplateEntity;
            return gr;
        }

        public override string Name
        {
            get { return (string)this[this.Meta.PrimaryFieldName]; }
            set { this[this.Meta.PrimaryFieldName] = value; }
        }

        public string Label
        {
            get { return (string)this["renvaren_label"]; }
            set { this["renvaren_label"] = value; }
        }

        public bool InitiallyVisible
        {
            get
            {
                object val;
                // A missing or null field counts as visible.
                return !TryGetValue("renvaren_visible", out val) || val == null || (bool)val;
            }
            set { TrySetValue("renvaren_visible", value); }
        }

        private bool m_isExpanded = true;
        public bool IsExpanded
        {
            get
            {
                object val;
                // The stored field wins when it has a value; otherwise the local copy is used,
                // which starts as true and follows every set.
                return (TryGetValue("renvaren_expanded", out val) && val != null) ? (bool)val : m_isExpanded;
            }
            set
            {
                m_isExpanded = value;
                TrySetValue("renvaren_expanded", value);
            }
        }

        public int Index
        {
            get { return (int)this["renvaren_index"]; }
            set { this["renvaren_index"] = value; }
        }

        public int RepeatIndex
        {
            // A missing or null field reads as 0.
            get { return TryGetValue<int?>("renvaren_repeatindex") ?? 0; }
            set
            {
                // The name is recomputed only when the index actually changes, so writing the same
                // index leaves it as it is.
                if (value != this.RepeatIndex)
                {
                    this["renvaren_repeatindex"] = value;
                    Name = QuestionBuilder.DuplicateName(Name, value);
                }
            }
        }

        public override string Description
        {
            get { return (string)this["renvaren_description"]; }
            set { this["renvaren_description"] = value; }
        }

        /// <summary>
        /// Short JSON keys (the field name without "renvaren_") with default values;
        /// Questionnaire.SerializeEntity writes a field only when it is non-null and differs from
        /// its default, so a group with index 0 and expanded true stores neither key.
        /// </summary>
        internal readonly static Dictionary<string, object> JsonFieldsMap = new Dictionary<string, object>
        {
            { "description", "" },
            { "expanded", true },
            { "index", 0 },
            { "label", "" },
            { "repeatconfig", "" },
            { "repeatindex", 0 },
            { "rules", "" },
            { "templategroupid", null },
            { "visible", true },
        };

        public bool CanBeSerialized { get; set; }


        private IDictionary<string, object> _repeatConfig;
        /// <summary>
        /// Parsed from the repeat-config text on first use and kept; while the text is empty or
        /// missing the result is null and the field is read again on the next access.
        /// </summary>
        private IDictionary<string, object> RepeatConfig
        {
            get {
                if (_repeatConfig == null)
                {
                    string cfg = TryGetValue<string>("renvaren_repeatconfig");
                    if (!string.IsNullOrEmpty(cfg))
                        _repeatConfig = JsonFactory.ParseAsDictionary(cfg);
                }
                return _repeatConfig;
            }
        }
        public bool RepeatEnabled
        {
            // True only when a config exists and its "disabled" property is not true; a group
            // without config reports false.
            get { return RepeatConfig != null && !JsonFactory.IsPropertyTrue(RepeatConfig, "disabled"); }
        }

        public IReference Questionnaire
        {
            get { return (IReference)this["renvaren_questionnaireid"]; }
            set { this["renvaren_questionnaireid"] = value; }
        }

        public IReference TemplateGroup
        {
            get { return TryGetValue<IReference>("renvaren_templategroupid"); }
            set { TrySetValue("renvaren_templategroupid", value); }
        }

        /// <summary>
        /// The template group this group was created from.
        /// </summary>
        public IReference TemplateGroupId
        {
            get { return TemplateGroup; }
        }

        /// <summary>
        /// The name without the "#nnn" suffix of repeated instances, shared by all of them.
        /// </summary>
        public string TemplateName
        {
            get { int index; return QuestionBuilder.StripDuplicateGroupName(Name, out index); }
        }

        /// <summary>
        /// Returns -1 when there is no config, the property is missing or empty, or it is not an
        /// integer; for example a minCount of "2" gives 2, parsed with invariant culture.
        /// </summary>
        private int GetIntRepeatConfig(string name)
        {
            IDictionary<string, object> cfg = RepeatConfig;
            string s;
            int val;
            if (cfg != null && !string.IsNullOrEmpty(s = JsonFactory.GetStringProperty(cfg, name)) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                return val;
            return -1;
        }
        public int MinRepeatCount { get { return GetIntRepeatConfig("minCount"); } }
        public int MaxRepeatCount { get { return GetIntRepeatConfig("maxCount"); } }
        public bool RepeatCopiesValues { get { return RepeatConfig != null && JsonFactory.IsPropertyTrue(RepeatConfig, "copyValues"); } }
    }
}
