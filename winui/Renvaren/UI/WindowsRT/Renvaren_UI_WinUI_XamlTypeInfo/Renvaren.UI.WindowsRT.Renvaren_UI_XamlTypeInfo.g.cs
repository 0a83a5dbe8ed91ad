namespace Renvaren.UI.WindowsRT.Renvaren_UI_WinUI_XamlTypeInfo;
internal partial class XamlTypeInfoProvider
{
    private object get_306_Cell_IsEditable(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.Cell)instance).IsEditable;
    }
    private object get_307_Cell_IsClickable(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.Cell)instance).IsClickable;
    }
    private object get_308_Cell_BackgroundStyle(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.Cell)instance).BackgroundStyle;
    }
    private void set_308_Cell_BackgroundStyle(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.Cell)instance).BackgroundStyle = (global::Renvaren.UI.WindowsRT.ListCellBackgroundStyle) Value;
    }
    private object get_309_Cell_Row(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.Cell)instance).Row;
    }
    private void set_309_Cell_Row(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.Cell)instance).Row = (global::Renvaren.UI.WindowsRT.RowTemplate) Value;
    }
    private object get_310_Cell_Name(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.Cell)instance).Name;
    }
    private void set_310_Cell_Name(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.Cell)instance).Name = (global::System.String) Value;
    }
    private object get_311_Cell_FormatString(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.Cell)instance).FormatString;
    }
    private void set_311_Cell_FormatString(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.Cell)instance).FormatString = (global::System.String) Value;
    }
    private object get_312_Cell_CellSource(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.Cell)instance).CellSource;
    }
    private void set_312_Cell_CellSource(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.Cell)instance).CellSource = (global::Renvaren.UI.WindowsRT.ListCellSource) Value;
    }
    private object get_313_Cell_SelectedText(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.Cell)instance).SelectedText;
    }
    private void set_313_Cell_SelectedText(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.Cell)instance).SelectedText = (global::System.String) Value;
    }
    private object get_314_Cell_Binding(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.Cell)instance).Binding;
    }
    private object get_315_Cell_Background(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.Cell)instance).Background;
    }
    private void set_315_Cell_Background(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.Cell)instance).Background = (global::System.Int32) Value;
    }
    private object get_316_Cell_Foreground(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.Cell)instance).Foreground;
    }
    private void set_316_Cell_Foreground(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.Cell)instance).Foreground = (global::System.Int32) Value;
    }
    private object get_317_Cell_Bounds(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.Cell)instance).Bounds;
    }
    private void set_317_Cell_Bounds(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.Cell)instance).Bounds = (global::Windows.Foundation.Rect) Value;
    }
    private object get_318_Cell_LayoutFrame(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.Cell)instance).LayoutFrame;
    }
    private void set_318_Cell_LayoutFrame(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.Cell)instance).LayoutFrame = (global::Renvaren.UI.WindowsRT.ListCellLayout.Rect) Value;
    }
    private object get_319_Cell_AutoHeight(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.Cell)instance).AutoHeight;
    }
    private void set_319_Cell_AutoHeight(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.Cell)instance).AutoHeight = (global::System.Boolean) Value;
    }
    private object get_320_Cell_HorizontalAlignment(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.Cell)instance).HorizontalAlignment;
    }
    private void set_320_Cell_HorizontalAlignment(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.Cell)instance).HorizontalAlignment = (global::Renvaren.UI.WindowsRT.ContentAlignment) Value;
    }
    private object get_321_Cell_VerticalAlignment(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.Cell)instance).VerticalAlignment;
    }
    private void set_321_Cell_VerticalAlignment(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.Cell)instance).VerticalAlignment = (global::Renvaren.UI.WindowsRT.ContentAlignment) Value;
    }
    private object get_322_Cell_Anchor(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.Cell)instance).Anchor;
    }
    private void set_322_Cell_Anchor(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.Cell)instance).Anchor = (global::Renvaren.UI.WindowsRT.ListCellAnchor) Value;
    }
    private object get_323_RowTemplate_Background(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.RowTemplate)instance).Background;
    }
    private void set_323_RowTemplate_Background(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.RowTemplate)instance).Background = (global::System.Int32) Value;
    }
    private object get_324_RowTemplate_Height(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.RowTemplate)instance).Height;
    }
    private void set_324_RowTemplate_Height(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.RowTemplate)instance).Height = (global::System.Int32) Value;
    }
    private object get_325_RowTemplate_Width(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.RowTemplate)instance).Width;
    }
    private void set_325_RowTemplate_Width(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.RowTemplate)instance).Width = (global::System.Int32) Value;
    }
    private object get_326_RowTemplate_AutoHeight(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.RowTemplate)instance).AutoHeight;
    }
    private void set_326_RowTemplate_AutoHeight(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.RowTemplate)instance).AutoHeight = (global::System.Boolean) Value;
    }
    private object get_327_RowTemplate_IsSelected(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.RowTemplate)instance).IsSelected;
    }
    private void set_327_RowTemplate_IsSelected(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.RowTemplate)instance).IsSelected = (global::System.Boolean) Value;
    }
    private object get_328_RowTemplate_BackgroundColor(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.RowTemplate)instance).BackgroundColor;
    }
    private object get_329_RowTemplate_XamlText(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.RowTemplate)instance).XamlText;
    }
    private object get_330_RowTemplate_IsHeaderTemplate(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.RowTemplate)instance).IsHeaderTemplate;
    }
    private object get_331_RowTemplate_TemplateLoaded(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.RowTemplate)instance).TemplateLoaded;
    }
    private object get_332_AdvancedListEx_TemplateIndex(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.AdvancedListEx)instance).TemplateIndex;
    }
    private void set_332_AdvancedListEx_TemplateIndex(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.AdvancedListEx)instance).TemplateIndex = (global::System.Int32) Value;
    }
    private object get_333_AdvancedListEx_SelectedTemplateIndex(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.AdvancedListEx)instance).SelectedTemplateIndex;
    }
    private void set_333_AdvancedListEx_SelectedTemplateIndex(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.AdvancedListEx)instance).SelectedTemplateIndex = (global::System.Int32) Value;
    }
    private object get_334_AdvancedListEx_SeparatorColor(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.AdvancedListEx)instance).SeparatorColor;
    }
    private void set_334_AdvancedListEx_SeparatorColor(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.AdvancedListEx)instance).SeparatorColor = (global::Renvaren.UI.WindowsRT.AppColor<global::Microsoft.UI.Xaml.Media.SolidColorBrush>) Value;
    }
    private object get_335_AdvancedListEx_TemplateSelector(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.AdvancedListEx)instance).TemplateSelector;
    }
    private void set_335_AdvancedListEx_TemplateSelector(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.AdvancedListEx)instance).TemplateSelector = (global::System.Func<object, bool, global::System.Collections.Generic.IList<global::Renvaren.UI.WindowsRT.ListViewCell>, int>) Value;
    }
    private object get_336_UltimateList_Background(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).Background;
    }
    private void set_336_UltimateList_Background(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).Background = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_337_UltimateList_SelectedIndex(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).SelectedIndex;
    }
    private void set_337_UltimateList_SelectedIndex(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).SelectedIndex = (global::System.Int32) Value;
    }
    private object get_338_UltimateList_SelectedItem(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).SelectedItem;
    }
    private object get_339_UltimateList_Items(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).Items;
    }
    private object get_340_UltimateList_ScrollOffset(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).ScrollOffset;
    }
    private void set_340_UltimateList_ScrollOffset(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).ScrollOffset = (global::System.Double) Value;
    }
    private object get_341_UltimateList_ScrollPage(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).ScrollPage;
    }
    private object get_342_UltimateList_ItemTemplate(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).ItemTemplate;
    }
    private void set_342_UltimateList_ItemTemplate(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).ItemTemplate = (global::Microsoft.UI.Xaml.DataTemplate) Value;
    }
    private object get_343_UltimateList_DataSource(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).DataSource;
    }
    private void set_343_UltimateList_DataSource(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).DataSource = (global::System.Collections.IList) Value;
    }
    private object get_344_UltimateList_IsVertical(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).IsVertical;
    }
    private void set_344_UltimateList_IsVertical(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).IsVertical = (global::System.Boolean) Value;
    }
    private object get_345_UltimateList_IsHorizontalScrollEnabled(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).IsHorizontalScrollEnabled;
    }
    private void set_345_UltimateList_IsHorizontalScrollEnabled(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).IsHorizontalScrollEnabled = (global::System.Boolean) Value;
    }
    private object get_346_UltimateList_MaxColumns(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).MaxColumns;
    }
    private void set_346_UltimateList_MaxColumns(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).MaxColumns = (global::System.Int32) Value;
    }
    private object get_347_UltimateList_MaxRows(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).MaxRows;
    }
    private void set_347_UltimateList_MaxRows(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).MaxRows = (global::System.Int32) Value;
    }
    private object get_348_UltimateList_ShrinkToFit(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).ShrinkToFit;
    }
    private void set_348_UltimateList_ShrinkToFit(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).ShrinkToFit = (global::System.Boolean) Value;
    }
    private object get_349_UltimateList_HeaderPosition(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).HeaderPosition;
    }
    private void set_349_UltimateList_HeaderPosition(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).HeaderPosition = (global::System.Double) Value;
    }
    private object get_350_UltimateList_HeaderHeight(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).HeaderHeight;
    }
    private void set_350_UltimateList_HeaderHeight(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).HeaderHeight = (global::System.Double) Value;
    }
    private object get_351_UltimateList_HeaderOffset(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).HeaderOffset;
    }
    private void set_351_UltimateList_HeaderOffset(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.UltimateList.UltimateList)instance).HeaderOffset = (global::System.Double) Value;
    }
    private object get_352_DetailItemImage_ImageActions(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.DetailItemImage)instance).ImageActions;
    }
    private void set_352_DetailItemImage_ImageActions(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.DetailItemImage)instance).ImageActions = (global::System.Int32) Value;
    }
    private object get_353_DetailItemImage_ImageQuery(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.DetailItemImage)instance).ImageQuery;
    }
    private void set_353_DetailItemImage_ImageQuery(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.DetailItemImage)instance).ImageQuery = (global::System.String) Value;
    }
    private object get_354_DetailItemImage_HandleDisabledImage(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.DetailItemImage)instance).HandleDisabledImage;
    }
    private void set_354_DetailItemImage_HandleDisabledImage(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.DetailItemImage)instance).HandleDisabledImage = (global::System.Boolean) Value;
    }
    private object get_355_ImageContainer_AccesibilityLabel(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.ImageContainer)instance).AccesibilityLabel;
    }
    private void set_355_ImageContainer_AccesibilityLabel(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.ImageContainer)instance).AccesibilityLabel = (global::System.String) Value;
    }
    private object get_356_ImageContainer_Colorize(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.ImageContainer)instance).Colorize;
    }
    private void set_356_ImageContainer_Colorize(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.ImageContainer)instance).Colorize = (global::System.Int32) Value;
    }
    private object get_357_ImageContainer_Folder(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.ImageContainer)instance).Folder;
    }
    private void set_357_ImageContainer_Folder(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.ImageContainer)instance).Folder = (global::System.String) Value;
    }
    private object get_358_ImageContainer_ImageQuery(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.ImageContainer)instance).ImageQuery;
    }
    private void set_358_ImageContainer_ImageQuery(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.ImageContainer)instance).ImageQuery = (global::System.String) Value;
    }
    private object get_359_ImageContainer_FormatString(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.ImageContainer)instance).FormatString;
    }
    private void set_359_ImageContainer_FormatString(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.ImageContainer)instance).FormatString = (global::System.String) Value;
    }
    private object get_360_ImageContainer_Source(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.ImageContainer)instance).Source;
    }
    private void set_360_ImageContainer_Source(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.ImageContainer)instance).Source = (global::System.Object) Value;
    }
    private object get_361_ImageContainer_Stretch(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.ImageContainer)instance).Stretch;
    }
    private void set_361_ImageContainer_Stretch(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.ImageContainer)instance).Stretch = (global::Microsoft.UI.Xaml.Media.Stretch) Value;
    }
    private object get_362_ImageContainer_BorderCornerRadius(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.ImageContainer)instance).BorderCornerRadius;
    }
    private void set_362_ImageContainer_BorderCornerRadius(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.ImageContainer)instance).BorderCornerRadius = (global::Microsoft.UI.Xaml.CornerRadius) Value;
    }
    private object get_363_AdvancedListExItem_List(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.AdvancedListExItem)instance).List;
    }
    private object get_364_TextBoxEx_FocusedBackground(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.TextBoxEx)instance).FocusedBackground;
    }
    private void set_364_TextBoxEx_FocusedBackground(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.TextBoxEx)instance).FocusedBackground = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_365_TextBoxEx_FocusedForeground(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.TextBoxEx)instance).FocusedForeground;
    }
    private void set_365_TextBoxEx_FocusedForeground(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.TextBoxEx)instance).FocusedForeground = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_366_TextBoxEx_FocusedBorderBrush(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.TextBoxEx)instance).FocusedBorderBrush;
    }
    private void set_366_TextBoxEx_FocusedBorderBrush(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.TextBoxEx)instance).FocusedBorderBrush = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_367_TextBoxEx_DisabledBackground(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.TextBoxEx)instance).DisabledBackground;
    }
    private void set_367_TextBoxEx_DisabledBackground(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.TextBoxEx)instance).DisabledBackground = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_368_TextBoxEx_DisabledForeground(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.TextBoxEx)instance).DisabledForeground;
    }
    private void set_368_TextBoxEx_DisabledForeground(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.TextBoxEx)instance).DisabledForeground = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_369_TextBoxEx_DisabledBorderBrush(object instance)
    {
        return ((global::Renvaren.UI.WindowsRT.TextBoxEx)instance).DisabledBorderBrush;
    }
    private void set_369_TextBoxEx_DisabledBorderBrush(object instance, object Value)
    {
        ((global::Renvaren.UI.WindowsRT.TextBoxEx)instance).DisabledBorderBrush = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private void set_370_DurationCombo_Value(object instance, object Value)
    {
        ((global::Renvaren.Controls.DurationCombo)instance).Value = (global::System.TimeSpan) Value;
    }
    private object get_371_DurationCombo_NoneButtonImage(object instance)
    {
        return ((global::Renvaren.Controls.DurationCombo)instance).NoneButtonImage;
    }
    private void set_371_DurationCombo_NoneButtonImage(object instance, object Value)
    {
        ((global::Renvaren.Controls.DurationCombo)instance).NoneButtonImage = (global::Microsoft.UI.Xaml.Media.ImageSource) Value;
    }
    private object get_372_DurationCombo_DoneButtonImage(object instance)
    {
        return ((global::Renvaren.Controls.DurationCombo)instance).DoneButtonImage;
    }
    private void set_372_DurationCombo_DoneButtonImage(object instance, object Value)
    {
        ((global::Renvaren.Controls.DurationCombo)instance).DoneButtonImage = (global::Microsoft.UI.Xaml.Media.ImageSource) Value;
    }
    private object get_373_PhoneCheckBox_EditorAlignment(object instance)
    {
        return ((global::Renvaren.Controls.PhoneCheckBox)instance).EditorAlignment;
    }
    private void set_373_PhoneCheckBox_EditorAlignment(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneCheckBox)instance).EditorAlignment = (global::Microsoft.UI.Xaml.HorizontalAlignment) Value;
    }
    private object get_374_PhoneCheckBox_TrueText(object instance)
    {
        return ((global::Renvaren.Controls.PhoneCheckBox)instance).TrueText;
    }
    private void set_374_PhoneCheckBox_TrueText(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneCheckBox)instance).TrueText = (global::System.String) Value;
    }
    private object get_375_PhoneCheckBox_FalseText(object instance)
    {
        return ((global::Renvaren.Controls.PhoneCheckBox)instance).FalseText;
    }
    private void set_375_PhoneCheckBox_FalseText(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneCheckBox)instance).FalseText = (global::System.String) Value;
    }
    private object get_376_PhoneCheckBox_IndeterminateText(object instance)
    {
        return ((global::Renvaren.Controls.PhoneCheckBox)instance).IndeterminateText;
    }
    private void set_376_PhoneCheckBox_IndeterminateText(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneCheckBox)instance).IndeterminateText = (global::System.String) Value;
    }
    private object get_377_PhoneCheckBox_BoolText(object instance)
    {
        return ((global::Renvaren.Controls.PhoneCheckBox)instance).BoolText;
    }
    private void set_377_PhoneCheckBox_BoolText(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneCheckBox)instance).BoolText = (global::System.String) Value;
    }
    private object get_378_PhoneCheckBox_BorderCornerRadius(object instance)
    {
        return ((global::Renvaren.Controls.PhoneCheckBox)instance).BorderCornerRadius;
    }
    private void set_378_PhoneCheckBox_BorderCornerRadius(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneCheckBox)instance).BorderCornerRadius = (global::Microsoft.UI.Xaml.CornerRadius) Value;
    }
    private object get_379_PhoneCheckBox_EditorBackground(object instance)
    {
        return ((global::Renvaren.Controls.PhoneCheckBox)instance).EditorBackground;
    }
    private void set_379_PhoneCheckBox_EditorBackground(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneCheckBox)instance).EditorBackground = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_380_PhoneCheckBox_SwitchForeground(object instance)
    {
        return ((global::Renvaren.Controls.PhoneCheckBox)instance).SwitchForeground;
    }
    private void set_380_PhoneCheckBox_SwitchForeground(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneCheckBox)instance).SwitchForeground = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_381_PhoneCheckBox_DisabledForeground(object instance)
    {
        return ((global::Renvaren.Controls.PhoneCheckBox)instance).DisabledForeground;
    }
    private void set_381_PhoneCheckBox_DisabledForeground(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneCheckBox)instance).DisabledForeground = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_382_PhoneCheckBox_CheckedBackground(object instance)
    {
        return ((global::Renvaren.Controls.PhoneCheckBox)instance).CheckedBackground;
    }
    private void set_382_PhoneCheckBox_CheckedBackground(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneCheckBox)instance).CheckedBackground = (global::Renvaren.UI.WindowsRT.AppColor<global::Microsoft.UI.Xaml.Media.SolidColorBrush>) Value;
    }
    private object get_383_PhoneCheckBox_ImageBasePath(object instance)
    {
        return ((global::Renvaren.Controls.PhoneCheckBox)instance).ImageBasePath;
    }
    private void set_383_PhoneCheckBox_ImageBasePath(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneCheckBox)instance).ImageBasePath = (global::System.String) Value;
    }
    private object get_384_PhoneTextBox_TextBackground(object instance)
    {
        return ((global::Renvaren.Controls.PhoneTextBox)instance).TextBackground;
    }
    private void set_384_PhoneTextBox_TextBackground(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneTextBox)instance).TextBackground = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_385_PhoneTextBox_TextForeground(object instance)
    {
        return ((global::Renvaren.Controls.PhoneTextBox)instance).TextForeground;
    }
    private void set_385_PhoneTextBox_TextForeground(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneTextBox)instance).TextForeground = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_386_PhoneTextBox_TextBorderBrush(object instance)
    {
        return ((global::Renvaren.Controls.PhoneTextBox)instance).TextBorderBrush;
    }
    private void set_386_PhoneTextBox_TextBorderBrush(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneTextBox)instance).TextBorderBrush = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_387_PhoneTextBox_BorderCornerRadius(object instance)
    {
        return ((global::Renvaren.Controls.PhoneTextBox)instance).BorderCornerRadius;
    }
    private void set_387_PhoneTextBox_BorderCornerRadius(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneTextBox)instance).BorderCornerRadius = (global::Microsoft.UI.Xaml.CornerRadius) Value;
    }
    private object get_388_PhoneTextBox_DisabledForeground(object instance)
    {
        return ((global::Renvaren.Controls.PhoneTextBox)instance).DisabledForeground;
    }
    private void set_388_PhoneTextBox_DisabledForeground(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneTextBox)instance).DisabledForeground = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_389_PhoneTextBox_DisabledBackground(object instance)
    {
        return ((global::Renvaren.Controls.PhoneTextBox)instance).DisabledBackground;
    }
    private void set_389_PhoneTextBox_DisabledBackground(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneTextBox)instance).DisabledBackground = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_390_PhoneTextBox_DisabledBorderBrush(object instance)
    {
        return ((global::Renvaren.Controls.PhoneTextBox)instance).DisabledBorderBrush;
    }
    private void set_390_PhoneTextBox_DisabledBorderBrush(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneTextBox)instance).DisabledBorderBrush = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_391_PhoneTextBox_FocusedBackground(object instance)
    {
        return ((global::Renvaren.Controls.PhoneTextBox)instance).FocusedBackground;
    }
    private void set_391_PhoneTextBox_FocusedBackground(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneTextBox)instance).FocusedBackground = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_392_PhoneTextBox_FocusedForeground(object instance)
    {
        return ((global::Renvaren.Controls.PhoneTextBox)instance).FocusedForeground;
    }
    private void set_392_PhoneTextBox_FocusedForeground(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneTextBox)instance).FocusedForeground = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_393_PhoneTextBox_FocusedBorderBrush(object instance)
    {
        return ((global::Renvaren.Controls.PhoneTextBox)instance).FocusedBorderBrush;
    }
    private void set_393_PhoneTextBox_FocusedBorderBrush(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneTextBox)instance).FocusedBorderBrush = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_394_PhoneTextBox_FocusedBorderThickness(object instance)
    {
        return ((global::Renvaren.Controls.PhoneTextBox)instance).FocusedBorderThickness;
    }
    private void set_394_PhoneTextBox_FocusedBorderThickness(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneTextBox)instance).FocusedBorderThickness = (global::Microsoft.UI.Xaml.Thickness) Value;
    }
    private object get_395_PhoneTextBox_IsReadOnly(object instance)
    {
        return ((global::Renvaren.Controls.PhoneTextBox)instance).IsReadOnly;
    }
    private void set_395_PhoneTextBox_IsReadOnly(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneTextBox)instance).IsReadOnly = (global::System.Boolean) Value;
    }
    private object get_396_PhoneTextBox_ShowClearButton(object instance)
    {
        return ((global::Renvaren.Controls.PhoneTextBox)instance).ShowClearButton;
    }
    private void set_396_PhoneTextBox_ShowClearButton(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneTextBox)instance).ShowClearButton = (global::System.Boolean) Value;
    }
    private object get_397_PhoneTextBox_State(object instance)
    {
        return ((global::Renvaren.Controls.PhoneTextBox)instance).State;
    }
    private object get_398_PhoneTextBox_TextDecorations(object instance)
    {
        return ((global::Renvaren.Controls.PhoneTextBox)instance).TextDecorations;
    }
    private void set_398_PhoneTextBox_TextDecorations(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneTextBox)instance).TextDecorations = (global::Windows.UI.Text.TextDecorations) Value;
    }
    private object get_399_PhoneComboBox_State(object instance)
    {
        return ((global::Renvaren.Controls.PhoneComboBox)instance).State;
    }
    private object get_400_PhoneComboBox_FocusedBackground(object instance)
    {
        return ((global::Renvaren.Controls.PhoneComboBox)instance).FocusedBackground;
    }
    private void set_400_PhoneComboBox_FocusedBackground(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneComboBox)instance).FocusedBackground = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_401_PhoneComboBox_FocusedForeground(object instance)
    {
        return ((global::Renvaren.Controls.PhoneComboBox)instance).FocusedForeground;
    }
    private void set_401_PhoneComboBox_FocusedForeground(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneComboBox)instance).FocusedForeground = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_402_PhoneComboBox_FocusedBorderBrush(object instance)
    {
        return ((global::Renvaren.Controls.PhoneComboBox)instance).FocusedBorderBrush;
    }
    private void set_402_PhoneComboBox_FocusedBorderBrush(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneComboBox)instance).FocusedBorderBrush = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_403_PhoneComboBox_FocusedBorderThickness(object instance)
    {
        return ((global::Renvaren.Controls.PhoneComboBox)instance).FocusedBorderThickness;
    }
    private void set_403_PhoneComboBox_FocusedBorderThickness(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneComboBox)instance).FocusedBorderThickness = (global::Microsoft.UI.Xaml.Thickness) Value;
    }
    private object get_404_PhoneComboBox_DisabledBackground(object instance)
    {
        return ((global::Renvaren.Controls.PhoneComboBox)instance).DisabledBackground;
    }
    private void set_404_PhoneComboBox_DisabledBackground(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneComboBox)instance).DisabledBackground = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_405_PhoneComboBox_DisabledForeground(object instance)
    {
        return ((global::Renvaren.Controls.PhoneComboBox)instance).DisabledForeground;
    }
    private void set_405_PhoneComboBox_DisabledForeground(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneComboBox)instance).DisabledForeground = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_406_PhoneComboBox_DisabledBorderBrush(object instance)
    {
        return ((global::Renvaren.Controls.PhoneComboBox)instance).DisabledBorderBrush;
    }
    private void set_406_PhoneComboBox_DisabledBorderBrush(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneComboBox)instance).DisabledBorderBrush = (global::Microsoft.UI.Xaml.Media.Brush) Value;
    }
    private object get_407_PhoneComboBox_BorderCornerRadius(object instance)
    {
        return ((global::Renvaren.Controls.PhoneComboBox)instance).BorderCornerRadius;
    }
    private void set_407_PhoneComboBox_BorderCornerRadius(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneComboBox)instance).BorderCornerRadius = (global::Microsoft.UI.Xaml.CornerRadius) Value;
    }
    private object get_408_PhoneComboBox_ImageAlignment(object instance)
    {
        return ((global::Renvaren.Controls.PhoneComboBox)instance).ImageAlignment;
    }
    private void set_408_PhoneComboBox_ImageAlignment(object instance, object Value)
    {
        ((global::Renvaren.Controls.PhoneComboBox)instance).ImageAlignment = (global::Renvaren.UI.WindowsRT.ComboBoxImageAlignment) Value;
    }
}
