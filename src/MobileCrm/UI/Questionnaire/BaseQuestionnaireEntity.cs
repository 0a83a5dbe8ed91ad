/*
 * Questionnaire entities whose values fall back to a template entity. A property read first takes
 * the entity's own non-null value. Otherwise it takes the template's value, unless the subclass
 * marks the property as its own through IsOwnProperty. Every string read through TryGetValue is
 * decompressed when QuestionnairePacker recognises it as packed. Localized texts come from a
 * lazily built per-language table fed by the template's and the entity's own localization text.
 * The template-based methods return defaults or do nothing until InitTemplateDependencies or the
 * TemplateEntity setter supplies a template.
 */
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MobileCrm.UI.Questionnaire
{
    public abstract class BaseQuestionnaireEntity : DynamicEntity
    {
        public DynamicEntity TemplateEntity { get; set; }

        public abstract string Description { get; set; }
        public abstract string Name { get; set; }

        /// <summary>
        /// Subclasses return true for properties that must never come from the template. This
        /// blocks the fallback in GetQuestionProperty and exempts those properties from
        /// ClearDependentProperties.
        /// </summary>
        protected virtual bool IsOwnProperty(string name)
        {
            return false;
        }

        public T GetQuestionProperty<T>(string name)
        {
            // A null own value counts as missing, so the template is consulted next; the cast
            // throws if the stored value is not a T.
            if (TryGetValue(name, out object val) && val != null)
                return (T)val;

            if (TemplateEntity != null && !IsOwnProperty(name))
                return TemplateEntity.TryGetValue<T>(name);

            return default(T);
        }

        public bool PropertyDiffersFromTemplate(string name, out object value)
        {
            // True only when both entities hold the property, the own value is non-null and it
            // does not equal the template's; own values are read decompressed through the override
            // below.
            if (TemplateEntity != null
                && TryGetValue(name, out value)
                && TemplateEntity.TryGetValue(name, out object templVal)
                && value != null && !value.Equals(templVal)
                )
            {
                return true;
            }
            // The out value is reset to null whenever false is returned, even if the own value was
            // read.
            value = null;
            return false;
        }

        /// <summary>
        /// decompressed reports whether the stored string was packed, so callers can tell the
        /// returned text from what is actually stored.
        /// </summary>
        public bool TryGetValue(string propertyName, out object value, out bool decompressed)
        {
            decompressed = false;
            bool res = base.TryGetValue(propertyName, out value);
            if (res)
            {
                var s = value as string;
                if (s != null && QuestionnairePacker.IsCompressedString(s))
                {
                    value = QuestionnairePacker.DecompressString(s);
                    decompressed = true;
                }
            }
            return res;
        }

        /// <summary>
        /// Routing the base signature here makes every lookup see decompressed text, including
        /// those made by GetQuestionProperty, PropertyDiffersFromTemplate and
        /// SetDependentProperties.
        /// </summary>
        public override bool TryGetValue(string propertyName, out object value)
        {
            return this.TryGetValue(propertyName, out value, out bool decompressed);
        }

        public string GetLocalizedString(string langId, string locId)
        {
            // The table is built once and cached in m_locTable. Sources are merged in a fixed
            // order: the template's text, then any repository property ending in
            // ".renvaren_localization", then the entity's own field. A later source overwrites the
            // same language and key.
            if (m_locTable == null)
            {
                m_locTable = new Dictionary<string, Dictionary<string, string>>();

                if (TemplateEntity != null)
                {
                    string locCfg = TemplateEntity.TryGetValue<string>("renvaren_localization");
                    InitLocalizationTable(locCfg);
                }

                var prop = Repository.Properties.FirstOrDefault(p => p.FullName.EndsWith(".renvaren_localization"));
                if (prop != null)
                {
                    InitLocalizationTable(TryGetValue<string>(prop.FullName));
                }
                InitLocalizationTable(TryGetValue<string>("renvaren_localization"));
            }

            string val = null;
            // A null or empty langId, an unknown language or an unknown key all yield null.
            if (!string.IsNullOrEmpty(langId))
            {
                m_locTable.TryGetValue(langId, out var locationGroup);
                if (locationGroup != null)
                    locationGroup.TryGetValue(locId, out val);
            }

            return val;
        }

        /// <summary>
        /// Text after the header is a series of blocks: a language line, then key=value lines,
        /// ended by an empty line. For example "en\nTitle=Hi\n\nde\nTitle=Hallo" gives Title=Hi
        /// under en and Title=Hallo under de. A language seen again reuses its existing group.
        /// </summary>
        private void InitLocalizationTable(string locCfg)
        {
            if (!string.IsNullOrEmpty(locCfg))
            {
                Dictionary<string, string> locGrp = null;
                string[] lines = locCfg.Split(new char[] { '\n' });

                int lastKeyIdx = LocalizationSkipHeader(lines);
                for (int i = lastKeyIdx; i < lines.Length; i++)
                {
                    var line = lines[i];
                    if (locGrp == null)
                    {
                        if (!m_locTable.ContainsKey(line))
                        {
                            locGrp = new Dictionary<string, string>();
                            m_locTable.Add(line, locGrp);
                        }
                        else
                            locGrp = m_locTable[line];
                    }
                    else if (line == string.Empty)
                    {
                        locGrp = null;
                    }
                    else
                    {
                        // A text line with no '=' is not a key=value pair and is skipped.
                        int eqIdx = line.IndexOf("=");
                        // The split is at the first '=', so "a=b=c" stores key a with value b=c; a
                        // repeated key keeps the last value.
                        if (eqIdx >= 0)
                            locGrp[line.Substring(0, eqIdx)] = line.Substring(eqIdx + 1);
                    }
                }
            }
        }

        public BaseQuestionnaireEntity(string logicalName) : base(logicalName)
        {
        }

        /// <summary>
        /// Marks a copy as not yet stored, so saving creates a record.
        /// </summary>
        public void MarkNew()
        {
            IsNew = true;
        }

        public T CreateQuestionnaireEntity<T>() where T : BaseQuestionnaireEntity, new()
        {
            // Only creates the instance; it is neither linked to this entity nor given a template.
            return new T();
        }

        public virtual void InitTemplateDependencies()
        {
            // The template is whatever Repository.TryCopy returns for this entity; while it is
            // null, the template-based methods fall back or do nothing.
            TemplateEntity = Repository.TryCopy(this);
        }

        public void SetDependentProperties(string[] propNames)
        {
            if (TemplateEntity != null)
            {
                foreach (var p in propNames)
                {
                    // Only properties the entity holds with a null value are filled, and only with
                    // a non-null template value; existing values are never overwritten.
                    if (TryGetValue(p, out object thisVal)
                        && thisVal == null
                        && TemplateEntity.TryGetValue(p, out object templVal)
                        && templVal != null)
                    {
                        TrySetValue(p, templVal);
                    }
                }
            }
        }

        internal void ClearDependentProperties(string[] propNames)
        {
            foreach (var p in propNames)
            {
                // Own properties keep their values; the others become null, which lets
                // GetQuestionProperty fall back to the template for them.
                if (!IsOwnProperty(p))
                    TrySetValue(p, null);
            }
        }

        // localization table local caching
        protected Dictionary<string /*langID*/, Dictionary<string /*locID*/, string /*value*/>> m_locTable;

        /// <summary>
        /// A first line of "v1" marks a four-line header, that line included, which parsing skips;
        /// any other text is parsed from its first line.
        /// </summary>
        private int LocalizationSkipHeader(string[] lines)
        {
            if (lines[0] == "v1")
                return 4;
            else
                return 0;
        }
    }
}
