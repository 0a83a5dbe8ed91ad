using System;
using System.Collections.Generic;
using Renvaren.UI;
using System.IO;
using System.Globalization;
using System.Xml.Serialization;

namespace MobileCrm.UI
{
	/// <summary>
	/// Class responsible for creating controllers for data entities
	/// </summary>
	public class ControllerFactory
	{
		/// <summary>
		/// Holds one entity's registrations: slots 0 to 3 keep controller types by kind, slots 4 to
		/// 7 keep controller file paths by kind. For example, a chart file (kind 3) is stored at
		/// index 7.
		/// </summary>
		[Serializable]
		private class RegList
		{
			/// <summary>
			/// Index by kind (0 to 3) to read or write the controller type. Indices 4 to 7 belong
			/// to the file slots and are reached through AddFile and GetFile.
			/// </summary>
			public object this[int index] { get {return m_list[index];} set {m_list[index] = value;} }
			/// <summary>
			/// Kind must be 0 to 3, otherwise the index falls outside the eight-slot array.
			/// </summary>
			public void AddFile(int kind, object value){m_list[4+kind] = value;}
			public object GetFile(int kind){return m_list[4+kind];}
			object[] m_list = new object[8];
        }
        #region Singleton
        /// <summary>
        /// Created on first access through Instance and kept for the life of the process.
        /// </summary>
        private static ControllerFactory InstanceField;

        /// <summary>
        /// Singleton
        /// </summary>
        public static ControllerFactory Instance
        {
            get
            {
                if (InstanceField == null)
                    InstanceField = new ControllerFactory();
                return InstanceField;
            }
        }
        #endregion Singleton
        #region Type Registration
        /// <summary>
        /// Entity names match ignoring case, so "Account" and "account" share one registration.
        /// </summary>
        Dictionary<string, RegList> m_register = new Dictionary<string, RegList>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Registration kind
		/// </summary>
		private const int C_LIST = 0;
		/// <summary>
		/// Registration kind
		/// </summary>
		private const int C_FORM = 1;
		/// <summary>
		/// Registration kind
		/// </summary>
		private const int C_DETAIL = 2;
        /// <summary>
        /// Registration kind
        /// </summary>
        private const int C_CHART = 3;
		/// <summary>
		/// Last registration kind
		/// </summary>
		private const int C_LAST = 4;
		/// <summary>
		/// Path to the styles file
		/// </summary>
		public const string StylesPath = "Controllers\\Styles";
		/// <summary>
		/// Path to the application style file
		/// </summary>
		private const string AppStylePath = "Controllers\\AppStyle";
		/// <summary>
		/// Name of the default detail item style
		/// </summary>
		public const string DefaultItemStyleName = "Normal";
		/// <summary>
		/// Clears list of registered controller types.
		/// </summary>
		public void Clear()
		{
			// Drops every type and file registration. Loaded styles are kept.
			m_register.Clear();
		}

#region Creation of list
		/// <summary>
		/// Create a list controller for entity type
		/// </summary>
		/// <param name="entityName">Type of entity</param>
		/// <returns></returns>
        public BaseEntityList GetListController(string entityName)
        {
            return GetListController(entityName, null);
        }
		/// <summary>
		/// Create a list controller for entity type using specific list controller type
		/// </summary>
		/// <param name="entityName">Name of entity</param>
		/// <param name="entityListType">Type of list controller, uses the registered one if not forced</param>
		/// <param name="forceType">True to use the given type even if another type is registered</param>
		/// <returns>List controller type</returns>
		public BaseEntityList GetListController(string entityName, Type entityListType, bool forceType = false)
		{
			// When nothing is registered, the given type is passed through unchanged and the
			// controller file stays null.
			string controller = null;
			RegList rl;
			if(m_register.TryGetValue(entityName, out rl))
			{
				Type entityType = (Type)rl[C_LIST];
				// A registered type wins over the argument unless forceType is set. The registered
				// file is used in both cases.
				if(entityType != null && !forceType)
					entityListType = entityType;
				controller = (string)rl.GetFile(C_LIST);				
			}

			return BaseEntityList.CreateInstance(entityName, entityListType, controller);
		}
		#endregion Creation of list

        #region Creation of chart
        /// <summary>
        /// Create a controller for list entity chart type
        /// </summary>
        /// <param name="list">List controller</param>
        /// <returns>Chart controller type</returns>
        public DynamicEntityChart TryCreateChartController(BaseEntityList list)
        {
            string entityName = list.EntityName;
            // Returns null when the entity has neither a registered chart nor a private chart.
            if (this.HasChart(entityName))
            {
                DynamicEntityChart entityChart = GetChartController(entityName);
                entityChart.SetupAllowedViews(list.AllowedCharts);
                // The list passed in must implement IDynamicEntityList, or this cast throws.
                entityChart.PairedList = (IDynamicEntityList)list;
                return entityChart;
            }
            else
                return null;
        }
        /// <summary>
        /// Checks if a chart was registered for the particular entity or if the Configuration provides a private chart
        /// </summary>
        /// <param name="entityName">Name of entity</param>
        /// <returns></returns>
        public bool HasChart(string entityName)
        {
            // A chart counts when either a type or a file is registered under the chart kind.
            return this.HasController(entityName, C_CHART) ||
                DynamicEntityChart.PrivateChartEditor.HasPrivateChart(entityName);
        }
		/// <summary>
		/// Create a controller for list entity chart type
		/// </summary>
		/// <param name="entityName">Name of entity</param>
		/// <returns>Chart controller type</returns>
		public DynamicEntityChart GetChartController(string entityName)
		{
			Type entityType = null;
			string controller = null;
			RegList rl;
			if(m_register.TryGetValue(entityName, out rl))
			{
				entityType = (Type)rl[C_CHART];
				controller = (string)rl.GetFile(C_CHART);				
			}
			DynamicEntityChart rv;			
			// A registered chart type must derive from DynamicEntityChart and have a parameterless
			// constructor.
			if(entityType != null)
				rv = (DynamicEntityChart)Activator.CreateInstance(entityType);
			else
				rv = new DynamicEntityChart();
			rv.Initialize(entityName, controller);
			return rv;
		}
		#endregion Creation of chart
		#region Creation of form

		/// <summary>
		/// Query if controller exists for given entity type
		/// </summary>
		/// <param name="entityName">Name of entity</param>
		/// <returns>True if controller for entity exists</returns>
		public bool HasEditor(string entityName)
		{
			return this.HasController(entityName, C_FORM);
		}

		/// <summary>
		/// Create an entity form for entity type
		/// </summary>
		/// <param name="entityName">Type of entity</param>
		/// <returns></returns>
		public BaseEntityForm CreateEntityForm(string entityName, bool isDetailForm)
		{
			return this.CreateEntityForm(entityName, null, isDetailForm, null);
		}

		/// <summary>
		/// Create an entity form for entity type using specific entity form type
		/// </summary>
		/// <param name="entityName">Name of entity</param>
		/// <param name="entityFormType">Type of entity form, the registered one is used if present</param>
		/// <param name="isDetailForm">True if the form is a detail form</param>
		/// <param name="formName">Name of form, uses the registered one if not specified</param>
		/// <returns></returns>
		public BaseEntityForm CreateEntityForm(string entityName, Type entityFormType, bool isDetailForm, string formName = null)
		{
			// Under flexi forms no detail form is built here; callers get null.
			if (isDetailForm && Configuration.Instance.Settings.UseFlexiForms)
				return null;
			string controller = this.GetEntityFormConfiguration(entityName, ref entityFormType, isDetailForm);
			// Null means nothing is registered and no type was supplied.
			if (entityFormType == null && controller == null)
				return null;
            // An explicit form name replaces the registered file path. The form type resolved
            // above is still used.
            if (!string.IsNullOrEmpty(formName))
               controller = MakeFormPath(entityName, formName);
			return BaseEntityForm.CreateInstance(entityName, entityFormType, controller, isDetailForm);		
		}

		/// <summary>
		/// Builds the path to the entity form file
		/// </summary>
		/// <param name="entityName">Name of entity</param>
		/// <param name="formName">Name of form</param>
		/// <returns></returns>
		public static string MakeFormPath(string entityName, string formName)
		{
			// For example, ("account", "Main") on Android gives "Controllers/account.Main.form".
			return "Controllers" + Path.DirectorySeparatorChar + entityName + "." + formName + ".form";
		}
		/// <summary>
		/// Reads from the registered list type of entity form and the path to entity form.
		/// For simple work with the parameters do not use this method. See CreateEntityForm().
		/// </summary>
		/// <param name="entityName">Name of the entity whose form configuration is read</param>
		/// <param name="entityFormType">Type of the entity form</param>
		/// <param name="isDetailForm">True if the form is a detail form</param>
		/// <returns>Path to the entity form, or <code>null</code> if none is registered</returns>
		public string GetEntityFormConfiguration(string entityName, ref Type entityFormType, bool isDetailForm)
		{
			string controller = null;
			RegList rl;
			if (m_register.TryGetValue(entityName, out rl))
			{
				// Detail and edit forms are looked up under separate kinds. There is no fallback
				// from one to the other here.
				int kind = (isDetailForm) ? C_DETAIL : C_FORM;
				Type entityType = (Type)rl[kind];
				if (entityType != null) 
					entityFormType = entityType;
				controller = (string)rl.GetFile(kind);
			}
			return controller;
		}
		#endregion Creation of form

		/// <summary>
		/// Query if detail is registered for given entity type
		/// </summary>
		/// <param name="entityName">Name of entity</param>
		/// <returns>True if detail for entity exists</returns>
		public bool HasDetail(string entityName)
		{
			// A detail also counts as present when only an edit form is registered. Under flexi
			// forms only the form part can be true.
			return this.HasController(entityName, C_DETAIL) || this.HasController(entityName, C_FORM);
		}

		/// <summary>
		/// Query if any has controller type for given entity type
		/// </summary>
		/// <param name="entityName">Name of entity</param>
		/// <param name="kind">List/Form/Detail/Chart</param>
		/// <returns>True if controller for entity exists</returns>
		public bool HasController(string entityName, FormMode kind)
		{
			return HasController(entityName, (int)kind);
		}

		public bool HasController(string entityName, int kind)
		{
			// Flexi forms disable every detail registration, whatever was registered.
			if (kind == C_DETAIL && Configuration.Instance.Settings.UseFlexiForms)
				return false;
			RegList rl;
			// Either a type or a file under the kind is enough.
			return m_register.TryGetValue(entityName, out rl) && (rl[kind] != null || rl.GetFile(kind) != null);
		}
		/// <summary>
		/// Register a type or file that will act as the controller for given entity using specified kind
		/// </summary>
		/// <param name="entityName">Name of entity</param>
		/// <param name="kind">Kind under which the registration will be made</param>
		/// <param name="registration">Controller file name or controller type to use</param>
		/// <param name="isType">True if value is a Type, False if value is a file name</param>
		public void Register(string entityName, int kind, object registration, bool isType)
		{
			// Kind must be 0 to C_LAST - 1, because RegList slots are indexed directly by kind.
			if(kind < 0 || kind >= C_LAST)
				throw new
					InvalidOperationException(String.Format(CultureInfo.InvariantCulture,
					"Controller '{0} unknown kind '{1}'", registration, kind));

			RegList rl;
			if(!m_register.TryGetValue(entityName, out rl))
			{
				rl = new RegList();
				m_register.Add(entityName, rl);
			}
			// Type and file registrations are stored separately, so one kind can hold both. A
			// later call of the same sort replaces the earlier value.
			if(isType)
				rl[kind] = registration;
			else
				rl.AddFile(kind,registration);
		}
		#endregion Type Registration

		#region List coloring
		/// <summary>
		/// Styles for list rows. key is a string of concatenated code parts, value is a converted color
		/// </summary>
		public Dictionary<string, ListCellStyle> ListStyles { get; private set; }
		/// <summary>
		/// Indicates if selected styles are present in the styles file
		/// </summary>
		public bool HasSelectedListStyle { get; private set; }
		/// <summary>
		/// Styles for detail rows.
		/// </summary>
		public Dictionary<string, DetailViewItemStyle> DetailStyles { get; private set; }
		/// <summary>
		/// Get default detail row Style.
		/// </summary>
		public DetailViewItemStyle DefaultDetailItemStyle
		{
			get
			{
				DetailViewItemStyle rv;
				// Returns null if no "Normal" style exists. After DeserializeStyles has run, one
				// always does.
				DetailStyles.TryGetValue(DefaultItemStyleName, out rv);
				return rv;
			}
		}
		/// <summary>
		/// Get multi-line detail row Style.
		/// </summary>
		public DetailViewItemStyle MultiLineDetailItemStyle
		{
			get
			{
				DetailViewItemStyle rv;
				if(!DetailStyles.TryGetValue("MultiLine", out rv))
					rv = DefaultDetailItemStyle;
				return rv;
			}
		}
		/// <summary>
		/// Get detail row Style for wizard header tab.
		/// </summary>
		public DetailViewItemStyle WizardHeaderDetailItemStyle
		{
			get
			{
				DetailViewItemStyle rv;
				// A missing style is created as a clone and stored. Only on that first call are
				// the overrides below applied. Later calls get the stored instance unchanged.
				if(!GetDefaultStyle("WizardHeader", DefaultDetailItemStyle, out rv))
				{
					rv.LabelPosition = LabelPosition.Top;
					rv.LabelHorizontalAlignment = ContentAlignment.Left;
					rv.LabelAutoHeight = true;
				}
				return rv;
			}
		}
		/// <summary>
		/// Get detail row Style for wizard details tab.
		/// </summary>
		public DetailViewItemStyle WizardDetailsDetailItemStyle
		{
			get
			{
				DetailViewItemStyle rv;
				// Derives from the wizard header style, so it inherits the top label position
				// unless the styles file defines "WizardDetails".
				if(!GetDefaultStyle("WizardDetails", WizardHeaderDetailItemStyle, out rv))
				{
					rv.LabelForegroundColor = unchecked((int)0x80000001);
					rv.LabelFontWeight = FontWeight.Normal;
				}
				return rv;
			}
		}
		/// <summary>
		/// Get detail row Style without label.
		/// </summary>
		public DetailViewItemStyle NoLabelDetailItemStyle
		{
			get
			{
				DetailViewItemStyle rv;
				if(!GetDefaultStyle("NoLabelItem", DefaultDetailItemStyle, out rv))
				{
					rv.LabelPosition = LabelPosition.None;
				}
				return rv;
			}
		}
		/// <summary>
		/// Named styles of the login and system forms: the style of that name from the styles file,
		/// else a copy of the default style (the no-label one for LoginNoLabelStyle).
		/// </summary>
		DetailViewItemStyle NamedStyle(string name, DetailViewItemStyle parent = null)
		{
			DetailViewItemStyle rv;
			GetDefaultStyle(name, parent ?? DefaultDetailItemStyle, out rv);
			return rv;
		}

		public DetailViewItemStyle LoginButtonStylePrimary { get { return NamedStyle("LoginButtonStylePrimary"); } }
		public DetailViewItemStyle LoginButtonStyleSecondary { get { return NamedStyle("LoginButtonStyleSecondary"); } }
		public DetailViewItemStyle LoginButtonStyleTertiary { get { return NamedStyle("LoginButtonStyleTertiary"); } }
		public DetailViewItemStyle LoginGenericStyle { get { return NamedStyle("LoginGenericStyle"); } }
		public DetailViewItemStyle LoginSegmentedButtonStyle { get { return NamedStyle("LoginSegmentedButtonStyle"); } }
		public DetailViewItemStyle LoginNoLabelStyle { get { return NamedStyle("LoginNoLabelStyle", NoLabelDetailItemStyle); } }
		public DetailViewItemStyle LoginSwitchStyle { get { return NamedStyle("LoginSwitchStyle"); } }
		public DetailViewItemStyle LoginTextStyle { get { return NamedStyle("LoginTextStyle"); } }
		public DetailViewItemStyle LoginTextStylePrimary { get { return NamedStyle("LoginTextStylePrimary"); } }
		public DetailViewItemStyle SystemButtonStyle { get { return NamedStyle("SystemButtonStyle"); } }
		public DetailViewItemStyle SystemFilterButtonStyle { get { return NamedStyle("SystemFilterButtonStyle"); } }
		public DetailViewItemStyle SystemFilterDateTimeStyle { get { return NamedStyle("SystemFilterDateTimeStyle"); } }
		public DetailViewItemStyle SystemFilterDropdownStyle { get { return NamedStyle("SystemFilterDropdownStyle"); } }
		public DetailViewItemStyle SystemFilterFilledDropdownStyle { get { return NamedStyle("SystemFilterFilledDropdownStyle"); } }
		public DetailViewItemStyle SystemFilterLookupStyle { get { return NamedStyle("SystemFilterLookupStyle"); } }
		public DetailViewItemStyle SystemFilterResultStyle { get { return NamedStyle("SystemFilterResultStyle"); } }
		public DetailViewItemStyle SystemFilterSwitchStyle { get { return NamedStyle("SystemFilterSwitchStyle"); } }
		public DetailViewItemStyle SystemFilterTextFieldStyle { get { return NamedStyle("SystemFilterTextFieldStyle"); } }
		public ListCellStyle SystemListLinkStyle { get { return NamedListStyle("SystemListLinkStyle"); } }
		public ListCellStyle SystemListRowStyle { get { return NamedListStyle("SystemListRowStyle"); } }
		public DetailViewItemStyle SystemSegmentedButtonStyle { get { return NamedStyle("SystemSegmentedButtonStyle"); } }
		public DetailViewItemStyle SystemSortStyle { get { return NamedStyle("SystemSortStyle"); } }
		public DetailViewItemStyle SystemSpacerStyle { get { return NamedStyle("SystemSpacerStyle"); } }
		public DetailViewItemStyle SystemSwitchStyle { get { return NamedStyle("SystemSwitchStyle"); } }
		public DetailViewItemStyle SystemTextFieldStyle { get { return NamedStyle("SystemTextFieldStyle"); } }

		ListCellStyle NamedListStyle(string name)
		{
			ListCellStyle rv;
			if (!ListStyles.TryGetValue(name, out rv))
				ListStyles[name] = rv = new ListCellStyle() { Name = name, ForeColor = (int)Platform.Instance.AppStyle.ListForeground };
			return rv;
		}

		/// <summary>
		/// Loads the application style file (when there is one) into the platform's style and
		/// applies its list colors.
		/// </summary>
		public void InitializeAppStyle()
		{
			var style = DeserializeAppStyle();
			if (style != null)
				Platform.Instance.AppStyle = style;
			ListTemplateManager.ApplyStyle(Platform.Instance.AppStyle);
		}

		/// <summary>
		/// Get style if exists, if not so, then allocate it as copy of default.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="parentStyle"></param>
		/// <param name="itemStyle"></param>
		/// <returns></returns>
		bool GetDefaultStyle(string name, DetailViewItemStyle parentStyle, out DetailViewItemStyle itemStyle)
		{
			// The parent style must not be null, which holds once DetailStyles contains "Normal".
			if(!DetailStyles.TryGetValue(name, out itemStyle))
			{
				itemStyle = parentStyle.Clone();
				DetailStyles.Add(name, itemStyle);
				return false;
			}
			else
				return true;
		}

		/// <summary>
		/// Get detail item style by name
		/// </summary>
		public DetailViewItemStyle GetStyle(string name)
		{
			DetailViewItemStyle style = null;

			// Null, empty or unknown names fall back to the "Normal" style.
			if (string.IsNullOrEmpty(name) || !DetailStyles.TryGetValue(name, out style))
				style = DefaultDetailItemStyle;

			return style;
		}

		/// <summary>
		/// Read list colors and fonts from the styles file
		/// </summary>
		public void InitializeStyles()
		{
			// This replaces ListStyles and DetailStyles, so it must run before any style getter is
			// used.
			using(StreamReader reader = Configuration.Instance.OpenUIConfig(ControllerFactory.StylesPath))
				DeserializeStyles(reader);
		}

		public void AddDefaultListStyle(string name, int foreColor, int backColor, int fontSize, ContentAlignment vert, ContentAlignment horz)
		{
			Dictionary<string, ListCellStyle> styles = this.ListStyles;
			// An existing style with the same name is kept. Only missing names get this default.
			// The font size is scaled the same way as file values.
			if (!styles.ContainsKey(name))
				styles[name] = new ListCellStyle() { Name = name, ForeColor = foreColor, BackColor = backColor, FontSize = CalculatePlatformFontSize(fontSize),
					VerticalAlignment = vert, HorizontalAlignment = horz };
        }

        /// <summary>
		/// Read list colors and fonts from stream
		/// </summary>
		/// <param name="reader">reader with data</param>
		void DeserializeStyles(TextReader reader)
		{//for simplicity we don't support extending entities from other files
			// The first line must be exactly "V1" or "V2".
			string line = reader.ReadLine();
            if (line != "V1" && line != "V2")
				throw new InvalidOperationException("Invalid style file format");
			ListCellStyle listStyle = null;
			DetailViewItemStyle detailStyle = null;
			bool isSelected = false;
			IAppStyle appStyle = Platform.Instance.AppStyle;
			// Both dictionaries are replaced, not merged. A reload discards styles added by
			// AddDefaultListStyle or by the Wizard and NoLabel getters.
			Dictionary<string, ListCellStyle> listStyles = this.ListStyles = new Dictionary<string, ListCellStyle>();
			Dictionary<string, DetailViewItemStyle> detailStyles = this.DetailStyles = new Dictionary<string, DetailViewItemStyle>();
			HasSelectedListStyle = false;
			//Mandatory styles
			this.ListStyles["Hidden"] = new ListCellStyle() { Name = "Hidden", FontSize = 10f, IsVisible = false };

			while((line = reader.ReadLine()) != null)
			{
				string[] parts = line.Split('=');
				// A line starting with '#' begins a list style and one starting with '@' begins a
				// detail style. Any other line sets a property on the style begun most recently.
				// Property lines before the first header are ignored.
				if(line[0] == '#')//List
				{
					detailStyle = null;
					// isSelected stays in effect for the property lines that follow this header.
					string name = GetStyleName(parts[0].Substring(1));
					if(isSelected = name.EndsWith("Selected"))
						this.HasSelectedListStyle = true;
					if(parts.Length>1)
					{
						// "Name=Base" clones Base, which must be defined earlier in the file or be
						// "Hidden". Otherwise the dictionary lookup throws.
						listStyle = listStyles[parts[1]].Clone();
					}
					else
					{
						listStyle = new ListCellStyle()
						{
							FontSize = CalculatePlatformFontSize(10f),
							ForeColor = ListTemplateManager.Colors.ListForeground,
						};
						if(appStyle != null)
						{
							// Image cells use the selected-list foreground as their colour. In
							// non-selected styles, if that colour equals the list background, the
							// selected background is used instead so the image still stands out.
							if(name.IndexOf("Image") >= 0)
							{
								uint backColor = appStyle.ListSelForeground;
								if(!isSelected && backColor == appStyle.ListBackground)
									backColor = appStyle.ListSelBackground;
								listStyle.ForeColor = (int) backColor;
							}
						}
					}
					// The clone takes the new name. A repeated name replaces the earlier entry.
					listStyle.Name = name;
					listStyles[name] = listStyle;
				}
				else if(line[0] == '@')//Detail
				{
					listStyle = null;
					if(parts.Length > 1)
						detailStyle = detailStyles[parts[1]].Clone();
					else
						detailStyle = CreateDetailItemStyle();
					detailStyle.Name = GetStyleName(parts[0].Substring(1));
					detailStyles[detailStyle.Name] = detailStyle;

				}
				else if(listStyle != null)
				{
					// Property lines need an '='. An empty value leaves the property unchanged.
					string value = parts[1];
					if(string.IsNullOrEmpty(value))
						continue;
					switch(parts[0])
					{
						case "FontSize":
							listStyle.FontSize = CalculatePlatformFontSize(float.Parse(value, NumberFormatInfo.InvariantInfo));
							break;
						case "FontWeight":
							listStyle.FontWeight = (FontWeight) ParseInt(value);
							break;
						case "ForeColor":
							int foreColor = ParseInt(value);
							// Opaque black in a non-selected style is skipped, so the default list
							// foreground stays in effect.
							if(!isSelected && foreColor == unchecked((int)0xff000000))
								continue;
							listStyle.ForeColor = foreColor;
							break;
						case "BackColor":
							listStyle.BackColor = ParseInt(value);
							break;
						case "HorizontalAlignment":
							listStyle.HorizontalAlignment = (ContentAlignment) ParseInt(value);
							break;
						case "VerticalAlignment":
							listStyle.VerticalAlignment = (ContentAlignment) ParseInt(value);
							break;
						case "Format":
						case "FormatString":
							// A value starting with '@' is a localization key. For example, "@Due"
							// is replaced by the localized text for "Due".
							if(!string.IsNullOrEmpty(value) && value[0] == '@')
								value = Localization.Get(value.Substring(1));
							listStyle.FormatString = value;
							break;
						case "Folder":
							listStyle.Folder = value;
							break;
						case "AutoHeight":
							// Only a value starting with '1' is true.
							listStyle.AutoHeight = value[0] == '1';
							break;
						case "ImageQuery":
							listStyle.ImageQuery = value;
							break;
						case "BackgroundStyle":
							listStyle.BackgroundStyle = (ListCellBackgroundStyle) ParseInt(value);
							break;
						case "FontName":
							listStyle.FontName = value;
							break;
						default:
							break;
					}
				}
				else if (detailStyle != null)
				{
					string value = parts[1];
					// Shares the parsing rules with external callers of
					// ParseDetailItemStyleProperty.
					ParseDetailItemStyleProperty(detailStyle, parts[0], value);
				}
			}
			//Mandatory styles
			if(!detailStyles.ContainsKey(DefaultItemStyleName))
				detailStyles[DefaultItemStyleName] = CreateDetailItemStyle();
			// "Normal" and "MultiLine" are always present after loading. The style getters and
			// GetStyle rely on this.
			if(!detailStyles.ContainsKey("MultiLine"))
			{
				DetailViewItemStyle multiline = CreateDetailItemStyle();
				multiline.IsMultiLine = true;
				multiline.LabelHorizontalAlignment = ContentAlignment.Center;
				multiline.LabelPosition = LabelPosition.Top;
				detailStyles["MultiLine"] = multiline;
			}
			// Runs after all styles exist, so inherited and default styles are mirrored too. Each
			// style is swapped once.
			if(Platform.IsRightToLeft)
			{
				foreach(DetailViewItemStyle style in detailStyles.Values)
				{
					if(style.LabelPosition == LabelPosition.Left)
						style.LabelPosition = LabelPosition.Right;
					else if(style.LabelPosition == LabelPosition.Right)
						style.LabelPosition = LabelPosition.Left;
				}
			}
		}

        public static void ParseDetailItemStyleProperty(DetailViewItemStyle detailStyle, string propertyName, string value)
        {
            // An empty or null value leaves the property unchanged.
            if (string.IsNullOrEmpty(value))
                return;
            switch (propertyName)
            {
                case "IsMultiLine": detailStyle.IsMultiLine = value[0] == '1'; break;
                case "LabelAutoHeight": detailStyle.LabelAutoHeight = value[0] == '1'; break;
                case "LabelAutoWidth": detailStyle.LabelAutoWidth = value[0] == '1'; break;
                // File values are the enum index plus one. For example, 1 gives the first
                // LabelPosition value, and 0 leaves the current value.
                case "LabelPosition": { int id = ControllerFactory.ParseInt(value); if (id > 0) detailStyle.LabelPosition = (LabelPosition)(id - 1); break; }
                case "LabelHorizontalAlignment": { int id = ControllerFactory.ParseInt(value); if (id > 0) detailStyle.LabelHorizontalAlignment = (ContentAlignment)(id - 1); break; }
                case "EditorHorizontalAlignment": detailStyle.EditorHorizontalAlignment = (ContentAlignment)ControllerFactory.ParseInt(value); break;
                case "RelativeLabelFontSize": detailStyle.RelativeLabelFontSize = ControllerFactory.ParseInt(value); break;
                case "RelativeTextFontSize": detailStyle.RelativeTextFontSize = ControllerFactory.ParseInt(value); break;
                case "ImageQuery": detailStyle.ImageQuery = value; break;
                case "LabelFontWeight": detailStyle.LabelFontWeight = (FontWeight)ControllerFactory.ParseInt(value); break;
                case "EditorFontWeight": detailStyle.EditorFontWeight = (FontWeight)ControllerFactory.ParseInt(value); break;
                case "LabelForegroundColor": detailStyle.LabelForegroundColor = ControllerFactory.ParseInt(value); break;
                case "EditorForegroundColor": detailStyle.EditorForegroundColor = ControllerFactory.ParseInt(value); break;
                case "ErrorColor": detailStyle.ErrorColor = ControllerFactory.ParseInt(value); break;
                case "EditorDisabledColor": detailStyle.EditorDisabledColor = ControllerFactory.ParseInt(value); break;
                case "LinkColor": detailStyle.LinkColor = ControllerFactory.ParseInt(value); break;
                case "BackgroundColor": detailStyle.BackgroundColor = ControllerFactory.ParseInt(value); break;
                case "SeparatorColor": detailStyle.SeparatorColor = ControllerFactory.ParseInt(value); break;
                case "ImageBasePath": detailStyle.ImageBasePath = value; break;
                case "ComboBoxImageAlignment": detailStyle.PickerImageStyle = (ComboBoxImageAlignment)ControllerFactory.ParseInt(value); break;
                case "RadioButtonMaxCount": detailStyle.RadioButtonMaxCount = ControllerFactory.ParseInt(value); break;
                case "WrapText": detailStyle.WrapText = value[0] == '1'; break;
                case "MinuteIncrement": detailStyle.MinuteIncrement = ControllerFactory.ParseInt(value); break;
                case "BindingTrigger": { int id = ControllerFactory.ParseInt(value); if (id > 0) detailStyle.BindingTrigger = (BindingTrigger)(id - 1); break; }
                case "Columns":
                    {
                        // Expects "label;editor", for example "30%;70%". Both parts are required.
                        string[] columns = value.Split(';');
                        detailStyle.LabelWidth = new DetailGridLength(columns[0]);
                        detailStyle.EditorWidth = new DetailGridLength(columns[1]);
                    }
                    break;

                default:
                    // Keys ending in "FontName" set the label font when they start with "Label"
                    // and the editor font otherwise.
                    if (propertyName.EndsWith("FontName"))
                        if (propertyName.StartsWith("Label"))
                            detailStyle.LabelFontName = value;
                        else
                            detailStyle.EditorFontName = value;
                    break;
            }
        }

		#region –– reader helpers ––
		/// <summary>
		/// Colours come from the current app style, so Platform.Instance.AppStyle must be set
		/// before this is called.
		/// </summary>
		public static DetailViewItemStyle CreateDetailItemStyle()
		{
			DetailViewItemStyle rv = new DetailViewItemStyle()
			{
				LabelHorizontalAlignment = ContentAlignment.Right,
				LabelFontWeight = FontWeight.Bold,
			};
			IAppStyle style = Platform.Instance.AppStyle;
			rv.LabelForegroundColor = (int)style.FormItemLabelForeground;
			rv.EditorForegroundColor = (int)style.FormItemForeground;
			rv.ErrorColor = unchecked((int)0xffff0000);
			rv.EditorDisabledColor = (int)style.FormItemDisabled;
			rv.LinkColor = (int)style.FormItemLink;
			rv.SeparatorColor = (int)style.FormItemSeparator;
            rv.BackgroundColor = (int)style.FormItemBackground;
            rv.ButtonColor = (int)style.FormItemButton;
			rv.MinuteIncrement = 5;
			return rv;
		}

		/// <summary>
		/// Swaps Left and Right. Every other alignment is returned unchanged.
		/// </summary>
		static ContentAlignment MirrorRTLStyle(ContentAlignment align)
		{
			if(align == ContentAlignment.Left)
				align = ContentAlignment.Right;
			else if(align == ContentAlignment.Right)
				align = ContentAlignment.Left;
			return align;
		}
		#endregion reader helpers

		/// <summary>
		/// Converts the font size from px to device specific size
		/// </summary>
		/// <param name="value">Font size in px</param>
		/// <returns>Font size specific for device</returns>
		public static float CalculatePlatformFontSize(float value)
		{//arbitrary factor 1.5f seems to give font sizes comparable to CRM4.x and also renders ok on the device
			// The platform converts after scaling. For example, 10 px becomes 10 * 1.5 * 1.1934 =
			// 17.901.
			float compatibleFontSize = value * 1.5f * 1.1934f;
            return Platform.Instance.CalculateFontSize(compatibleFontSize);
		}
		#endregion Detail Style

		/// <summary>
		/// Read AppStyle from the application style file
		/// </summary>
		public static IAppStyle DeserializeAppStyle()
		{
            IAppStyle rv = null;
			// A missing app style file yields null instead of an exception.
			using(StreamReader reader = Configuration.Instance.OpenUIConfig(null, AppStylePath, true))
				if(reader != null)
				{
					rv = Platform.CreateAppStyleDelegate();
					rv.SetDefault(false);
					DeserializeAppStyle(reader, rv);
				}
			return rv;
		}

		/// <summary>
		/// Read AppStyle from stream
		/// </summary>
		/// <param name="reader">reader with data</param>
		/// <param name="style">style to fill</param>
		static void DeserializeAppStyle(StreamReader reader, IAppStyle style)
		{
			// Only "V1" is accepted. The format version inside the file comes from an optional
			// "Version" key, which defaults to 2.
			if (reader.ReadLine() != "V1")
				throw new InvalidOperationException("Invalid AppStyle file format");
			style.Version = 2;
			int version = 2;
			string line;
			while((line = reader.ReadLine()) != null)
			{
				string[] parts = line.Split('=');
				if (parts.Length < 2)
					continue;
				string name = GetStyleName(parts[0]);
				// Each line holds a "name=value" pair (other lines are skipped), and values are read as decimal integers.
				// For example, "-1" becomes 0xFFFFFFFF.
				uint value = (uint)ParseInt(parts[1]);
				switch(name)
				{
					case "TitleForeground":
                        style.TitleForeground = value;
						break;
					case "TitleBackground":
                        style.TitleBackground = value;
						break;
					case "ListForeground":
                        style.ListForeground = value;
						break;
					case "ListBackground":
                        style.ListBackground = value;
						break;
					case "ListSelForeground":
                        style.ListSelForeground = value;
						break;
					case "ListSelBackground":
                        style.ListSelBackground = value;
						break;
					case "ListSeparator":
                        style.ListSeparator = value;
						break;
					case "FormBackground":
                        style.FormBackground = value;
						break;
					case "FormItemBackground":
                        style.FormItemBackground = value;
						break;
					case "FormItemForeground":
                        style.FormItemForeground = value;
						break;
					case "FormItemLabelForeground":
                        style.FormItemLabelForeground = value;
						break;
					case "FormItemDisabled":
                        style.FormItemDisabled = value;
						break;
					case "FormItemLink":
                        style.FormItemLink = value;
						break;
					case "FormItemSeparator":
                        style.FormItemSeparator = value;
						break;
					case "SearchBackground":
                        style.SearchBackground = value;
						break;
					case "SearchForeground":
                        style.SearchForeground = value;
						break;
					case "SearchSelForeground":
                        style.SearchSelForeground = value;
						break;
					case "TabBackground":
                        style.TabBackground = value;
						break;
					case "TabForeground":
                        style.TabForeground = value;
						break;
					case "TabSelForeground":
                        style.TabSelForeground = value;
						break;
					case "GridBackground":
                        style.GridBackground = value;
						break;
					case "GridBorder":
                        style.GridBorder = value;
						break;
					case "ListHeaderForeground":
                        style.ListHeaderForeground = value;
						break;
					case "ListHeaderBackground":
                        style.ListHeaderBackground = value;
						break;
					case "FormItemButton":
                        style.FormItemButton = value;
						break;
					case "Version":
                        version = (int)value;
						break;
                    case "HomeListForeground":
                        style.HomeListForeground = value;
                        break;
                    case "HomeListBackground":
                        style.HomeListBackground = value;
                        break;
                    case "HomeListSelForeground":
                        style.HomeListSelForeground = value;
                        break;
                    case "HomeListSelBackground":
                        style.HomeListSelBackground = value;
                        break;
                    case "HomeListSeparator":
                        style.HomeListSeparator = value;
                        break;
				}
			}
            // Set after the loop, so it follows TitleBackground wherever that key appears in the
            // file.
            style.AppColorStart = style.TitleBackground;
			style.Initialize(version);
		}

		/// <summary>
		/// Use only part of the style name that represents the submet name. 
		/// For other parts of name are reserved for future
		/// </summary>
		/// <param name="styleName"></param>
		/// <returns></returns>
		static string GetStyleName(string styleName)
		{
			// "Header.android" becomes "Header". Names with any other suffix, or a leading dot,
			// are returned whole, so they don't match the plain name.
			int i = styleName.IndexOf('.');
			if(i > 0)
			{
				string subset = "android";//Not supporting other dots for list styles
				if(styleName.Length == (i + subset.Length + 1) && string.Compare(styleName, i+1, subset, 0, subset.Length, StringComparison.Ordinal) == 0)
					return styleName.Substring(0, i);
			}
			return styleName;

		}
		/// <summary>
		/// Decimal only, starting at index i, with an optional leading '-'. Every remaining
		/// character is treated as a digit. For example, "-255" becomes -255 and "" becomes 0.
		/// </summary>
		internal static int ParseInt(string input, int i=0)
		{
			int sign = 1;
			if(input.Length > i && input[i] == '-')
			{
				sign = -1;
				++i;
			}
			int rv = 0;
			while(i < input.Length)
			{
				rv = ((rv * 10) + input[i] - '0');
				++i;
			}
			return rv * sign;
		}
	}
}
