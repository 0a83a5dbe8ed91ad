using Renvaren.Common;
using System;

namespace Renvaren.UI
{
    /// <summary>
    /// Style contract for one kind of detail item; Clone must return an independent value copy so a
    /// derived style can change fields without altering the shared predefined style it came from,
    /// and null nullable members such as AutoCorrect, BindingTrigger, LabelWidth and EditorWidth
    /// express no preference rather than false or zero.
    /// </summary>
    public interface IDetailViewItemStyle
    {
        // Summary:
        //     Name of the predefined item style.
        string Name { get; set; }
        // Summary:
        //     The height of items of this type.
        int Height { get; set; }
        // Summary:
        //     The requested label font size relative to the screen font size. Positive numbers
        //     make the font larger; negative numbers make the font smaller.
        int RelativeLabelFontSize { get; set; }
        //
        // Summary:
        //     The requested text font size relative to the screen font size. Positive numbers
        //     make the font larger; negative numbers make the font smaller.
        int RelativeTextFontSize { get; set; }
        // Summary:
        //     The requested supporting text font size relative to the screen font size. Positive
        //     numbers make the font larger; negative numbers make the font smaller.
        int RelativeSupportingTextFontSize { get; set; }
        // Summary:
        //     Position of the label within a detail item.
        LabelPosition LabelPosition { get; set; }
        // Summary:
        //     Position of the supporting text within a detail item.
        SupportingTextPosition SupportingTextPosition { get; set; }
        // Summary:
        //     If true, the label height is automatically adjusted.
        bool LabelAutoHeight { get; set; }
        //
        // Summary:
        //     If true, the label width is automatically adjusted.
        bool LabelAutoWidth { get; set; }
        // Summary:
        //     The horizontal alignment of the label.
        ContentAlignment LabelHorizontalAlignment { get; set; }
        // Summary:
        //     The horizontal alignment of the editor.
        ContentAlignment EditorHorizontalAlignment { get; set; }
        // Summary:
        //     The horizontal alignment of the supporting text.
        ContentAlignment SupportingTextHorizontalAlignment { get; set; }
        // Summary:
        //     True, if multi-line editor.
        bool IsMultiLine { get; set; }
        // Summary:
        //     The name of the image file associated with the editor.
        string ImageQuery { get; set; }
        // Summary:
        //     The font weight of the label.
        FontWeight LabelFontWeight { get; set; }
        //
        // Summary:
        //     The font weight of the editor.
        FontWeight EditorFontWeight { get; set; }
        // Summary:
        //     Specifies whether autocorrect is turned on or off.
        bool? AutoCorrect { get; set; }
        // Summary:
        //     The foreground color of the label.
        uint LabelForegroundColor { get; set; }
        // Summary:
        //     The foreground color of the editor.
        uint EditorForegroundColor { get; set; }
        // Summary:
        //     The foreground color of the SupportingText.
        uint SupportingTextForegroundColor { get; set; }
        // Summary:
        //     The background color of the editor.
        uint EditorBackgroundColor { get; set; }
        // Summary:
        //     The CornerRadius of the Editors.
        int EditorCornerRadius { get; set; }
        // Summary:
        //     The BorderColor of the Editors.
        uint EditorBorderColor { get; set; }
        // Summary:
        //     The BorderWidth of the Editors.
        int EditorBorderWidth { get; set; }
        // Summary:
        //     The color of the error text.
        uint ErrorColor { get; set; }
        /// Summary:
        ///     The disabled color of the editor.
        uint EditorDisabledColor { get; set; }
        // Summary:
        //     The color of hyperlinks.
        uint LinkColor { get; set; }
        // Summary:
        //     The foreground color of the buttons.
        uint ButtonColor { get; set; }
        // Summary:
        //     The background color of the background.
        uint BackgroundColor { get; set; }
        // Summary:
        //     Color of separators between detail items.
        uint SeparatorColor { get; set; }
        // Summary:
        //     The color of the text selection.
        uint EditorSelectedForegroundColor { get; set; }
        // Summary:
        //     The background color of the text selection.
        uint EditorSelectedBackgroundColor { get; set; }
        // Summary:
        //     Preferred type of trigger used for binding.
        BindingTrigger? BindingTrigger { get; set; }
        // Summary:
        //     Requested Width of the Label.
        DetailGridLength? LabelWidth { get; set; }
        // Summary:
        //     Requested Width of the Editor.
        DetailGridLength? EditorWidth { get; set; }
        // Summary:
        //     The font used by the label.
        string LabelFontName { get; set; }
        // Summary:
        //     The font used by the editor.
        string EditorFontName { get; set; }
        // Summary:
        //     The font used by the supporting text.
        string SupportingTextFontName { get; set; }
        // Summary:
        //     Specifies whether image is stretched or zoomed.
        bool ImageStretch { get; set; }
        // Summary:
        //     Creates a value copy of the style
        IDetailViewItemStyle Clone();
        // Summary:
        //     Behavioral for the picker radio image
        ComboBoxImageAlignment PickerImageStyle { get; set; }
        // Summary:
        //     Defines how enum/status images will be search if the query return invalid or
        //     empty path
        string ImageBasePath { get; set; }
        // Summary:
        //     Defines how many radiobuttons can be used as the max count to use radiobuttons
        //     instead of picker.
        int RadioButtonMaxCount { get; set; }
        // Summary:
        //     Defines the way how auto wrap or nowrap behavior occurs while text exceed width
        //     of the editor.
        bool WrapText { get; set; }
        // Summary:
        //     Indicates the minute value increment to use in the DateTimePicker. The default
        //     value is 1.
        int MinuteIncrement { get; set; }
        // Summary:
        //     Defines the behavior of layout segment selections button.
        SegmentedButtonsLayout SegmentedButtonsLayout { get; set; }
        // Summary:
        //     Defines the behavior of layout Component Type.
        ComponentType ComponentType { get; set; }

    }
}
