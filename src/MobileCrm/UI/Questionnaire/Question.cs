using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MobileCrm.Data;

namespace MobileCrm.UI.Questionnaire
{
	/// <summary>
	/// One question of a questionnaire. The answer is kept as text in renvaren_value and read back
	/// typed by the question's kind; option-set fields coming from the server hold their values
	/// above OptionBase.
	/// </summary>
	public class Question : BaseQuestionnaireEntity
	{
		const int OptionBase = 473220000;

		public Question()
			: base("renvaren_question")
		{
		}

		/// <summary>
		/// 0: kept as its own record; 1: kept in the questionnaire's serialized answers; 2: the
		/// same, compressed.
		/// </summary>
		public int Storage { get; set; }

		public override string Name
		{
			get { return (string)this[this.Meta.PrimaryFieldName]; }
			set { this[this.Meta.PrimaryFieldName] = value; }
		}

		/// <summary>
		/// The name without the "#nnn" suffix that questions of repeated groups get.
		/// </summary>
		public string TemplateName
		{
			get { int index; return QuestionBuilder.StripDuplicateGroupName(Name, out index); }
		}

		public static string StripDuplicateGroupName(string name, out int copyIndex)
		{
			return QuestionBuilder.StripDuplicateGroupName(name, out copyIndex);
		}

		public string Label
		{
			get { return GetQuestionProperty<string>("renvaren_label"); }
			set { TrySetValue("renvaren_label", value); }
		}

		public override string Description
		{
			get { return GetQuestionProperty<string>("renvaren_description"); }
			set { TrySetValue("renvaren_description", value); }
		}

		public string Style
		{
			get { return GetQuestionProperty<string>("renvaren_style"); }
			set { TrySetValue("renvaren_style", value); }
		}

		public string Options
		{
			get { return GetQuestionProperty<string>("renvaren_options"); }
			set { TrySetValue("renvaren_options", value); }
		}

		public int Index
		{
			get { return TryGetValue<int?>("renvaren_index") ?? 0; }
			set { TrySetValue("renvaren_index", value); }
		}

		public bool IsVisible
		{
			get { return TryGetValue<bool?>("renvaren_visible") ?? true; }
			set { TrySetValue("renvaren_visible", value); }
		}

		public bool IsSeparator
		{
			get { return GetQuestionProperty<bool?>("renvaren_isseparator") ?? false; }
		}

		public decimal Score
		{
			get { return TryGetValue<decimal?>("renvaren_score") ?? decimal.Zero; }
			set { TrySetValue("renvaren_score", value); }
		}

		public int? Precision
		{
			get { object v = GetQuestionProperty<object>("renvaren_precision"); return v == null ? (int?)null : Convert.ToInt32(v, CultureInfo.InvariantCulture); }
		}

		static int FromOption(object value)
		{
			int i = Convert.ToInt32(value, CultureInfo.InvariantCulture);
			return i >= OptionBase ? i - OptionBase : i;
		}

		public CrmType Type
		{
			get { object v = GetQuestionProperty<object>("renvaren_kind"); return v == null ? CrmType.String : (CrmType)FromOption(v); }
		}

		public CrmDisplayFormat Format
		{
			get { object v = GetQuestionProperty<object>("renvaren_displayformat"); return v == null ? default(CrmDisplayFormat) : (CrmDisplayFormat)FromOption(v); }
		}

		public CrmLevel Required
		{
			get { object v = GetQuestionProperty<object>("renvaren_required"); return v == null ? CrmLevel.None : (CrmLevel)FromOption(v); }
			set { TrySetValue("renvaren_required", OptionBase + (int)value); }
		}

		public IReference GroupId
		{
			get { return TryGetValue<IReference>("renvaren_questiongroupid"); }
			set { TrySetValue("renvaren_questiongroupid", value); }
		}

		public IReference Questionnaire
		{
			get { return TryGetValue<IReference>("renvaren_questionnaireid"); }
			set { TrySetValue("renvaren_questionnaireid", value); }
		}

		public IReference RegardingId
		{
			get { return TryGetValue<IReference>("renvaren_regardingid"); }
			set { TrySetValue("renvaren_regardingid", value); }
		}

		/// <summary>
		/// Entities a lookup question may point to.
		/// </summary>
		public string[] Targets { get; set; }

		public DateTime? AnsweredOn
		{
			get { return TryGetValue<DateTime?>("renvaren_answeredon"); }
			set { TrySetValue("renvaren_answeredon", value); }
		}

		public Type NativeType
		{
			get { return MetaProperty.GetNativeType((Renvaren.Common.CrmType)(int)Type); }
		}

		public string SerializedValue
		{
			get { return TryGetValue<string>("renvaren_value"); }
			set { TrySetValue("renvaren_value", value); }
		}

		object ParseValue(string text)
		{
			if (string.IsNullOrEmpty(text))
				return null;
			var t = NativeType;
			if (t == typeof(string))
				return text;
			if (typeof(IReference).IsAssignableFrom(t))
				return Reference.ParseText(text);
			if (t == typeof(DateTime))
				return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime();
			if (t == typeof(bool))
				return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
			if (t == typeof(Guid))
				return new Guid(text);
			return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
		}

		static string FormatValue(object value)
		{
			if (value == null)
				return null;
			var r = value as IReference;
			if (r != null)
				return r.ToText();
			if (value is DateTime)
				return ((DateTime)value).ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Setting an answer stamps AnsweredOn and tells the questionnaire.
		/// </summary>
		public object Value
		{
			get { return ParseValue(SerializedValue); }
			set
			{
				SerializedValue = FormatValue(value);
				AnsweredOn = value == null ? (DateTime?)null : DateTime.Now;
				var questionnaire = Questionnaire as MobileCrm.UI.Questionnaire.Questionnaire;
				if (questionnaire != null)
					questionnaire.OnQuestionChanged(this);
			}
		}

		/// <summary>
		/// The label of the chosen option ("value;label;..." options), else the answer text.
		/// </summary>
		public string ValueLabel
		{
			get
			{
				string text = SerializedValue;
				string options = Options;
				if (text != null && !string.IsNullOrEmpty(options) && !options.TrimStart().StartsWith("{", StringComparison.Ordinal))
				{
					var parts = options.Split(';');
					for (int i = 0; i < parts.Length - 1; i += 2)
						if (QuestionBuilder.DecodeOption(parts[i]) == text)
							return Workflow.Engine.GetRuleLocalizedText(QuestionBuilder.DecodeOption(parts[i + 1]));
				}
				return text;
			}
		}

		public string FormattedValue
		{
			get
			{
				var value = Value;
				if (value is DateTime)
					return Format == CrmDisplayFormat.DateOnly ? ((DateTime)value).ToShortDateString() : ((DateTime)value).ToString(CultureInfo.CurrentCulture);
				if (value is IReference)
					return ((IReference)value).ToString();
				return ValueLabel;
			}
		}

		/// <summary>
		/// Numeric questions take their limits from "min;max" options.
		/// </summary>
		double? GetLimit(int index)
		{
			string options = Options;
			double d;
			if (string.IsNullOrEmpty(options) || options.TrimStart().StartsWith("{", StringComparison.Ordinal) || !Type.IsNumeric())
				return null;
			var parts = options.Split(';');
			return parts.Length > index && double.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : (double?)null;
		}

		public double? Minimum { get { return GetLimit(0); } }
		public double? Maximum { get { return GetLimit(1); } }

		object m_defaultValue;
		bool m_hasDefaultValue;

		/// <summary>
		/// The value set up as default (the template's answer when a questionnaire is created from
		/// a template); without one, the template question's answer.
		/// </summary>
		public object DefaultValue
		{
			get
			{
				if (m_hasDefaultValue)
					return m_defaultValue;
				return TemplateEntity != null ? ParseValue(TemplateEntity.TryGetValue<string>("renvaren_value")) : null;
			}
		}

		public void SetDefaultValue()
		{
			m_defaultValue = Value;
			m_hasDefaultValue = true;
		}

		public void ResetValueToDefault()
		{
			SerializedValue = FormatValue(DefaultValue);
			AnsweredOn = null;
		}

		/// <summary>
		/// Properties a question created from a template takes from the template.
		/// </summary>
		public static readonly string[] DependentProperties = { "renvaren_label", "renvaren_description", "renvaren_options", "renvaren_style", "renvaren_kind", "renvaren_displayformat", "renvaren_precision", "renvaren_isseparator" };

		protected override bool IsOwnProperty(string name)
		{
			return !DependentProperties.Contains(name);
		}

		/// <summary>
		/// Image questions: "docActions;placeholderImage;attachmentEntity;cloudSource;..." options.
		/// </summary>
		public bool IsImage
		{
			get { return Type == CrmType.Binary; }
		}

		string GetImageOption(int index)
		{
			string options = Options;
			if (!IsImage || string.IsNullOrEmpty(options))
				return null;
			var parts = options.Split(';');
			return parts.Length > index && parts[index].Length > 0 ? parts[index] : null;
		}

		public int AllowedDocActions
		{
			get { int v; return int.TryParse(GetImageOption(0), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : int.MaxValue; }
		}

		public string PlaceHolderImagePath
		{
			get { return GetImageOption(1); }
		}

		public string AttachmentEntity
		{
			get { return GetImageOption(2) ?? "annotation"; }
		}

		public MobileCrm.Data.Integration.CloudStorageSource AttachmentCloudSource
		{
			get { int v; return int.TryParse(GetImageOption(3), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? (MobileCrm.Data.Integration.CloudStorageSource)v : MobileCrm.Data.Integration.CloudStorageSource.Invalid; }
		}

		/// <summary>
		/// Visual inspection image questions: "...;cloudSource;version;[groups config JSON]" options,
		/// the config being an array of { name, color, required, droppable } groups.
		/// </summary>
		public string VisualInspectionConfig
		{
			get
			{
				string options = Options;
				if (!IsImage || string.IsNullOrEmpty(options))
					return null;
				var parts = options.Split(new[] { ';' }, 6);
				return parts.Length > 5 && parts[5].TrimStart().StartsWith("[", StringComparison.Ordinal) ? parts[5] : null;
			}
		}

		public bool IsVisualInspection
		{
			get { return VisualInspectionConfig != null; }
		}

		public int VisualInspectionVersion
		{
			get { int v; return int.TryParse(GetImageOption(4), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 1; }
		}

		IEnumerable<IDictionary<string, object>> VisualInspectionGroups
		{
			get
			{
				string config = VisualInspectionConfig;
				return string.IsNullOrEmpty(config) ? Enumerable.Empty<IDictionary<string, object>>() : JsonFactory.ParseAsArray(config).OfType<IDictionary<string, object>>();
			}
		}

		/// <summary>
		/// Groups that may be placed on the image (all configured groups unless "droppable" is false).
		/// </summary>
		public IEnumerable<string> DroppableVisualInspectionGroups
		{
			get { return VisualInspectionGroups.Where(g => JsonFactory.GetStringProperty(g, "droppable") != "false" && !(g.TryGetValue("droppable", out var d) && false.Equals(d))).Select(g => JsonFactory.GetStringProperty(g, "name")).Where(n => !string.IsNullOrEmpty(n)); }
		}

		/// <summary>
		/// Groups that must be placed on the image at least once.
		/// </summary>
		public List<string> RequiredVisualInspectionGroupNames
		{
			get { return VisualInspectionGroups.Where(g => JsonFactory.IsPropertyTrue(g, "required")).Select(g => JsonFactory.GetStringProperty(g, "name")).ToList(); }
		}

		/// <summary>
		/// Static questions show an image of the template, shared by all instances of a repeated group;
		/// their names start with "static".
		/// </summary>
		public static bool IsStaticQuestionName(string name)
		{
			return name != null && name.StartsWith("static", StringComparison.OrdinalIgnoreCase);
		}

		public bool IsStatic
		{
			get { return IsStaticQuestionName(TemplateName); }
		}

		/// <summary>
		/// The id reference the answer was loaded with; kept over a change of the answer text.
		/// </summary>
		public object RawIdValue { get; set; }

		/// <summary>
		/// Text questions: the longest answer, "renvaren_maxlength" or the field's default.
		/// </summary>
		public int MaxLength
		{
			get { return GetQuestionProperty<int?>("renvaren_maxlength") ?? (Type == CrmType.Memo ? 1048576 : 4000); }
		}

		public AttachmentModel AttachmentModel
		{
			get { return Metadata.Models.GetAttachmentModel(AttachmentEntity, true); }
		}

		/// <summary>
		/// Serialized fields (without the prefix) and the defaults that are left out.
		/// </summary>
		internal readonly static Dictionary<string, object> JsonFieldsMap = new Dictionary<string, object>
		{
			{ "answeredon", null },
			{ "description", "" },
			{ "displayformat", OptionBase },
			{ "index", 0 },
			{ "isseparator", false },
			{ "kind", null },
			{ "label", "" },
			{ "options", "" },
			{ "precision", 0 },
			{ "questiongroupid", null },
			{ "required", OptionBase },
			{ "score", decimal.Zero },
			{ "style", "" },
			{ "value", null },
			{ "visible", true },
		};

		/// <summary>
		/// A copy for another instance of a repeated group: new id, the group's index in the name,
		/// the answer reset to the default when asked.
		/// </summary>
		public Question Clone(QuestionGroup group, bool resetValue = false)
		{
			var q = (Question)Repository.CreateNewInstance();
			q.Copy(this);
			q[Meta.PrimaryKeyName] = Guid.NewGuid();
			q.MarkNew();
			q.TemplateEntity = TemplateEntity;
			q.Storage = Storage;
			q.Targets = Targets;
			q.GroupId = group;
			q.Name = QuestionBuilder.DuplicateName(Name, group.RepeatIndex);
			if (resetValue)
				q.ResetValueToDefault();
			q.IsDirty = true;
			return q;
		}
	}
}
