using System;
using System.Collections.Generic;
using System.Linq;

using Renvaren.UI;
using MobileCrm.UI.Workflow;
using Renvaren.Data;
using MobileCrm.Data;

namespace MobileCrm.UI.Questionnaire
{
	/// <summary>
	/// Helpers for converting a Question into a DetailViewItem and a whole questionnaire into a DetailView.
	/// </summary>
	class QuestionBuilder
    {
        /// <summary>
        /// Builds the list of key/label pairs used for drop-downs and check box captions. Options
        /// come as "value;label;value;label", and the question's own Options take precedence over
        /// defaultOptions. Example: "1;Yes;2;No" gives ("Yes",1), ("No",2) when picklist is true.
        /// </summary>
        internal static List<KeyValuePair<String, Object>> CreatePropertyComboItems(Question meta, bool isNullable, string defaultOptions, bool picklist)
        {
            List<KeyValuePair<String, Object>> items = new List<KeyValuePair<string, object>>();
			var options = defaultOptions;
			if (meta != null && !string.IsNullOrEmpty(meta.Options))
				options = meta.Options;
			if (!string.IsNullOrEmpty(options))
			{
				string[] numbers = options.Split(';');
				// Pairs are read two at a time, so a trailing value without a label is dropped.
				for (int i = 0; i < numbers.Length - 1; i+=2)
				{
					// Picklist values are never decoded because they must parse as integers;
					// int.Parse throws on a non-numeric value.
					string optionValue = picklist ? numbers[i] : DecodeOption(numbers[i]);
					string optionLabel = DecodeOption(numbers[i + 1]);
					// An empty label falls back to the value, so "3;" still shows "3".
					if (string.IsNullOrEmpty(optionLabel))
						optionLabel = optionValue;
					optionLabel = Engine.GetRuleLocalizedText(optionLabel);
					if (picklist)
						items.Add(new KeyValuePair<string, Object>(optionLabel, int.Parse(optionValue)));
					else
						items.Add(new KeyValuePair<string, Object>(optionLabel, optionValue));
				}
			}
			// The clear entry is inserted first with a null value so choosing it empties the
			// field.
			if (isNullable)
				items.Insert(0, new KeyValuePair<string, Object>("[" + Localization.Get("Cmd.Clear") + "]", null));
            return items;
        }

		/// <summary>
		/// Enhanced CSV option decoder. &amp#; is decoded to &amp;,
		/// and &semi#; is decoded to a semicolon.
		/// </summary>
		/// <param name="label">Encoded string</param>
		/// <returns>Decoded string</returns>
		public static string DecodeOption(string label)
		{
			// Example: "A&amp#B&semi#C" becomes "A&B;C". Because the split on ';' happens before
			// decoding, encoded semicolons survive inside a single option.
			return label.Replace("&amp#", "&").Replace("&semi#", ";");
		}

		/// <summary>
		/// Factory method for setting up more specific properties of the DetailViewItem on behalf of a Question.
		/// </summary>
		/// <param name="view">Current DetailView</param>
		/// <param name="meta">Question being translated.</param>
		/// <returns>New DetailItem. Caller may need to set some more properties.</returns>
		public static IDetailItem CreateDetailItem(IDetailView view, Question meta)
		{
			IDetailItem item = null;
			bool validate = meta.Required == CrmLevel.Required;
			// A question without a default value may be cleared; check boxes override this to
			// false further down.
			bool isNullable = meta.DefaultValue == null;

			if (meta.IsImage)
			{
				item = view.CreateItem<IDetailItemImage>();
			}
			else if (meta.IsSeparator)
			{
				if (meta.Type == CrmType.Lookup)
				{
					IDetailItemLink it = view.CreateItem<IDetailItemLink>();
					// A reference-typed separator becomes a clickable static link; Options holds
					// "label;url" or just a url.
					it.Handler = new StaticLinkHandler(meta.Options ?? "Vendor Home;https://www.vendor.example");
					// The item's value is set to itself so the link has a non-null value to render
					// and click.
					it.Value = it;
					item = it;
				}
				else
					item = view.CreateItem(typeof(IDetailItemSeparator));
			}
			else if (meta.Type == CrmType.State || meta.Type == CrmType.Status || meta.Type == CrmType.Picklist)
			{
				IDetailItemComboBox combo = view.CreateItem<IDetailItemComboBox>();
				combo.DisplayMember = "Key";
				combo.ValueMember = "Value";
				combo.ListDataSource = CreatePropertyComboItems(meta, isNullable, null, true);
				item = combo;
			}
			else if (meta.Type == CrmType.Lookup)
			{
				string options = meta.Options;
				IDetailItemLink link = view.CreateItem<IDetailItemLink>();
				var ctrl = new ItemReferenceLink(view, link, validate, meta.Targets);
				ctrl.CustomRelationship = o => 
				{
					return new Relationship("") { CustomMacro = strVar =>
					{
						var questionnaire = meta.Questionnaire as Questionnaire;
						// Resolves macros like "Question.<name>.<rest>" to the value of the named
						// question; the name is the text between the first dot, at index 9, and
						// the next dot.
						if (questionnaire != null && strVar.StartsWith("Question."))
						{
							// If no second dot follows, IndexOf returns -1 and Substring throws.
							int index = strVar.IndexOf('.', 9);
							var qname = strVar.Substring(9, index - 9);
							var question = questionnaire.Questions.Cast<Question>().FirstOrDefault(q=>q.Name == qname);
							if (question != null)
								return question.Value;
						}
						// Anything that is not a question reference is returned unchanged.
						return strVar;
					}
					};
				};
				// Options that start with '<' are treated as a view setup for the allowed record
				// lists.
				if (!string.IsNullOrEmpty(options) && options[0] == '<')
				{
					ctrl.SetupAllowedViews(options);
				}
				link.Handler = ctrl;
				item = link;
			}
			else if (meta.Type == CrmType.String && MetaProperty.IsStringListFormat(meta.Format))
			{
				IDetailItemLink link = view.CreateItem<IDetailItemLink>();
				link.Handler = new QuestionStringListController(view, (IDetailItemInlineLink)link, meta);
				item = link;
			}
			else if (meta.Type == CrmType.String || meta.Type == CrmType.Memo)
			{
				IDetailItemTextBox tb = view.CreateItem<IDetailItemTextBox>();
				tb.MaxLength = meta.MaxLength;
				if (meta.Type != CrmType.Memo)
				{
					if (meta.Format == CrmDisplayFormat.Email)
						tb.Kind = ItemTextBoxKind.Email;
					else if (meta.Format == CrmDisplayFormat.Url)
						tb.Kind = ItemTextBoxKind.Url;
					else if (meta.Format == CrmDisplayFormat.Phone)
						tb.Kind = ItemTextBoxKind.Phone;
					else if (meta.Format == CrmDisplayFormat.Ssn)
						tb.Kind = ItemTextBoxKind.Number;
				}
				item = tb;
			}
			else if (meta.Type == CrmType.Boolean)
			{
				IDetailItemCheckBox cb = view.CreateItem<IDetailItemCheckBox>();
				// The defaults give the unchecked caption at index 0 and the checked one at index
				// 1; the question's own Options must keep that order with at least two pairs.
				var booleanValues = CreatePropertyComboItems(meta, false, "0;@Setup.Off;1;@Setup.On", true);
				cb.TextUnchecked = booleanValues[0].Key;
				cb.TextChecked = booleanValues[1].Key;
				isNullable = false;
				item = cb;
			}
			else
			{
				IDetailItemDuration dur = null;
				if (meta.Format == CrmDisplayFormat.Duration)
				{
					dur = view.CreateItem<IDetailItemDuration>();
					item = dur;
					// CreateItem may return null when the view has no duration item; the code then
					// falls through to the native-type item.
					if (dur != null)
						dur.Converter = DetailViewBuilder.DurationValueConverter;
				}

				if (dur == null)
				{
					Type it = MetaProperty.GetNativeType(meta.Type);
					item = view.CreateItem(it);
					// Returns null for types the view cannot render; SetupView skips such
					// questions.
					if (item == null)
						return null;
					IDetailItemNumeric num = item as IDetailItemNumeric;
					if (num != null)
					{
						if (meta.Minimum.HasValue)
							num.Minimum = (decimal)meta.Minimum.Value;
						if (meta.Maximum.HasValue)
							num.Maximum = (decimal)meta.Maximum.Value;
						var prec = meta.Precision ?? 0;
						// A negative precision means two decimal places.
						if (prec < 0)
							prec = 2;
						num.DecimalPlaces = prec;
						num.DisplayFormat = DetailViewBuilder.GetNumericFormatting(prec);

						// Numeric durations show minutes instead of the generic numeric format.
						if (meta.Format == CrmDisplayFormat.Duration)
						{
							num.DisplayFormat = Localization.Get("FmtDurationMinutes");
						}
					}

					if (meta.Format == CrmDisplayFormat.DateOnly)
					{
						IDetailItemDateTime dt = item as IDetailItemDateTime;
						if (dt != null)
						{
							dt.Parts = ItemDateTimeParts.Date;
						}
					}
				}
			}

			//set control properties
			var label = meta.Name;                          //no standard getter for the localized label
			if (!string.IsNullOrEmpty(meta.Label))
				label = Engine.GetRuleLocalizedText(meta.Label);
			item.Label = label;
			item.IsNullable = isNullable;
			item.Validate = validate;
			return item;
		}


		/// <summary>
		/// Fills DetailView with DetailViewItems according to the table of Questions.
		/// </summary>
		/// <param name="view">The destination view.</param>
		/// <param name="fields">The IList&lt;Question&gt; from the questionnaire.</param>
		/// <param name="styles">List of style definitions.</param>
		public static void SetupView(IDetailView view, IList<Question> fields, Dictionary<string, DetailViewItemStyle> styles)
		{
			foreach (Question meta in fields)
			{
				bool enabled = !meta.IsSeparator;
				IDetailItem item = CreateDetailItem(view, meta);
				if (item == null)
					continue;

				// Reference fields are enabled only when at least one target entity is enabled.
				if (enabled && meta.Type.IsReference())
				{
					enabled = meta.Targets != null && meta.Targets.Any(Metadata.IsEntityEnabled);
				}
				item.IsEnabled = enabled;
				item.IsVisible = meta.IsVisible;
				item.Name = meta.Name;

				string style = meta.Style;
				if (string.IsNullOrEmpty(style))
				{
					style = "Normal";

					if (meta != null && (meta.Format == CrmDisplayFormat.Multiline || meta.Format == CrmDisplayFormat.File || meta.Type == CrmType.Memo))
					{
						style = "MultiLine";
						// An empty style table means the preview, where multiline boxes get a
						// fixed height of five lines.
						if (styles.Count == 0) // only for questionnaire preview
						{
							IDetailItemTextBox tbox;
							if ((tbox = item as IDetailItemTextBox) != null)
								tbox.NumberOfLines = 5;
						}
					}
				}

				DetailViewItemStyle itemStyle = null;
				styles.TryGetValue(style, out itemStyle);
				// With placeholder labels the label text moves into the empty placeholder so the
				// field stays identified.
				if (itemStyle != null && itemStyle.LabelPosition == LabelPosition.Placeholder)
				{
					var stext = item as IDetailItemTextBox;
					if (stext != null && String.IsNullOrEmpty(stext.PlaceholderText))
						stext.PlaceholderText = stext.Label;
				}

				// A help text becomes its own separator item, added just before its question.
				if (!string.IsNullOrEmpty(meta.Description))
				{
					IDetailItem helpItem = view.CreateItem(typeof(IDetailItemSeparator));
					helpItem.Label = Engine.GetRuleLocalizedText(meta.Description);
					helpItem.Name = DescriptionItemName(meta.Name);
					helpItem.IsVisible = meta.IsVisible;
					DetailViewItemStyle helpStyle;
					if (!styles.TryGetValue("QHelpText", out helpStyle))
					{
						// The help style is built once from "Normal" and cached in styles; a
						// missing "Normal" style throws here.
						helpStyle = styles["Normal"].Clone();
						helpStyle.Name = "QHelpText";
						helpStyle.LabelHorizontalAlignment = ContentAlignment.Left;
						helpStyle.LabelPosition = LabelPosition.AboveValue;
						helpStyle.LabelAutoHeight = true;
						styles[helpStyle.Name] = helpStyle;
					}
					view.AddItem(helpItem, helpStyle);
				}
				if (itemStyle == null)
					itemStyle = ControllerFactory.Instance.DefaultDetailItemStyle;
				view.AddItem(item, itemStyle);
			}
		}

		/// <summary>
		/// Generates a name for a description type label next to a control
		/// </summary>
		/// <param name="questionName"></param>
		/// <returns></returns>
		public static string DescriptionItemName(string questionName)
		{
			// The "-" prefix keeps help item names apart from the question names.
			return "-" + questionName;
		}

		/// <summary>
		/// Generates a name for a cloned question group with a distinct name suffix
		/// </summary>
		/// <param name="name">Source question name</param>
		/// <param name="index">1-based index of the clone</param>
		/// <returns></returns>
		public static string DuplicateName(string name, int index)
		{
			int dummyidx;
			// Any existing suffix is stripped first, so copies never stack. Example: ("Group#002",
			// 5) gives "Group#005".
			return StripDuplicateGroupName(name, out dummyidx) + "#" + index.ToString("000", System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Removes the suffix of a cloned group, determining the index of duplicate if it is one
		/// </summary>
		/// <param name="groupName">Source group name</param>
		/// <param name="copyIndex">1-based index of the clone or 0 if it is the original</param>
		/// <returns></returns>
		public static string StripDuplicateGroupName(string groupName, out int copyIndex)
		{
			int index = groupName.LastIndexOf('#');
			// Only a number after the last '#' counts as a copy suffix; "A#x" stays "A#x" with
			// copyIndex 0.
			if (index >= 0 && int.TryParse(groupName.Substring(index + 1), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out copyIndex))
			{
				groupName = groupName.Substring(0, index);
			}
			else
			{
				copyIndex = 0;
			}
			return groupName;
		}

	}
}
