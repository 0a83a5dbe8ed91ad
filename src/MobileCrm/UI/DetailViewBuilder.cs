/*
 * Builds the fields of a detail form from an entity type, its CRM metadata and localized strings.
 * The Setup overloads resolve each requested field to a type, a metadata property and a label key.
 * They pass these to CreateDetailItem, which picks the item kind (combo box, link, text box, check
 * box, duration, numeric, date or view default) and adds the item to the view. The field-spec
 * overload also parses "name|style|options" strings and keeps a stack of open grids so that later
 * items nest inside them. SetupItemOptions reads a leading <options> XML block for grid placement.
 * Combo lists come from enum fields, status metadata or localization keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using MobileCrm.Data;
using MobileCrm.UI.Workflow;
using Renvaren.UI;

namespace MobileCrm.UI
{
	public static class DetailViewBuilder
	{
		/// <summary>
		/// Reads every public static field of the enum and unboxes each value as int, so the enum's
		/// underlying type must be int. The label key is baseLoc + "." + value, falling back to the
		/// field name. For example, member High = 2 with baseLoc "task.priority" looks up
		/// "task.priority.2". A member whose value is -1 gets a blank " " label.
		/// </summary>
		public static List<KeyValuePair<string, object>> GetListFromEnum(Type type, string baseLoc, bool bNullable = false)
		{
			List<KeyValuePair<string, object>> list = (from mi in type.GetFields(BindingFlags.Public | BindingFlags.Static)
			select new
			{
				mi = mi,
				v = mi.GetValue(null)
			} into x
			select new
			{
				V = (int)x.v,
				x = x
			} into x
			select new KeyValuePair<string, object>((x.V != -1) ? Localization.GetTextOrDefault(baseLoc + "." + x.V, x.x.mi.Name) : " ", x.x.v)).ToList();
			// The blank entry with a null value goes first so the combo can show "no value" as its
			// top choice.
			if (bNullable)
			{
				list.Insert(0, new KeyValuePair<string, object>(" ", null));
			}
			return list;
		}

		/// <summary>
		/// With no entity metadata (a type that is not a DynamicEntity), no property metadata is
		/// looked up at all.
		/// </summary>
		private static MetaProperty GetMetaProperty(PropertyInfo propInfo, MetaEntity entity)
		{
			if (entity == null)
			{
				return null;
			}
			return entity[propInfo.Name];
		}

		/// <summary>
		/// Metadata wins over reflection, so the label key uses the metadata entity's name rather
		/// than the declaring CLR type. For example, the result is "account.name".
		/// </summary>
		private static string GetLabelId(PropertyInfo propInfo, MetaProperty propMeta)
		{
			string entityName;
			string propertyName;
			if (propMeta != null)
			{
				entityName = propMeta.Entity.Name;
				propertyName = propMeta.Name;
			}
			else
			{
				entityName = propInfo.DeclaringType.Name;
				propertyName = propInfo.Name;
			}
			return entityName + "." + propertyName;
		}

		/// <summary>
		/// With a state, only the statuses allowed for that state are listed; without one, every
		/// status in the entity's state map is listed. Labels come from keys such as
		/// "incident.statuscode.5".
		/// </summary>
		public static List<KeyValuePair<string, object>> CreateStatusComboList(string entityName, int? state)
		{
			IList<int> statusList = state.HasValue ? Metadata.GetStatusList(entityName, state.Value) : Metadata.GetStateMap(entityName).Select(s => s.Status).ToList();
			List<KeyValuePair<string, object>> list = new List<KeyValuePair<string, object>>();
			foreach (int item in statusList)
			{
				string text = Localization.Get(entityName + ".statuscode." + item);
				list.Add(new KeyValuePair<string, object>(text, item));
			}
			return list;
		}

		public static void Setup(IDetailView view, Type type, params string[] fields)
		{
			Setup(view, ControllerFactory.Instance.DefaultDetailItemStyle, type, fields);
		}

		/// <summary>
		/// Property names that do not exist on the type are skipped silently, as are types for
		/// which no item can be created. Each item is bound and named by the property name and is
		/// editable only when the property has a setter.
		/// </summary>
		public static void Setup(IDetailView view, DetailViewItemStyle itemStyle, Type type, params string[] fields)
		{
			MetaEntity entity = type.IsSubclassOf(typeof(DynamicEntity)) ? Metadata.GetEntityFromType(type) : null;
			foreach (string text in fields)
			{
				PropertyInfo property = type.GetProperty(text);
				if (property != null)
				{
					bool isNullable = System.TypeExtensions.IsNullable(property.PropertyType);
					Type propertyType = System.TypeExtensions.StripNullable(property.PropertyType);
					MetaProperty metaProperty = GetMetaProperty(property, entity);
					// A field counts as required only when its metadata belongs to this exact
					// entity and its level is Required or SystemRequired.
					bool isRequired = metaProperty != null && metaProperty.Entity == entity && (metaProperty.Required == CrmLevel.Required || metaProperty.Required == CrmLevel.SystemRequired);
					string labelId = GetLabelId(property, metaProperty);
					IDetailItem detailItem = CreateDetailItem(view, labelId, propertyType, metaProperty, isNullable, isRequired);
					if (detailItem != null)
					{
						detailItem.DataMember = property.Name;
						detailItem.Name = property.Name;
						detailItem.IsEnabled = property.CanWrite;
						view.AddItem(detailItem, itemStyle);
					}
				}
			}
		}

		/// <summary>
		/// Scans the whole string table for keys of the form "entity.property.X". An
		/// invariant-culture integer suffix becomes an int value; any other suffix stays a string.
		/// For example, "lead.industrycode.3" gives 3, and "lead.industrycode.x" gives "x". The
		/// order follows the string table's enumeration.
		/// </summary>
		public static List<KeyValuePair<string, object>> CreatePropertyComboItems(MetaProperty meta, bool isNullable)
		{
			List<KeyValuePair<string, object>> list = new List<KeyValuePair<string, object>>();
			string prefix = meta.Entity.Name + "." + meta.Name + ".";
			foreach (KeyValuePair<string, string> item in Localization.StringTable)
			{
				if (item.Key.StartsWith(prefix, StringComparison.Ordinal))
				{
					string suffix = item.Key.Substring(prefix.Length);
					if (int.TryParse(suffix, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out int result))
					{
						list.Add(new KeyValuePair<string, object>(item.Value, result));
					}
					else
					{
						list.Add(new KeyValuePair<string, object>(item.Value, suffix));
					}
				}
			}
			// An int default value that none of the entries carries is added first with a blank
			// label, so the combo can still show it. In that case no "[Clear]" entry is added,
			// even for a nullable field.
			int? defaultValue = meta.DefaultValue as int?;
			if (defaultValue.HasValue && !list.Any((KeyValuePair<string, object> p) => p.Value.Equals(defaultValue.Value)))
			{
				list.Insert(0, new KeyValuePair<string, object>(" ", defaultValue.Value));
			}
			else if (isNullable)
			{
				list.Insert(0, new KeyValuePair<string, object>("[" + Localization.Get("Cmd.Clear") + "]", null));
			}
			return list;
		}

		/// <summary>
		/// Optional hook that is asked first for every item; returning null falls back to the
		/// built-in type mapping below.
		/// </summary>
		public static Func<IDetailView, Type, IDetailItem> CreateCustomItem;

		/// <summary>
		/// The branches are tested in order, and the order decides overlaps: an enum wins over
		/// picklist metadata, a string list wins over a plain text box, and a string property with
		/// PartyList metadata still becomes a text box. Label, IsNullable and Validate are applied
		/// to every returned item, including custom ones. Null is returned only when the view has
		/// no item for an otherwise unmapped type.
		/// </summary>
		public static IDetailItem CreateDetailItem(IDetailView view, string labelId, Type propertyType, MetaProperty meta, bool isNullable, bool isRequired, Func<DynamicEntity> getEntityDelegate = null)
		{
			IDetailItem detailItem;
			if (CreateCustomItem == null || (detailItem = CreateCustomItem(view, propertyType)) == null)
			{
				if (TypeEx.IsEnum(propertyType))
				{
					List<KeyValuePair<string, object>> list = GetListFromEnum(propertyType, labelId, isNullable);
					IDetailItemComboBox detailItemComboBox = view.CreateItem<IDetailItemComboBox>();
					detailItemComboBox.DisplayMember = "Key";
					detailItemComboBox.ValueMember = "Value";
					detailItemComboBox.ListDataSource = list;
					detailItem = detailItemComboBox;
				}
				else if (meta != null && (meta.Type == CrmType.Status || meta.Type == CrmType.Picklist))
				{
					IDetailItemComboBox picklistComboBox = view.CreateItem<IDetailItemComboBox>();
					picklistComboBox.DisplayMember = "Key";
					picklistComboBox.ValueMember = "Value";
					picklistComboBox.ListDataSource = CreatePropertyComboItems(meta, isNullable);
					detailItem = picklistComboBox;
				}
				else if (propertyType == typeof(IReference))
				{
					// Without metadata, targets stay null and the link handler gets no target
					// entities.
					string[] targets = meta?.Targets;
					IDetailItemLink detailItemLink = view.CreateItem<IDetailItemLink>();
					detailItemLink.Handler = new ItemReferenceLink(view, detailItemLink, isRequired, targets);
					detailItem = detailItemLink;
				}
				else if (propertyType == typeof(string) && meta != null && meta.IsStringList)
				{
					IDetailItemLink stringListLink = view.CreateItem<IDetailItemLink>();
					// The link item the view creates must also implement IDetailItemInlineLink, or
					// this cast throws.
					stringListLink.Handler = new DependentStringListController(view, (IDetailItemInlineLink)stringListLink, meta, getEntityDelegate);
					detailItem = stringListLink;
				}
				else if (propertyType == typeof(string))
				{
					IDetailItemTextBox detailItemTextBox = view.CreateItem<IDetailItemTextBox>();
					// Uses the metadata maximum as the length limit, cast to int, or 1000 when
					// there is no metadata or no maximum.
					detailItemTextBox.MaxLength = (int?)meta?.Maximum ?? 1000;
					// A "<labelId>.empty" string, when present and non-empty, supplies the hint
					// shown in an empty box.
					string placeholder = Localization.GetTextOrDefault(labelId + ".empty", null);
					if (!string.IsNullOrEmpty(placeholder))
					{
						detailItemTextBox.PlaceholderText = placeholder;
					}
					// Memo fields keep the default keyboard kind; other formats not listed below
					// do too.
					if (meta != null && meta.Type != CrmType.Memo)
					{
						CrmDisplayFormat format = meta.Format;
						if (format == CrmDisplayFormat.Email)
						{
							detailItemTextBox.Kind = ItemTextBoxKind.Email;
						}
						else if (format == CrmDisplayFormat.Phone)
						{
							detailItemTextBox.Kind = ItemTextBoxKind.Phone;
						}
						else if (format == CrmDisplayFormat.Url)
						{
							detailItemTextBox.Kind = ItemTextBoxKind.Url;
						}
						else if (format == CrmDisplayFormat.UPSZipCode)
						{
							detailItemTextBox.Kind = ItemTextBoxKind.PostCode;
						}
					}
					detailItem = detailItemTextBox;
				}
				else if (meta != null && meta.Type == CrmType.PartyList)
				{
					IDetailItemLink partyListLink = view.CreateItem<IDetailItemLink>();
					partyListLink.IsMultiline = meta.IsMultiParty;
					partyListLink.Handler = new ItemReferenceLink(view, partyListLink, isRequired, meta.Targets)
					{
						IntersectEntity = "activityparty",
						IsMultiParty = meta.IsMultiParty
					};
					detailItem = partyListLink;
				}
				else if ((meta != null && meta.Type == CrmType.Boolean) || propertyType == typeof(bool))
				{
					IDetailItemCheckBox detailItemCheckBox = view.CreateItem<IDetailItemCheckBox>();
					if (meta != null)
					{
						string keyPrefix = ((meta != null) ? (meta.Entity.Name + "." + meta.Name + ".") : (labelId + "."));
						detailItemCheckBox.TextUnchecked = Localization.GetTextOrDefault(keyPrefix + "0", string.Empty);
						detailItemCheckBox.TextChecked = Localization.GetTextOrDefault(keyPrefix + "1", string.Empty);
					}
					else
					{
						detailItemCheckBox.TextUnchecked = Localization.GetTextOrDefault(labelId + ".0", string.Empty);
						detailItemCheckBox.TextChecked = Localization.GetTextOrDefault(labelId + ".1", string.Empty);
					}
					detailItem = detailItemCheckBox;
				}
				else
				{
					// If the view offers no duration item, this falls through to the generic path.
					// There a numeric item still shows the minutes format, but without the
					// TimeSpan converter.
					if (meta != null && meta.Format == CrmDisplayFormat.Duration && (detailItem = view.CreateItem<IDetailItemDuration>()) != null)
					{
						((IDetailItemDuration)detailItem).Converter = DurationValueConverter;
					}
					else
					{
						// The view decides which item suits the type; null means the type is
						// unsupported, so no label or flags are applied.
						detailItem = view.CreateItem(propertyType);
						if (detailItem == null)
						{
							return null;
						}
						if (meta != null)
						{
							IDetailItemNumeric detailItemNumeric = detailItem as IDetailItemNumeric;
							if (detailItemNumeric != null)
							{
								if (meta.Minimum.HasValue)
								{
									detailItemNumeric.Minimum = (decimal)meta.Minimum.Value;
								}
								if (meta.Maximum.HasValue)
								{
									detailItemNumeric.Maximum = (decimal)meta.Maximum.Value;
								}
								int precision = meta.Precision;
								// A negative precision means none was set and is treated as 2. For
								// example, -1 becomes 2 decimal places and the format "{0:N2}".
								if (precision < 0)
								{
									precision = 2;
								}
								detailItemNumeric.DecimalPlaces = precision;
								detailItemNumeric.DisplayFormat = GetNumericFormatting(precision);
								// Duration overrides the numeric format set just above, so the
								// value is shown as minutes.
								if (meta.Format == CrmDisplayFormat.Duration)
								{
									detailItemNumeric.DisplayFormat = Localization.Get("FmtDurationMinutes");
								}
							}
							// DateOnly hides the time part, but only when the generic item is a
							// date-time item.
							if (meta.Format == CrmDisplayFormat.DateOnly)
							{
								IDetailItemDateTime detailItemDateTime = detailItem as IDetailItemDateTime;
								if (detailItemDateTime != null)
								{
									detailItemDateTime.Parts = ItemDateTimeParts.DateOnly;
								}
							}
						}
					}
				}
			}
			detailItem.Label = Localization.Get(labelId);
			detailItem.IsNullable = isNullable;
			detailItem.Validate = isRequired;
			return detailItem;
		}

		/// <summary>
		/// Converts between the stored TimeSpan and whole minutes: read needs a TimeSpan, and write
		/// needs a boxed int. Reading truncates toward zero, so 90.5 minutes gives 90. Writing 90
		/// gives a TimeSpan of 1.5 hours. Null passes through in both directions.
		/// </summary>
		internal static object DurationValueConverter(bool read, object value)
		{
			if (value == null)
			{
				return null;
			}
			if (read)
			{
				return (int)((TimeSpan)value).TotalMinutes;
			}
			return TimeSpan.FromMinutes((double)(int)value);
		}

		/// <summary>
		/// Cached composite formats for the common precisions 0 to 4, indexed by precision.
		/// </summary>
		private static string[] NumPrec = new string[5]
		{
			"{0:N0}",
			"{0:N1}",
			"{0:N2}",
			"{0:N3}",
			"{0:N4}"
		};

		internal static string GetNumericFormatting(int precision)
		{
			if (precision >= 0 && precision <= 4)
			{
				return NumPrec[precision];
			}
			// Precisions outside 0 to 4 are built on demand. For example, 6 gives "{0:N6}".
			return "{0:N" + precision + "}";
		}

		/// <summary>
		/// Each spec is "name", "name|options" or "name|style|options". A leading "$$" closes the
		/// innermost grid, "$" opens a grid, and "-" adds a separator labelled by the rest of the
		/// name. A "#" binds a CLR property of entityType, and "%" adds an image item. Any other
		/// name is a shared variable or a metadata attribute.
		/// </summary>
		public static void Setup(IDetailView view, MetaEntity metaEntity, Type entityType, EntityCustomVariable sharedVars, Func<DynamicEntity> getEntityDelegate = null, params string[] fields)
		{
			IDetailItemGrid detailItemGrid = null;
			IDetailView2 detailView = view as IDetailView2;
			// When the view supports auto grids with more than one column, one root grid is added
			// first. It has a single star column and one auto row per spec, counting specs that
			// produce no item. It uses a clone of the default style so the default style itself is
			// not changed. The root is not pushed on gridStack.
			if (detailView != null && detailView.AutoGridWidth > 0 && detailView.AutoGridColumns > 1)
			{
				detailItemGrid = view.CreateItem<IDetailItemGrid>();
				if (detailItemGrid != null)
				{
					detailItemGrid.SetGrid(new DetailGridLength[]
					{
						new DetailGridLength(1, DetailGridUnitType.Star)
					}, (from x in Enumerable.Range(0, fields.Length)
					select new DetailGridLength(1, DetailGridUnitType.Auto)).ToArray());
					DetailViewItemStyle gridStyle = ControllerFactory.Instance.DefaultDetailItemStyle.Clone();
					gridStyle.Name += "Grid";
					gridStyle.BackgroundColor = 0;
					view.AddItem(detailItemGrid, gridStyle);
					((IDetailView2)view).AutoGridRoot = detailItemGrid;
				}
			}
			Dictionary<string, DetailViewItemStyle> detailStyles = ControllerFactory.Instance.DetailStyles;
			List<IDetailItemGrid> gridStack = null;
			foreach (string fieldSpec in fields)
			{
				string fieldName = fieldSpec;
				string options = null;
				string styleName = null;
				// A separator only counts after the first character. For example, "name|Wide|x"
				// gives style "Wide" and options "x". "name|x" gives no style and options "x".
				// "name|" gives neither. "name||x" gives an empty style, which later falls back to
				// the default.
				int nameEnd = fieldName.IndexOf('|');
				if (nameEnd > 0)
				{
					int styleEnd = fieldName.IndexOf('|', nameEnd + 1);
					if (styleEnd >= 0)
					{
						styleName = fieldName.Substring(nameEnd + 1, styleEnd - nameEnd - 1);
					}
					else
					{
						styleEnd = nameEnd;
					}
					if (styleEnd + 1 < fieldName.Length)
					{
						options = fieldName.Substring(styleEnd + 1);
					}
					fieldName = fieldSpec.Substring(0, nameEnd);
				}
				MetaProperty metaProperty = null;
				IDetailItem detailItem;
				// Field names must be non-empty because the first character is read directly.
				if (fieldName[0] == '$')
				{
					if (fieldName.Length > 1 && fieldName[1] == '$')
					{
						// "$$" with no open grid is ignored, and it never produces an item.
						if (gridStack != null && gridStack.Count > 0)
						{
							gridStack.RemoveAt(gridStack.Count - 1);
						}
						continue;
					}
					// A "$" grid still gets its style and options, and it becomes the current
					// container once it has been added.
					if ((detailItem = view.CreateItem<IDetailItemGrid>()) == null)
					{
						continue;
					}
				}
				else if (fieldName[0] == '-')
				{
					if ((detailItem = view.CreateItem(typeof(IDetailItemSeparator))) == null)
					{
						continue;
					}
					detailItem.Label = Localization.Get(fieldName.Substring(1));
				}
				else
				{
					PropertyInfo propertyInfo = null;
					bool isNullable = false;
					bool isEditable = true;
					Type type = null;
					string labelId = null;
					if (fieldName[0] == '#')
					{
						// The name after "#" must be a property of entityType, since its
						// PropertyType is read without a null check.
						fieldName = fieldName.Substring(1);
						propertyInfo = entityType.GetProperty(fieldName);
						metaProperty = GetMetaProperty(propertyInfo, metaEntity);
						isNullable = System.TypeExtensions.IsNullable(propertyInfo.PropertyType);
						type = System.TypeExtensions.StripNullable(propertyInfo.PropertyType);
						// For this branch and the ones below, isEditable ends up in IsEnabled.
						isEditable = propertyInfo.CanWrite;
					}
					else if (fieldName[0] == '%')
					{
						// Image items have no metadata or binding; the rest of the name is used
						// directly as the label key.
						type = typeof(IDetailItemImage);
						isNullable = false;
						isEditable = true;
						labelId = fieldName.Substring(1);
					}
					else
					{
						// Shared variables are consulted first and may supply metadata, a type and
						// a label key. Otherwise the name is looked up on metaEntity, which must
						// then be non-null.
						if (sharedVars == null || !sharedVars.TryGetInfo(fieldName, out metaProperty, out type, out labelId))
						{
							metaProperty = metaEntity[fieldName];
						}
						if (metaProperty != null)
						{
							// When metadata exists, its native type and nullability replace
							// anything the shared variable supplied.
							type = metaProperty.NativeType;
							isNullable = metaProperty.IsNullable;
							// Editable when the attribute allows Create or Update.
							isEditable = ((metaProperty.Permission & (PropertyPermission.Create | PropertyPermission.Update)) != 0);
						}
					}
					// Names that resolve to nothing are skipped without adding an item.
					if (propertyInfo == null && metaProperty == null && labelId == null)
					{
						continue;
					}
					if (labelId == null)
					{
						labelId = GetLabelId(propertyInfo, metaProperty);
					}
					bool isRequired = metaProperty != null && metaProperty.Entity == metaEntity && (metaProperty.Required == CrmLevel.Required || metaProperty.Required == CrmLevel.SystemRequired);
					detailItem = CreateDetailItem(view, labelId, type, metaProperty, isNullable, isRequired, getEntityDelegate);
					if (detailItem == null)
					{
						continue;
					}
					// Only "#" properties get a DataMember.
					if (propertyInfo != null)
					{
						detailItem.DataMember = fieldName;
					}
					detailItem.IsEnabled = isEditable;
				}
				// This runs before Name is set, and it may cut the leading
				// "<options>...</options>" block from options; whatever remains is passed on as link
				// view settings.
				SetupItemOptions(detailItem, ref options);
				// After SetupItemOptions, any remaining options configure the allowed views of a
				// reference link. Without metadata, the link may target every readable entity that
				// is neither an activity nor an intersect entity.
				if (options != null)
				{
					IDetailItemLink detailItemLink;
					if ((detailItemLink = (detailItem as IDetailItemLink)) != null && detailItemLink.Handler is ItemReferenceLink itemReferenceLink)
					{
						itemReferenceLink.SetupAllowedViews(options);
						if (metaProperty == null)
						{
							itemReferenceLink.Targets = (from e in Metadata.Entities.Values
							where e.CanRead() && (e.Attributes & (Renvaren.Common.EntityAttributes.IsActivity | Renvaren.Common.EntityAttributes.IsIntersect)) == 0
							select e.Name).ToArray();
						}
					}
				}
				// Only the "#" prefix is stripped from the name; names such as "-Section" or "$"
				// keep their prefix.
				detailItem.Name = fieldName;
				if (string.IsNullOrEmpty(styleName))
				{
					// The default style is "Normal", or "MultiLine" for Html, RichText or Memo
					// fields. When no styles are registered, the lookup finds nothing, so text
					// boxes get five lines directly instead.
					styleName = "Normal";
					if (metaProperty != null)
					{
						CrmDisplayFormat format = metaProperty.Format;
						if (format == CrmDisplayFormat.Html || format == CrmDisplayFormat.RichText || metaProperty.Type == CrmType.Memo)
						{
							styleName = "MultiLine";
							if (detailStyles.Count == 0)
							{
								IDetailItemTextBox detailItemTextBox;
								if ((detailItemTextBox = (detailItem as IDetailItemTextBox)) != null)
								{
									detailItemTextBox.NumberOfLines = 5;
								}
							}
						}
					}
				}
				DetailViewItemStyle itemStyle = null;
				detailStyles.TryGetValue(styleName, out itemStyle);
				// With labels aligned with the text, the label doubles as the placeholder unless
				// one was already set.
				if (itemStyle != null && itemStyle.LabelPosition == LabelPosition.AlignedWithText)
				{
					IDetailItemTextBox detailItemTextBox;
					if ((detailItemTextBox = (detailItem as IDetailItemTextBox)) != null && string.IsNullOrEmpty(detailItemTextBox.PlaceholderText))
					{
						detailItemTextBox.PlaceholderText = detailItemTextBox.Label;
					}
				}
				// While a grid is open, items are appended to the innermost grid instead of the
				// view. This needs the view to be an IDetailView2.
				if (gridStack != null && gridStack.Count > 0)
				{
					((IDetailView2)view).InsertItem(gridStack[gridStack.Count - 1], -1, detailItem, itemStyle);
				}
				else
				{
					view.AddItem(detailItem, itemStyle);
				}
				IDetailItemGrid itemGrid;
				// A grid is pushed only after it has been added, so a nested grid is placed inside
				// its parent first.
				if ((itemGrid = (detailItem as IDetailItemGrid)) != null)
				{
					if (gridStack == null)
					{
						gridStack = new List<IDetailItemGrid>();
					}
					gridStack.Add(itemGrid);
				}
			}
		}

		/// <summary>
		/// Only grid-aware items are touched. Separators and multi-line text boxes are switched to
		/// column layout.
		/// </summary>
		private static void SetupItemOptions(IDetailItem item, ref string options)
		{
			IDetailItemGridSupport detailItemGridSupport = item as IDetailItemGridSupport;
			if (detailItemGridSupport == null)
			{
				return;
			}
			if (item is IDetailItemSeparator || (item as IDetailItemTextBox)?.NumberOfLines > 1)
			{
				detailItemGridSupport.AutoGridLayout = AutoGridLayout.Columns;
			}
			// For example, "<options><grid>0;1;2;1</grid></options>rest" sets Column 0, Row 1,
			// ColSpan 2 and RowSpan 1, and leaves options as "rest". Without a closing tag,
			// nothing is parsed and options stay unchanged.
			if (options != null && options.StartsWith("<options>", StringComparison.Ordinal))
			{
				int optionsEnd = options.IndexOf("</options>");
				if (optionsEnd > 0)
				{
					optionsEnd += "</options>".Length;
					string xml = options.Substring(0, optionsEnd);
					options = options.Substring(optionsEnd);
					using (StringReader input = new StringReader(xml))
					{
						XmlReader xmlReader = XmlReader.Create(input, new XmlReaderSettings
						{
							IgnoreComments = true,
							IgnoreProcessingInstructions = true,
							IgnoreWhitespace = true
						});
						// Consumes the <options> element. The loop then reads child elements until
						// it reaches a non-element node such as the closing tag, because each
						// Read/Skip call moves past the element it handles.
						xmlReader.ReadStartElement();
						string columns = null;
						string rows = null;
						while (xmlReader.NodeType == XmlNodeType.Element)
						{
							string localName = xmlReader.LocalName;
							if (localName == "autogrid")
							{
								detailItemGridSupport.AutoGridLayout = (AutoGridLayout)xmlReader.ReadElementContentAsInt();
							}
							else if (localName == "grid")
							{
								string[] gridParts = xmlReader.ReadElementContentAsString().Split(new char[1]
								{
									';'
								});
								detailItemGridSupport.Column = int.Parse(gridParts[0]);
								detailItemGridSupport.Row = int.Parse(gridParts[1]);
								detailItemGridSupport.ColSpan = int.Parse(gridParts[2]);
								detailItemGridSupport.RowSpan = int.Parse(gridParts[3]);
							}
							else if (localName == "columns")
							{
								columns = xmlReader.ReadElementContentAsString();
							}
							else if (localName == "rows")
							{
								rows = xmlReader.ReadElementContentAsString();
							}
							else
							{
								xmlReader.Skip();
							}
						}
						// Column and row definitions apply only when both are given. The item must
						// then be a grid, or the cast throws.
						if (rows != null && columns != null)
						{
							((IDetailItemGrid)detailItemGridSupport).SetGrid((from x in columns.Split(';')
							select new DetailGridLength(x)).ToArray(), (from x in rows.Split(';')
							select new DetailGridLength(x)).ToArray());
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds a reference link labelled "entity.property" that is always nullable and enabled.
		/// The value is assigned only after the item has been added to the view.
		/// </summary>
		public static IDetailItem AddLinkItem(IDetailView detailView, MetaProperty propMeta, bool required, bool allowLinkClick, object value, DetailViewItemStyle style)
		{
			IDetailItemLink item = (IDetailItemLink)CreateDetailItem(detailView, propMeta.Entity.Name + "." + propMeta.Name, typeof(IReference), propMeta, true, required);
			item.Name = propMeta.Name;
			item.IsEnabled = true;
			((ItemReferenceLink)item.Handler).AllowLinkClick = allowLinkClick;
			detailView.AddItem(item, style);
			item.Value = value;
			return item;
		}
	}
}
