 #pragma warning disable 1591

namespace Renvaren.UI.WindowsRT.Renvaren_UI_WinUI_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private object get_207_DetailItem_ButtonPointerOverBrush(object instance)
        {
            global::Renvaren.Controls.DetailItem that = (global::Renvaren.Controls.DetailItem)instance;
            return that.ButtonPointerOverBrush;
        }
        private void set_207_DetailItem_ButtonPointerOverBrush(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItem that = (global::Renvaren.Controls.DetailItem)instance;
            that.ButtonPointerOverBrush = (global::Microsoft.UI.Xaml.Media.Brush)Value;
        }

        private object get_208_DetailItem_Label(object instance)
        {
            global::Renvaren.Controls.DetailItem that = (global::Renvaren.Controls.DetailItem)instance;
            return that.Label;
        }
        private void set_208_DetailItem_Label(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItem that = (global::Renvaren.Controls.DetailItem)instance;
            that.Label = (string)Value;
        }

        private object get_209_DetailItem_LabelFontFamily(object instance)
        {
            global::Renvaren.Controls.DetailItem that = (global::Renvaren.Controls.DetailItem)instance;
            return that.LabelFontFamily;
        }
        private void set_209_DetailItem_LabelFontFamily(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItem that = (global::Renvaren.Controls.DetailItem)instance;
            that.LabelFontFamily = (global::Microsoft.UI.Xaml.Media.FontFamily)Value;
        }

        private object get_210_DetailItem_LabelFontSize(object instance)
        {
            global::Renvaren.Controls.DetailItem that = (global::Renvaren.Controls.DetailItem)instance;
            return that.LabelFontSize;
        }
        private void set_210_DetailItem_LabelFontSize(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItem that = (global::Renvaren.Controls.DetailItem)instance;
            that.LabelFontSize = (double)Value;
        }

        private object get_211_DetailItem_LabelForeground(object instance)
        {
            global::Renvaren.Controls.DetailItem that = (global::Renvaren.Controls.DetailItem)instance;
            return that.LabelForeground;
        }
        private void set_211_DetailItem_LabelForeground(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItem that = (global::Renvaren.Controls.DetailItem)instance;
            that.LabelForeground = (global::Microsoft.UI.Xaml.Media.Brush)Value;
        }

        private object get_212_DetailItem_LabelAsteriskForeground(object instance)
        {
            global::Renvaren.Controls.DetailItem that = (global::Renvaren.Controls.DetailItem)instance;
            return that.LabelAsteriskForeground;
        }
        private void set_212_DetailItem_LabelAsteriskForeground(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItem that = (global::Renvaren.Controls.DetailItem)instance;
            that.LabelAsteriskForeground = (global::Microsoft.UI.Xaml.Media.Brush)Value;
        }

        private object get_213_DetailItem_SupportingText(object instance)
        {
            global::Renvaren.Controls.DetailItem that = (global::Renvaren.Controls.DetailItem)instance;
            return that.SupportingText;
        }
        private void set_213_DetailItem_SupportingText(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItem that = (global::Renvaren.Controls.DetailItem)instance;
            that.SupportingText = (string)Value;
        }

        private object get_214_DetailItem_SupportingTextFontFamily(object instance)
        {
            global::Renvaren.Controls.DetailItem that = (global::Renvaren.Controls.DetailItem)instance;
            return that.SupportingTextFontFamily;
        }
        private void set_214_DetailItem_SupportingTextFontFamily(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItem that = (global::Renvaren.Controls.DetailItem)instance;
            that.SupportingTextFontFamily = (global::Microsoft.UI.Xaml.Media.FontFamily)Value;
        }

        private object get_215_DetailItem_SupportingTextFontSize(object instance)
        {
            global::Renvaren.Controls.DetailItem that = (global::Renvaren.Controls.DetailItem)instance;
            return that.SupportingTextFontSize;
        }
        private void set_215_DetailItem_SupportingTextFontSize(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItem that = (global::Renvaren.Controls.DetailItem)instance;
            that.SupportingTextFontSize = (double)Value;
        }

        private object get_216_DetailItem_ItemStyle(object instance)
        {
            global::Renvaren.Controls.DetailItem that = (global::Renvaren.Controls.DetailItem)instance;
            return that.ItemStyle;
        }
        private void set_216_DetailItem_ItemStyle(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItem that = (global::Renvaren.Controls.DetailItem)instance;
            that.ItemStyle = (global::Renvaren.Controls.DetailViewItemStyle<global::Microsoft.UI.Xaml.Media.SolidColorBrush>)Value;
        }

        private object get_217_DetailItem_AutoGridLayout(object instance)
        {
            global::Renvaren.Controls.DetailItem that = (global::Renvaren.Controls.DetailItem)instance;
            return that.AutoGridLayout;
        }
        private void set_217_DetailItem_AutoGridLayout(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItem that = (global::Renvaren.Controls.DetailItem)instance;
            that.AutoGridLayout = (global::Renvaren.Controls.AutoGridLayout)Value;
        }

        private object get_218_DetailItemTextBox_NumberOfLines(object instance)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            return that.NumberOfLines;
        }
        private void set_218_DetailItemTextBox_NumberOfLines(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            that.NumberOfLines = (int)Value;
        }

        private object get_219_DetailItemTextBox_Kind(object instance)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            return that.Kind;
        }
        private void set_219_DetailItemTextBox_Kind(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            that.Kind = (global::Renvaren.Controls.ItemTextBoxKind)Value;
        }

        private object get_220_DetailItemTextBox_ImageButtonMode(object instance)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            return that.ImageButtonMode;
        }
        private void set_220_DetailItemTextBox_ImageButtonMode(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            that.ImageButtonMode = (global::Renvaren.Controls.ItemButtonMode)Value;
        }

        private object get_221_DetailItemTextBox_KeyboardType(object instance)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            return that.KeyboardType;
        }
        private void set_221_DetailItemTextBox_KeyboardType(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            that.KeyboardType = (global::Renvaren.Controls.ItemTextBoxKind)Value;
        }

        private object get_222_DetailItemTextBox_BindingTrigger(object instance)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            return that.BindingTrigger;
        }
        private void set_222_DetailItemTextBox_BindingTrigger(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            that.BindingTrigger = (global::Renvaren.Controls.BindingTrigger)Value;
        }

        private object get_223_DetailItemTextBox_EditorControl(object instance)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            return that.EditorControl;
        }
        private object get_224_DetailItemTextBox_PlaceholderText(object instance)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            return that.PlaceholderText;
        }
        private void set_224_DetailItemTextBox_PlaceholderText(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            that.PlaceholderText = (string)Value;
        }

        private object get_225_DetailItemTextBox_AcceptsReturn(object instance)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            return that.AcceptsReturn;
        }
        private void set_225_DetailItemTextBox_AcceptsReturn(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            that.AcceptsReturn = (bool)Value;
        }

        private object get_226_DetailItemTextBox_TextWrapping(object instance)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            return that.TextWrapping;
        }
        private void set_226_DetailItemTextBox_TextWrapping(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            that.TextWrapping = (global::Microsoft.UI.Xaml.TextWrapping)Value;
        }

        private object get_227_DetailItemTextBox_MaxLength(object instance)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            return that.MaxLength;
        }
        private void set_227_DetailItemTextBox_MaxLength(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            that.MaxLength = (int)Value;
        }

        private object get_228_DetailItemTextBox_InputScope(object instance)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            return that.InputScope;
        }
        private void set_228_DetailItemTextBox_InputScope(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            that.InputScope = (global::Microsoft.UI.Xaml.Input.InputScope)Value;
        }

        private object get_229_DetailItemTextBox_IsPassword(object instance)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            return that.IsPassword;
        }
        private void set_229_DetailItemTextBox_IsPassword(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            that.IsPassword = (bool)Value;
        }

        private object get_230_DetailItemTextBox_ImageName(object instance)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            return that.ImageName;
        }
        private void set_230_DetailItemTextBox_ImageName(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemTextBox that = (global::Renvaren.Controls.DetailItemTextBox)instance;
            that.ImageName = (string)Value;
        }

        private object get_231_DetailItemCheckBox_TextChecked(object instance)
        {
            global::Renvaren.Controls.DetailItemCheckBox that = (global::Renvaren.Controls.DetailItemCheckBox)instance;
            return that.TextChecked;
        }
        private void set_231_DetailItemCheckBox_TextChecked(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemCheckBox that = (global::Renvaren.Controls.DetailItemCheckBox)instance;
            that.TextChecked = (string)Value;
        }

        private object get_232_DetailItemCheckBox_TextUnchecked(object instance)
        {
            global::Renvaren.Controls.DetailItemCheckBox that = (global::Renvaren.Controls.DetailItemCheckBox)instance;
            return that.TextUnchecked;
        }
        private void set_232_DetailItemCheckBox_TextUnchecked(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemCheckBox that = (global::Renvaren.Controls.DetailItemCheckBox)instance;
            that.TextUnchecked = (string)Value;
        }

        private object get_233_DetailItemDateTime_Minimum(object instance)
        {
            global::Renvaren.Controls.DetailItemDateTime that = (global::Renvaren.Controls.DetailItemDateTime)instance;
            return that.Minimum;
        }
        private void set_233_DetailItemDateTime_Minimum(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemDateTime that = (global::Renvaren.Controls.DetailItemDateTime)instance;
            that.Minimum = (global::System.DateTime)Value;
        }

        private object get_234_DetailItemDateTime_Maximum(object instance)
        {
            global::Renvaren.Controls.DetailItemDateTime that = (global::Renvaren.Controls.DetailItemDateTime)instance;
            return that.Maximum;
        }
        private void set_234_DetailItemDateTime_Maximum(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemDateTime that = (global::Renvaren.Controls.DetailItemDateTime)instance;
            that.Maximum = (global::System.DateTime)Value;
        }

        private object get_235_DetailItemDateTime_Parts(object instance)
        {
            global::Renvaren.Controls.DetailItemDateTime that = (global::Renvaren.Controls.DetailItemDateTime)instance;
            return that.Parts;
        }
        private void set_235_DetailItemDateTime_Parts(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemDateTime that = (global::Renvaren.Controls.DetailItemDateTime)instance;
            that.Parts = (global::Renvaren.Controls.ItemDateTimeParts)Value;
        }

        private object get_236_DetailItemDateTime_DateFormat(object instance)
        {
            global::Renvaren.Controls.DetailItemDateTime that = (global::Renvaren.Controls.DetailItemDateTime)instance;
            return that.DateFormat;
        }
        private void set_236_DetailItemDateTime_DateFormat(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemDateTime that = (global::Renvaren.Controls.DetailItemDateTime)instance;
            that.DateFormat = (string)Value;
        }

        private object get_237_DetailItemDateTime_TimeFormat(object instance)
        {
            global::Renvaren.Controls.DetailItemDateTime that = (global::Renvaren.Controls.DetailItemDateTime)instance;
            return that.TimeFormat;
        }
        private void set_237_DetailItemDateTime_TimeFormat(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemDateTime that = (global::Renvaren.Controls.DetailItemDateTime)instance;
            that.TimeFormat = (string)Value;
        }

        private object get_238_DetailItemDateTime_TimeVisibility(object instance)
        {
            global::Renvaren.Controls.DetailItemDateTime that = (global::Renvaren.Controls.DetailItemDateTime)instance;
            return that.TimeVisibility;
        }
        private void set_238_DetailItemDateTime_TimeVisibility(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemDateTime that = (global::Renvaren.Controls.DetailItemDateTime)instance;
            that.TimeVisibility = (global::Microsoft.UI.Xaml.Visibility)Value;
        }

        private object get_239_DetailItemDateTime_DateVisibility(object instance)
        {
            global::Renvaren.Controls.DetailItemDateTime that = (global::Renvaren.Controls.DetailItemDateTime)instance;
            return that.DateVisibility;
        }
        private void set_239_DetailItemDateTime_DateVisibility(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemDateTime that = (global::Renvaren.Controls.DetailItemDateTime)instance;
            that.DateVisibility = (global::Microsoft.UI.Xaml.Visibility)Value;
        }

        private object get_240_DetailItemNumeric_UpDownVisible(object instance)
        {
            global::Renvaren.Controls.DetailItemNumeric that = (global::Renvaren.Controls.DetailItemNumeric)instance;
            return that.UpDownVisible;
        }
        private void set_240_DetailItemNumeric_UpDownVisible(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemNumeric that = (global::Renvaren.Controls.DetailItemNumeric)instance;
            that.UpDownVisible = (bool)Value;
        }

        private object get_241_DetailItemNumeric_DisplayFormat(object instance)
        {
            global::Renvaren.Controls.DetailItemNumeric that = (global::Renvaren.Controls.DetailItemNumeric)instance;
            return that.DisplayFormat;
        }
        private void set_241_DetailItemNumeric_DisplayFormat(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemNumeric that = (global::Renvaren.Controls.DetailItemNumeric)instance;
            that.DisplayFormat = (string)Value;
        }

        private object get_242_DetailItemNumeric_DecimalPlaces(object instance)
        {
            global::Renvaren.Controls.DetailItemNumeric that = (global::Renvaren.Controls.DetailItemNumeric)instance;
            return that.DecimalPlaces;
        }
        private void set_242_DetailItemNumeric_DecimalPlaces(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemNumeric that = (global::Renvaren.Controls.DetailItemNumeric)instance;
            that.DecimalPlaces = (int)Value;
        }

        private object get_243_DetailItemNumeric_EditorControl(object instance)
        {
            global::Renvaren.Controls.DetailItemNumeric that = (global::Renvaren.Controls.DetailItemNumeric)instance;
            return that.EditorControl;
        }
        private object get_244_DetailItemNumeric_ButtonWidth(object instance)
        {
            global::Renvaren.Controls.DetailItemNumeric that = (global::Renvaren.Controls.DetailItemNumeric)instance;
            return that.ButtonWidth;
        }
        private void set_244_DetailItemNumeric_ButtonWidth(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemNumeric that = (global::Renvaren.Controls.DetailItemNumeric)instance;
            that.ButtonWidth = (double)Value;
        }

        private object get_245_DetailItemNumeric_ButtonHeight(object instance)
        {
            global::Renvaren.Controls.DetailItemNumeric that = (global::Renvaren.Controls.DetailItemNumeric)instance;
            return that.ButtonHeight;
        }
        private void set_245_DetailItemNumeric_ButtonHeight(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemNumeric that = (global::Renvaren.Controls.DetailItemNumeric)instance;
            that.ButtonHeight = (double)Value;
        }

        private object get_246_DetailItemNumeric_IsUpDown(object instance)
        {
            global::Renvaren.Controls.DetailItemNumeric that = (global::Renvaren.Controls.DetailItemNumeric)instance;
            return that.IsUpDown;
        }
        private void set_246_DetailItemNumeric_IsUpDown(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemNumeric that = (global::Renvaren.Controls.DetailItemNumeric)instance;
            that.IsUpDown = (bool)Value;
        }

        private object get_247_DetailItemNumeric_UpDownAlign(object instance)
        {
            global::Renvaren.Controls.DetailItemNumeric that = (global::Renvaren.Controls.DetailItemNumeric)instance;
            return that.UpDownAlign;
        }
        private void set_247_DetailItemNumeric_UpDownAlign(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemNumeric that = (global::Renvaren.Controls.DetailItemNumeric)instance;
            that.UpDownAlign = (global::Renvaren.Controls.PhoneSpinControlUpDownAlign)Value;
        }

        private object get_248_DetailItemNumeric_Minimum(object instance)
        {
            global::Renvaren.Controls.DetailItemNumeric that = (global::Renvaren.Controls.DetailItemNumeric)instance;
            return that.Minimum;
        }
        private void set_248_DetailItemNumeric_Minimum(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemNumeric that = (global::Renvaren.Controls.DetailItemNumeric)instance;
            that.Minimum = (decimal)Value;
        }

        private object get_249_DetailItemNumeric_Maximum(object instance)
        {
            global::Renvaren.Controls.DetailItemNumeric that = (global::Renvaren.Controls.DetailItemNumeric)instance;
            return that.Maximum;
        }
        private void set_249_DetailItemNumeric_Maximum(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemNumeric that = (global::Renvaren.Controls.DetailItemNumeric)instance;
            that.Maximum = (decimal)Value;
        }

        private object get_250_DetailItemNumeric_Increment(object instance)
        {
            global::Renvaren.Controls.DetailItemNumeric that = (global::Renvaren.Controls.DetailItemNumeric)instance;
            return that.Increment;
        }
        private void set_250_DetailItemNumeric_Increment(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemNumeric that = (global::Renvaren.Controls.DetailItemNumeric)instance;
            that.Increment = (double)Value;
        }

        private object get_251_DetailItemNumeric_InputScope(object instance)
        {
            global::Renvaren.Controls.DetailItemNumeric that = (global::Renvaren.Controls.DetailItemNumeric)instance;
            return that.InputScope;
        }
        private void set_251_DetailItemNumeric_InputScope(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemNumeric that = (global::Renvaren.Controls.DetailItemNumeric)instance;
            that.InputScope = (global::Microsoft.UI.Xaml.Input.InputScope)Value;
        }

        private object get_252_DetailItemComboBox_DisplayMember(object instance)
        {
            global::Renvaren.Controls.DetailItemComboBox that = (global::Renvaren.Controls.DetailItemComboBox)instance;
            return that.DisplayMember;
        }
        private void set_252_DetailItemComboBox_DisplayMember(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemComboBox that = (global::Renvaren.Controls.DetailItemComboBox)instance;
            that.DisplayMember = (string)Value;
        }

        private object get_253_DetailItemComboBox_ValueMember(object instance)
        {
            global::Renvaren.Controls.DetailItemComboBox that = (global::Renvaren.Controls.DetailItemComboBox)instance;
            return that.ValueMember;
        }
        private void set_253_DetailItemComboBox_ValueMember(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemComboBox that = (global::Renvaren.Controls.DetailItemComboBox)instance;
            that.ValueMember = (string)Value;
        }

        private object get_254_DetailItemComboBox_ListDataSource(object instance)
        {
            global::Renvaren.Controls.DetailItemComboBox that = (global::Renvaren.Controls.DetailItemComboBox)instance;
            return that.ListDataSource;
        }
        private void set_254_DetailItemComboBox_ListDataSource(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemComboBox that = (global::Renvaren.Controls.DetailItemComboBox)instance;
            that.ListDataSource = Value;
        }

        private object get_255_DetailItemDropdownBase_IsMultiselect(object instance)
        {
            global::Renvaren.Controls.DetailItemDropdownBase that = (global::Renvaren.Controls.DetailItemDropdownBase)instance;
            return that.IsMultiselect;
        }
        private void set_255_DetailItemDropdownBase_IsMultiselect(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemDropdownBase that = (global::Renvaren.Controls.DetailItemDropdownBase)instance;
            that.IsMultiselect = (bool)Value;
        }

        private object get_256_DetailItemDropdownBase_WrapText(object instance)
        {
            global::Renvaren.Controls.DetailItemDropdownBase that = (global::Renvaren.Controls.DetailItemDropdownBase)instance;
            return that.WrapText;
        }
        private void set_256_DetailItemDropdownBase_WrapText(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemDropdownBase that = (global::Renvaren.Controls.DetailItemDropdownBase)instance;
            that.WrapText = (bool)Value;
        }

        private object get_257_DetailItemDropdownBase_Handler(object instance)
        {
            global::Renvaren.Controls.DetailItemDropdownBase that = (global::Renvaren.Controls.DetailItemDropdownBase)instance;
            return that.Handler;
        }
        private void set_257_DetailItemDropdownBase_Handler(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemDropdownBase that = (global::Renvaren.Controls.DetailItemDropdownBase)instance;
            that.Handler = (global::Renvaren.Controls.IDetailViewItemDelegate)Value;
        }

        private object get_258_DetailItemPasswordBox_EditorControl(object instance)
        {
            global::Renvaren.Controls.DetailItemPasswordBox that = (global::Renvaren.Controls.DetailItemPasswordBox)instance;
            return that.EditorControl;
        }
        private object get_259_DetailItemPasswordBox_CaretBrush(object instance)
        {
            global::Renvaren.Controls.DetailItemPasswordBox that = (global::Renvaren.Controls.DetailItemPasswordBox)instance;
            return that.CaretBrush;
        }
        private void set_259_DetailItemPasswordBox_CaretBrush(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemPasswordBox that = (global::Renvaren.Controls.DetailItemPasswordBox)instance;
            that.CaretBrush = (global::Microsoft.UI.Xaml.Media.Brush)Value;
        }

        private object get_260_DetailItemPasswordBox_MaxLength(object instance)
        {
            global::Renvaren.Controls.DetailItemPasswordBox that = (global::Renvaren.Controls.DetailItemPasswordBox)instance;
            return that.MaxLength;
        }
        private void set_260_DetailItemPasswordBox_MaxLength(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemPasswordBox that = (global::Renvaren.Controls.DetailItemPasswordBox)instance;
            that.MaxLength = (int)Value;
        }

        private object get_261_DetailItemPasswordBox_Password(object instance)
        {
            global::Renvaren.Controls.DetailItemPasswordBox that = (global::Renvaren.Controls.DetailItemPasswordBox)instance;
            return that.Password;
        }
        private void set_261_DetailItemPasswordBox_Password(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemPasswordBox that = (global::Renvaren.Controls.DetailItemPasswordBox)instance;
            that.Password = (string)Value;
        }

        private object get_262_DetailItemPasswordBox_PasswordChar(object instance)
        {
            global::Renvaren.Controls.DetailItemPasswordBox that = (global::Renvaren.Controls.DetailItemPasswordBox)instance;
            return that.PasswordChar;
        }
        private void set_262_DetailItemPasswordBox_PasswordChar(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemPasswordBox that = (global::Renvaren.Controls.DetailItemPasswordBox)instance;
            that.PasswordChar = (string)Value;
        }

        private object get_263_DetailItemLink_AllowSegmentedControl(object instance)
        {
            global::Renvaren.Controls.DetailItemLink that = (global::Renvaren.Controls.DetailItemLink)instance;
            return that.AllowSegmentedControl;
        }
        private void set_263_DetailItemLink_AllowSegmentedControl(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemLink that = (global::Renvaren.Controls.DetailItemLink)instance;
            that.AllowSegmentedControl = (bool)Value;
        }

        private object get_264_DetailItemLink_IsMultiline(object instance)
        {
            global::Renvaren.Controls.DetailItemLink that = (global::Renvaren.Controls.DetailItemLink)instance;
            return that.IsMultiline;
        }
        private void set_264_DetailItemLink_IsMultiline(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemLink that = (global::Renvaren.Controls.DetailItemLink)instance;
            that.IsMultiline = (bool)Value;
        }

        private object get_265_DetailItemDuration_HideDays(object instance)
        {
            global::Renvaren.Controls.DetailItemDuration that = (global::Renvaren.Controls.DetailItemDuration)instance;
            return that.HideDays;
        }
        private void set_265_DetailItemDuration_HideDays(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemDuration that = (global::Renvaren.Controls.DetailItemDuration)instance;
            that.HideDays = (bool)Value;
        }

        private object get_266_DetailItemDuration_Value(object instance)
        {
            global::Renvaren.Controls.DetailItemDuration that = (global::Renvaren.Controls.DetailItemDuration)instance;
            return that.Value;
        }
        private void set_266_DetailItemDuration_Value(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemDuration that = (global::Renvaren.Controls.DetailItemDuration)instance;
            that.Value = Value;
        }

        private object get_267_DetailItemDuration_Converter(object instance)
        {
            global::Renvaren.Controls.DetailItemDuration that = (global::Renvaren.Controls.DetailItemDuration)instance;
            return that.Converter;
        }
        private void set_267_DetailItemDuration_Converter(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemDuration that = (global::Renvaren.Controls.DetailItemDuration)instance;
            that.Converter = (global::System.Func<bool, object, object>)Value;
        }

        private object get_268_DetailItemButton_Handler(object instance)
        {
            global::Renvaren.Controls.DetailItemButton that = (global::Renvaren.Controls.DetailItemButton)instance;
            return that.Handler;
        }
        private void set_268_DetailItemButton_Handler(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemButton that = (global::Renvaren.Controls.DetailItemButton)instance;
            that.Handler = (global::Renvaren.Controls.IDetailViewItemDelegate)Value;
        }

        private object get_269_DetailItemButton_WrapText(object instance)
        {
            global::Renvaren.Controls.DetailItemButton that = (global::Renvaren.Controls.DetailItemButton)instance;
            return that.WrapText;
        }
        private void set_269_DetailItemButton_WrapText(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemButton that = (global::Renvaren.Controls.DetailItemButton)instance;
            that.WrapText = (bool)Value;
        }

        private object get_270_DetailItemButton_IsMultiline(object instance)
        {
            global::Renvaren.Controls.DetailItemButton that = (global::Renvaren.Controls.DetailItemButton)instance;
            return that.IsMultiline;
        }
        private void set_270_DetailItemButton_IsMultiline(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemButton that = (global::Renvaren.Controls.DetailItemButton)instance;
            that.IsMultiline = (bool)Value;
        }

        private object get_271_DetailItemButton_ButtonId(object instance)
        {
            global::Renvaren.Controls.DetailItemButton that = (global::Renvaren.Controls.DetailItemButton)instance;
            return that.ButtonId;
        }
        private void set_271_DetailItemButton_ButtonId(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemButton that = (global::Renvaren.Controls.DetailItemButton)instance;
            that.ButtonId = (string)Value;
        }

        private object get_272_DetailItemButton_ClickText(object instance)
        {
            global::Renvaren.Controls.DetailItemButton that = (global::Renvaren.Controls.DetailItemButton)instance;
            return that.ClickText;
        }
        private void set_272_DetailItemButton_ClickText(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemButton that = (global::Renvaren.Controls.DetailItemButton)instance;
            that.ClickText = (string)Value;
        }

        private object get_273_DetailItemButton_ClickCommand(object instance)
        {
            global::Renvaren.Controls.DetailItemButton that = (global::Renvaren.Controls.DetailItemButton)instance;
            return that.ClickCommand;
        }
        private void set_273_DetailItemButton_ClickCommand(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemButton that = (global::Renvaren.Controls.DetailItemButton)instance;
            that.ClickCommand = (string)Value;
        }

        private object get_274_DetailItemButton_EditorDesiredHeight(object instance)
        {
            global::Renvaren.Controls.DetailItemButton that = (global::Renvaren.Controls.DetailItemButton)instance;
            return that.EditorDesiredHeight;
        }
        private void set_274_DetailItemButton_EditorDesiredHeight(object instance, object Value)
        {
            global::Renvaren.Controls.DetailItemButton that = (global::Renvaren.Controls.DetailItemButton)instance;
            that.EditorDesiredHeight = (global::System.Nullable<int>)Value;
        }

        private object get_275_DetailItemGrid_Count(object instance)
        {
            global::Renvaren.Controls.DetailItemGrid that = (global::Renvaren.Controls.DetailItemGrid)instance;
            return that.Count;
        }
        private object get_276_DetailItemGrid_Columns(object instance)
        {
            global::Renvaren.Controls.DetailItemGrid that = (global::Renvaren.Controls.DetailItemGrid)instance;
            return that.Columns;
        }
        private object get_277_DetailItemGrid_Rows(object instance)
        {
            global::Renvaren.Controls.DetailItemGrid that = (global::Renvaren.Controls.DetailItemGrid)instance;
            return that.Rows;
        }
        private object get_278_PhoneSpinControl_Value(object instance)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            return that.Value;
        }
        private void set_278_PhoneSpinControl_Value(object instance, object Value)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            that.Value = Value;
        }

        private object get_279_PhoneSpinControl_IsNullable(object instance)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            return that.IsNullable;
        }
        private void set_279_PhoneSpinControl_IsNullable(object instance, object Value)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            that.IsNullable = (bool)Value;
        }

        private object get_280_PhoneSpinControl_NullText(object instance)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            return that.NullText;
        }
        private void set_280_PhoneSpinControl_NullText(object instance, object Value)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            that.NullText = (string)Value;
        }

        private object get_281_PhoneSpinControl_TextAlignment(object instance)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            return that.TextAlignment;
        }
        private void set_281_PhoneSpinControl_TextAlignment(object instance, object Value)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            that.TextAlignment = (global::Microsoft.UI.Xaml.TextAlignment)Value;
        }

        private object get_282_PhoneSpinControl_InputScope(object instance)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            return that.InputScope;
        }
        private void set_282_PhoneSpinControl_InputScope(object instance, object Value)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            that.InputScope = (global::Microsoft.UI.Xaml.Input.InputScope)Value;
        }

        private object get_283_PhoneSpinControl_FocusedBackground(object instance)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            return that.FocusedBackground;
        }
        private void set_283_PhoneSpinControl_FocusedBackground(object instance, object Value)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            that.FocusedBackground = (global::Microsoft.UI.Xaml.Media.Brush)Value;
        }

        private object get_284_PhoneSpinControl_FocusedForeground(object instance)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            return that.FocusedForeground;
        }
        private void set_284_PhoneSpinControl_FocusedForeground(object instance, object Value)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            that.FocusedForeground = (global::Microsoft.UI.Xaml.Media.Brush)Value;
        }

        private object get_285_PhoneSpinControl_FocusedBorderBrush(object instance)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            return that.FocusedBorderBrush;
        }
        private void set_285_PhoneSpinControl_FocusedBorderBrush(object instance, object Value)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            that.FocusedBorderBrush = (global::Microsoft.UI.Xaml.Media.Brush)Value;
        }

        private object get_286_PhoneSpinControl_FocusedBorderThickness(object instance)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            return that.FocusedBorderThickness;
        }
        private void set_286_PhoneSpinControl_FocusedBorderThickness(object instance, object Value)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            that.FocusedBorderThickness = (global::Microsoft.UI.Xaml.Thickness)Value;
        }

        private object get_287_PhoneSpinControl_DisabledBackground(object instance)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            return that.DisabledBackground;
        }
        private void set_287_PhoneSpinControl_DisabledBackground(object instance, object Value)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            that.DisabledBackground = (global::Microsoft.UI.Xaml.Media.Brush)Value;
        }

        private object get_288_PhoneSpinControl_DisabledForeground(object instance)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            return that.DisabledForeground;
        }
        private void set_288_PhoneSpinControl_DisabledForeground(object instance, object Value)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            that.DisabledForeground = (global::Microsoft.UI.Xaml.Media.Brush)Value;
        }

        private object get_289_PhoneSpinControl_DisabledBorderBrush(object instance)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            return that.DisabledBorderBrush;
        }
        private void set_289_PhoneSpinControl_DisabledBorderBrush(object instance, object Value)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            that.DisabledBorderBrush = (global::Microsoft.UI.Xaml.Media.Brush)Value;
        }

        private object get_290_PhoneSpinControl_BorderCornerRadius(object instance)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            return that.BorderCornerRadius;
        }
        private void set_290_PhoneSpinControl_BorderCornerRadius(object instance, object Value)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            that.BorderCornerRadius = (global::Microsoft.UI.Xaml.CornerRadius)Value;
        }

        private object get_291_PhoneSpinControl_ButtonWidth(object instance)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            return that.ButtonWidth;
        }
        private void set_291_PhoneSpinControl_ButtonWidth(object instance, object Value)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            that.ButtonWidth = (double)Value;
        }

        private object get_292_PhoneSpinControl_ButtonHeight(object instance)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            return that.ButtonHeight;
        }
        private void set_292_PhoneSpinControl_ButtonHeight(object instance, object Value)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            that.ButtonHeight = (double)Value;
        }

        private object get_293_PhoneSpinControl_IsUpDown(object instance)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            return that.IsUpDown;
        }
        private void set_293_PhoneSpinControl_IsUpDown(object instance, object Value)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            that.IsUpDown = (bool)Value;
        }

        private object get_294_PhoneSpinControl_UpDownAlign(object instance)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            return that.UpDownAlign;
        }
        private void set_294_PhoneSpinControl_UpDownAlign(object instance, object Value)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            that.UpDownAlign = (global::Renvaren.Controls.PhoneSpinControlUpDownAlign)Value;
        }

        private object get_295_PhoneSpinControl_Minimum(object instance)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            return that.Minimum;
        }
        private void set_295_PhoneSpinControl_Minimum(object instance, object Value)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            that.Minimum = (global::System.Nullable<decimal>)Value;
        }

        private object get_296_PhoneSpinControl_Maximum(object instance)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            return that.Maximum;
        }
        private void set_296_PhoneSpinControl_Maximum(object instance, object Value)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            that.Maximum = (global::System.Nullable<decimal>)Value;
        }

        private object get_297_PhoneSpinControl_DecimalPlaces(object instance)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            return that.DecimalPlaces;
        }
        private void set_297_PhoneSpinControl_DecimalPlaces(object instance, object Value)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            that.DecimalPlaces = (int)Value;
        }

        private object get_298_PhoneSpinControl_FormatString(object instance)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            return that.FormatString;
        }
        private void set_298_PhoneSpinControl_FormatString(object instance, object Value)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            that.FormatString = (string)Value;
        }

        private object get_299_PhoneSpinControl_Increment(object instance)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            return that.Increment;
        }
        private void set_299_PhoneSpinControl_Increment(object instance, object Value)
        {
            global::Renvaren.Controls.PhoneSpinControl that = (global::Renvaren.Controls.PhoneSpinControl)instance;
            that.Increment = (decimal)Value;
        }

        private object get_300_InnerUltimateList_ItemSource(object instance)
        {
            global::Renvaren.Controls.InnerUltimateList that = (global::Renvaren.Controls.InnerUltimateList)instance;
            return that.ItemSource;
        }
        private void set_300_InnerUltimateList_ItemSource(object instance, object Value)
        {
            global::Renvaren.Controls.InnerUltimateList that = (global::Renvaren.Controls.InnerUltimateList)instance;
            that.ItemSource = Value;
        }

        private object get_301_AdvancedListEx_HorizontalSwipeGesture(object instance)
        {
            global::Renvaren.Controls.AdvancedListEx that = (global::Renvaren.Controls.AdvancedListEx)instance;
            return that.HorizontalSwipeGesture;
        }
        private void set_301_AdvancedListEx_HorizontalSwipeGesture(object instance, object Value)
        {
            global::Renvaren.Controls.AdvancedListEx that = (global::Renvaren.Controls.AdvancedListEx)instance;
            that.HorizontalSwipeGesture = (global::System.Action<bool>)Value;
        }

        private object get_302_AdvancedListEx_CellClick(object instance)
        {
            global::Renvaren.Controls.AdvancedListEx that = (global::Renvaren.Controls.AdvancedListEx)instance;
            return that.CellClick;
        }
        private void set_302_AdvancedListEx_CellClick(object instance, object Value)
        {
            global::Renvaren.Controls.AdvancedListEx that = (global::Renvaren.Controls.AdvancedListEx)instance;
            that.CellClick = (global::System.Func<global::Renvaren.Controls.AdvancedListExItem, int, bool>)Value;
        }

        private object get_303_AdvancedListEx_Templates(object instance)
        {
            global::Renvaren.Controls.AdvancedListEx that = (global::Renvaren.Controls.AdvancedListEx)instance;
            return that.Templates;
        }
        private object get_304_RowTemplate_CellTemplates(object instance)
        {
            global::Renvaren.Controls.RowTemplate that = (global::Renvaren.Controls.RowTemplate)instance;
            return that.CellTemplates;
        }
        private object get_305_Cell_Kind(object instance)
        {
            global::Renvaren.Controls.Cell that = (global::Renvaren.Controls.Cell)instance;
            return that.Kind;
        }
        private void set_305_Cell_Kind(object instance, object Value)
        {
            global::Renvaren.Controls.Cell that = (global::Renvaren.Controls.Cell)instance;
            that.Kind = (global::Renvaren.Controls.ListCellKind)Value;
        }
    }
}

#pragma warning restore 1591
