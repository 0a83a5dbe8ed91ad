namespace Renvaren.UI
{
	/// <summary>
	/// Represents configurable style for an <see cref="IDetailItem"/>.
	/// </summary>
	public class DetailViewItemStyle : IDetailViewItemStyle
	{
		/// <summary>
		/// Creates the platform's item style; set by the platform.
		/// </summary>
		public static System.Func<IDetailViewItemStyle> Create;

		/// <summary>
		/// Alignment of the image shown by a combo box picker.
		/// </summary>
		public ComboBoxImageAlignment PickerImageStyle { get; set; }

		/// <summary>
		/// Name of an instance of this <see cref="DetailViewItemStyle"/> class. Serves as item identifier.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Specifies height of an item. Allowed values are 0..255.
		/// </summary>
		public int Height { get; set; }

		/// <summary>
		/// Specifies relative font size of the label. The relative font size is added to the font size specified in the theme file. Allowed values are -128..127.
		/// </summary>
		public int RelativeLabelFontSize { get; set; }

		/// <summary>
		/// Specifies relative font size of the text/editor. The relative font size is added to the font size specified in the theme file. Allowed values are -128..127.
		/// </summary>
		public int RelativeTextFontSize { get; set; }

		/// <summary>
		/// Specifies relative position of the label. 
		/// </summary>
		public LabelPosition LabelPosition { get; set; }

		/// <summary>
		/// Specifies whether the label should be scaled to fit to the label's content.
		/// Disabled by default.
		/// </summary>
		/// <seealso cref="LabelAutoWidth"/>
		public bool LabelAutoHeight { get; set; }

		/// <summary>
		/// If enabled, the label is scaled to fit its contents horizontally. This setting overrides the <see cref="LabelWidth"/> property.
		/// Disabled by default.
		/// </summary>
		/// <seealso cref="LabelAutoHeight"/>
		public bool LabelAutoWidth { get; set; }

		/// <summary>
		/// Specifies horizontal alignment of the label text. <see cref="ContentAlignment.Left"/> by default.
		/// </summary>
		public ContentAlignment LabelHorizontalAlignment { get; set; }

		/// <summary>
		/// Specifies horizontal alignment of the editor text. Not supported with <see cref="IDetailItemImage"/> since this type uses a fixed text alignment (center+middle). <see cref="ContentAlignment.Left"/> by default.
		/// </summary>
		public ContentAlignment EditorHorizontalAlignment { get; set; }

		/// <summary>
		/// Specifies whether multiple lines of text are allowed in the editor. This is valid only for the editors of type <b>edit box</b> and <b>combo box</b>. Disabled by default.
		/// </summary>
		public bool IsMultiLine { get; set; }

		/// <summary>
		/// When this value is not-null, the <see cref="IDetailItemImage"/> gets replaced by <see cref="IDetailItemImagePicker"/> with the specified image-choosing query.  
		/// When non-empty query like /Image/ is used, it gets invoked using javascript bridge like <c>View.SetItemValue(ItemName, ImageQueryResult)</c>.  
		/// When <see langword="null"/> query is used, the picker buttons are suppressed and image can be only edited by scanner. 
		/// </summary>
		public string ImageQuery { get; set; }


		/// <summary>
		/// Specifies the font weight of the label. <see cref="FontWeight.Bold"/> by default.
		/// </summary>
		public FontWeight LabelFontWeight { get; set; }

		/// <summary>
		/// Specifies the font weight of the editor text. <see cref="FontWeight.Bold"/> by default.
		/// </summary>
		public FontWeight EditorFontWeight { get; set; }

		/// <summary>
		/// Specifies if auto-correct should be applied on edit-box. Null by default.
		/// </summary>
		public bool? AutoCorrect { get; set; }

		/// <summary>
		/// Specifies label text color.
		/// </summary>
		public int LabelForegroundColor { get; set; }

		/// <summary>
		/// Specifies editor text color.
		/// </summary>
		public int EditorForegroundColor { get; set; }

		/// <summary>
		/// Specifies editor background color.
		/// </summary>
		public int EditorBackgroundColor { get; set; }

		/// <summary>
		/// Radius of circle for rounded corners. Use for example the <see cref="ThemeFile.AppBar"/> value to get an uniform control shape.
		/// </summary>
		public int EditorCornerRadius { get; set; }

		/// <summary>
		/// Specifies editor border color. Use for example the <see cref="ThemeFile.AppBar"/> value to get an uniform control shape.
		/// </summary>
		public int EditorBorderColor { get; set; }

		/// <summary>
		/// Specifies editor border width. Use with <see cref="EditorBorderColor"/> property.
		/// </summary>
		public int EditorBorderWidth { get; set; }

		/// <summary>
		/// Specifies error message text color.
		/// </summary>
		public int ErrorColor { get; set; }

		/// <summary>
		/// Specifies editor text color when editor is disabled.
		/// </summary>
		public int EditorDisabledColor { get; set; }

		/// <summary>
		/// Specifies link text color.
		/// </summary>
		public int LinkColor { get; set; }

		/// <summary>
		/// Specifies detail button text color.
		/// </summary>
		public int ButtonColor { get; set; }

		/// <summary>
		/// Specifies detail item background color.
		/// </summary>
		public int BackgroundColor { get; set; }

		/// <summary>
		/// Specifies detail item separator color.
		/// </summary>
		public int SeparatorColor { get; set; }

		/// <summary>
		/// Specifies when the change of the value should be send (on edit text changed or on focus lost).
		/// </summary>
		public BindingTrigger? BindingTrigger { get; set; }

		/// <summary>
		/// Specifies width of the label. This property is not effective if the <see cref="LabelAutoWidth"/> is <see langword="true"/> or if this item is displayed in vertical <see cref="IDetailView"/>.
		/// </summary>
		public DetailGridLength? LabelWidth { get; set; }

		/// <summary>
		/// Specifies width of the editor. This property is not effective if the <see cref="LabelAutoWidth"/> is <see langword="true"/>.
		/// </summary>
		public DetailGridLength? EditorWidth { get; set; }

		/// <summary>
		/// Specifies font name of label. If null, parent detail view font is used.
		/// </summary>
		public string LabelFontName { get; set; }

		/// <summary>
		/// Specifies font name of editor. If null, parent detail view font is used.
		/// </summary>
		public string EditorFontName { get; set; }

		/// <summary>
		/// Returns a shallow copy of <c>this</c>
		/// </summary>
		public DetailViewItemStyle Clone()
		{
			// Shallow copy, but every member is a value type, a nullable or a string, so a clone
			// shares no mutable state.
			return (DetailViewItemStyle)MemberwiseClone();
		}

		/// <summary>
		/// Base path for images when using external folder. Look at URL.BASEIMAGEPATH
		/// </summary>
		public string ImageBasePath { get; set; }
        /// <summary>
        /// If item type is radio button, determine how many buttons is visible before complete rerendering of the item.
        /// </summary>
        public int RadioButtonMaxCount { get; set; }
        /// <summary>
        /// Specifies whether the text should be wrapped on multiple lines. 
        /// Disabled by default.
        /// </summary>
        public bool WrapText { get; set; }

		/// <summary>
		/// If the <see cref="IDetailView"/> item is displayed as designated date/time picker, this property determines the minute step size and can have values between 1 and 60. The hour size is computed from the day size, which is 1440 minutes.
		/// </summary>
		public int MinuteIncrement { get; set; }

		/// <summary>
		/// Determines increment for minute enumeration.
		/// </summary>
		public static int GetMinuteIncrement(IDetailViewItemStyle itemStyle)
		{
			// Zero, negative, above-60 or null style all fall back to 5.
			int minuteIncrement = 5; // default microsoft value
			if (itemStyle != null && itemStyle.MinuteIncrement >= 1 && itemStyle.MinuteIncrement <= 60)
			{
				minuteIncrement = itemStyle.MinuteIncrement;
			}
			return minuteIncrement;
		}

		/// <summary>
		/// Scales the image to fit into <see cref="IDetailItem.Value"/> bounds.
		/// </summary>
		/// <remarks>
		/// Enabled by default. Set this property as false if you want to disable Image scaling.
		/// </remarks>
		public bool ImageStretch { get; set; } = true;

		// IDetailViewItemStyle: the colours are the same ARGB bits as uint; the supporting-text and
		// selection members are kept for platforms that show them.
		public int RelativeSupportingTextFontSize { get; set; }
		public SupportingTextPosition SupportingTextPosition { get; set; }
		public ContentAlignment SupportingTextHorizontalAlignment { get; set; }
		public string SupportingTextFontName { get; set; }
		public SegmentedButtonsLayout SegmentedButtonsLayout { get; set; }
		public ComponentType ComponentType { get; set; }
		uint IDetailViewItemStyle.SupportingTextForegroundColor { get; set; }
		uint IDetailViewItemStyle.EditorSelectedForegroundColor { get; set; }
		uint IDetailViewItemStyle.EditorSelectedBackgroundColor { get; set; }
		uint IDetailViewItemStyle.LabelForegroundColor { get => (uint)LabelForegroundColor; set => LabelForegroundColor = (int)value; }
		uint IDetailViewItemStyle.EditorForegroundColor { get => (uint)EditorForegroundColor; set => EditorForegroundColor = (int)value; }
		uint IDetailViewItemStyle.EditorBackgroundColor { get => (uint)EditorBackgroundColor; set => EditorBackgroundColor = (int)value; }
		uint IDetailViewItemStyle.EditorBorderColor { get => (uint)EditorBorderColor; set => EditorBorderColor = (int)value; }
		uint IDetailViewItemStyle.ErrorColor { get => (uint)ErrorColor; set => ErrorColor = (int)value; }
		uint IDetailViewItemStyle.EditorDisabledColor { get => (uint)EditorDisabledColor; set => EditorDisabledColor = (int)value; }
		uint IDetailViewItemStyle.LinkColor { get => (uint)LinkColor; set => LinkColor = (int)value; }
		uint IDetailViewItemStyle.ButtonColor { get => (uint)ButtonColor; set => ButtonColor = (int)value; }
		uint IDetailViewItemStyle.BackgroundColor { get => (uint)BackgroundColor; set => BackgroundColor = (int)value; }
		uint IDetailViewItemStyle.SeparatorColor { get => (uint)SeparatorColor; set => SeparatorColor = (int)value; }
		IDetailViewItemStyle IDetailViewItemStyle.Clone() => Clone();
    }
}
