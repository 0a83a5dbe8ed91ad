#pragma warning disable 1591

namespace Renvaren.UI.WindowsRT.Renvaren_UI_WinUI_XamlTypeInfo
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2512")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal partial class XamlTypeInfoProvider
    {
        private string[] _typeNameTable;
        private System.Type[] _typeTable;
        
        // Collections of additional metadata provider types to fall back to if additional XAML namespaces are
        // referenced and resolved in the current project and they contain custom IXamlMetadataProvider declarations
        private System.Collections.Generic.List<Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> _otherProviders;

        // Cached dictionary of IXamlType instances keyed off of their fully-qualified type name
        private System.Collections.Generic.Dictionary<string, Microsoft.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByName;

        // Cached dictionary of IXamlType instances keyed off of their underlying type
        private System.Collections.Generic.Dictionary<System.Type, Microsoft.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByType;

        // Cached dictionary of IXamlMember instances keyed off of their fully-qualified name
        private System.Collections.Generic.Dictionary<string, Microsoft.UI.Xaml.Markup.IXamlMember> _xamlMembers;

        public Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByType(System.Type type)
        {
            lock (_xamlTypeCacheByType)
            {
                Microsoft.UI.Xaml.Markup.IXamlType xamlType;
                
                // Return from the cache if possible
                if (_xamlTypeCacheByType.TryGetValue(type, out xamlType))
                {
                    return xamlType;
                }
                
                int typeIndex = LookupTypeIndexByType(type);
                if(typeIndex != -1)
                {
                   // Return true XAML types from here
                   xamlType = CreateXamlType(typeIndex);
                }
                
                // If at this point, we still have no matching XAML type, or we only have a shim type for the requested type
                // name/type, get the XAML type based on the other XAML metadata providers in the project, which will locate
                // types in referenced XAML libraries as well
                //    Also, be sure not to cache a type resolved from other providers if it's just a stub type (it will overwrite with the real type later)
                if ((xamlType == null) || (xamlType is XamlUserType userType && userType.IsReturnTypeStub && !userType.IsLocalType))
                {
                    var xamlType2 = CheckOtherMetadataProvidersForType(type);
                    if (xamlType2 != null)
                    {
                        if (xamlType2.IsConstructible || xamlType == null)
                        {
                            xamlType = xamlType2;
                        }
                    }
                }
                
                // Cache the type in case it's requested again
                if (xamlType != null)
                {
                    _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                    _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }
                
                return xamlType;
            }
        }

        public Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByName(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }

            lock (_xamlTypeCacheByType)
            {
                Microsoft.UI.Xaml.Markup.IXamlType xamlType;
                
                // Return from the cache if possible
                if (_xamlTypeCacheByName.TryGetValue(typeName, out xamlType))
                {
                    return xamlType;
                }
               
                int typeIndex = LookupTypeIndexByName(typeName);
                if(typeIndex != -1)
                {
                    // Return true XAML types from here
                    xamlType = CreateXamlType(typeIndex);
                }
                
                // If at this point, we still have no matching XAML type, or we only have a shim type for the requested type
                // name/type, get the XAML type based on the other XAML metadata providers in the project, which will locate
                // types in referenced XAML libraries as well
                //    Also, be sure not to cache a type resolved from other providers if it's just a stub type (it will overwrite with the real type later)
                if ((xamlType == null) || (xamlType is XamlUserType userType && userType.IsReturnTypeStub && !userType.IsLocalType))
                {
                    var xamlType2 = CheckOtherMetadataProvidersForName(typeName);
                    if (xamlType2 != null)
                    {
                        if (xamlType2.IsConstructible || xamlType == null)
                        {
                            xamlType = xamlType2;
                        }
                    }
                }
                
                // Cache the type in case it's requested again
                if (xamlType != null)
                {
                    _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                    _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }
                return xamlType;
            }
        }

        public Microsoft.UI.Xaml.Markup.IXamlMember GetMemberByLongName(string longMemberName)
        {
            if (string.IsNullOrEmpty(longMemberName))
            {
                return null;
            }

            lock (_xamlMembers)
            {
                Microsoft.UI.Xaml.Markup.IXamlMember xamlMember;
                if (_xamlMembers.TryGetValue(longMemberName, out xamlMember))
                {
                    return xamlMember;
                }
                xamlMember = CreateXamlMember(longMemberName);
                if (xamlMember != null)
                {
                    _xamlMembers.Add(longMemberName, xamlMember);
                }

                return xamlMember;
            }
        }

        private void InitTypeTables()
        {
            _typeNameTable = new string[163];
            _typeNameTable[0] = "Renvaren.UI.WindowsRT.AccessibleButton";
            _typeNameTable[1] = "Microsoft.UI.Xaml.Controls.Button";
            _typeNameTable[2] = "Microsoft.UI.Xaml.Controls.ContentControl";
            _typeNameTable[3] = "String";
            _typeNameTable[4] = "Renvaren.UI.WindowsRT.RenvarenSearchBox";
            _typeNameTable[5] = "Microsoft.UI.Xaml.Controls.UserControl";
            _typeNameTable[6] = "Boolean";
            _typeNameTable[7] = "System.Collections.Generic.List`1<Renvaren.UI.IListSearchButton>";
            _typeNameTable[8] = "Object";
            _typeNameTable[9] = "Renvaren.UI.IListSearchButton";
            _typeNameTable[10] = "Renvaren.Controls.SegmentControl";
            _typeNameTable[11] = "Microsoft.UI.Xaml.Controls.Grid";
            _typeNameTable[12] = "Microsoft.UI.Xaml.Controls.Panel";
            _typeNameTable[13] = "Renvaren.UI.ComboBoxImageAlignment";
            _typeNameTable[14] = "System.Enum";
            _typeNameTable[15] = "System.ValueType";
            _typeNameTable[16] = "Renvaren.UI.SegmentedButtonsLayout";
            _typeNameTable[17] = "Int32";
            _typeNameTable[18] = "System.Collections.Generic.IEnumerable`1<Object>";
            _typeNameTable[19] = "Renvaren.UI.ContentAlignment";
            _typeNameTable[20] = "Double";
            _typeNameTable[21] = "Windows.UI.Text.FontWeight";
            _typeNameTable[22] = "Renvaren.UI.WindowsRT.RenvarenListView";
            _typeNameTable[23] = "Renvaren.UI.IForm";
            _typeNameTable[24] = "Renvaren.UI.FilterGroup";
            _typeNameTable[25] = "System.Func`2<Object, String>";
            _typeNameTable[26] = "System.MulticastDelegate";
            _typeNameTable[27] = "System.Delegate";
            _typeNameTable[28] = "System.Func`5<Object, Object, Boolean, System.Collections.Generic.IList`1<Renvaren.UI.ListViewCell>, Int32>";
            _typeNameTable[29] = "Renvaren.UI.WindowsRT.CalendarView.WeekCalendar";
            _typeNameTable[30] = "System.DayOfWeek";
            _typeNameTable[31] = "System.Nullable`1<System.DateTime>";
            _typeNameTable[32] = "System.DateTime";
            _typeNameTable[33] = "Renvaren.Controls.ICalendarDataSourceEx";
            _typeNameTable[34] = "Microsoft.UI.Xaml.Controls.ScrollViewer";
            _typeNameTable[35] = "Renvaren.UI.WindowsRT.CalendarView.MonthCalendar";
            _typeNameTable[36] = "System.Globalization.CalendarWeekRule";
            _typeNameTable[37] = "Renvaren.UI.WindowsRT.AppointmentView";
            _typeNameTable[38] = "Renvaren.UI.IAppointmentDataSource";
            _typeNameTable[39] = "Renvaren.UI.IFilterListView";
            _typeNameTable[40] = "Renvaren.UI.AppointmentViewMode";
            _typeNameTable[41] = "Renvaren.UI.WindowsRT.MediaPlayerViewController";
            _typeNameTable[42] = "Renvaren.UI.WindowsRT.AudioRecorderViewController";
            _typeNameTable[43] = "Renvaren.UI.Quality";
            _typeNameTable[44] = "Renvaren.Controls.PhoneImageButton";
            _typeNameTable[45] = "Renvaren.Controls.PhoneButton";
            _typeNameTable[46] = "Microsoft.UI.Xaml.Media.ImageSource";
            _typeNameTable[47] = "Microsoft.UI.Xaml.Media.Stretch";
            _typeNameTable[48] = "Microsoft.UI.Xaml.Media.Brush";
            _typeNameTable[49] = "Microsoft.UI.Xaml.Controls.Image";
            _typeNameTable[50] = "Microsoft.UI.Xaml.Thickness";
            _typeNameTable[51] = "Microsoft.UI.Xaml.CornerRadius";
            _typeNameTable[52] = "Renvaren.Controls.ButtonState";
            _typeNameTable[53] = "Renvaren.UI.WindowsRT.AnnotationView";
            _typeNameTable[54] = "Renvaren.UI.WindowsRT.WebViewImpl";
            _typeNameTable[55] = "Renvaren.UI.IView";
            _typeNameTable[56] = "Renvaren.UI.WebDocumentLoadSettings";
            _typeNameTable[57] = "Renvaren.UI.WindowsRT.RoutePlanView";
            _typeNameTable[58] = "Renvaren.UI.IWebView2";
            _typeNameTable[59] = "Renvaren.UI.IMapView";
            _typeNameTable[60] = "Renvaren.UI.WindowsRT.ContinuationPage";
            _typeNameTable[61] = "Microsoft.UI.Xaml.Controls.Page";
            _typeNameTable[62] = "Renvaren.Controls.InkBox";
            _typeNameTable[63] = "Single";
            _typeNameTable[64] = "Renvaren.UI.AppColor`1<Microsoft.UI.Xaml.Media.SolidColorBrush>";
            _typeNameTable[65] = "Renvaren.UI.WindowsRT.ImagePage";
            _typeNameTable[66] = "Renvaren.UI.WindowsRT.TextPage";
            _typeNameTable[67] = "Renvaren.UI.WindowsRT.DetailItem";
            _typeNameTable[68] = "Renvaren.Controls.DetailItem";
            _typeNameTable[69] = "Microsoft.UI.Xaml.Controls.Control";
            _typeNameTable[70] = "Microsoft.UI.Xaml.TextWrapping";
            _typeNameTable[71] = "Renvaren.Controls.DetailView";
            _typeNameTable[72] = "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.UIElement>";
            _typeNameTable[73] = "Microsoft.UI.Xaml.UIElement";
            _typeNameTable[74] = "Renvaren.Controls.DetailItemLabelAlignment";
            _typeNameTable[75] = "Microsoft.UI.Xaml.GridLength";
            _typeNameTable[76] = "Microsoft.UI.Xaml.Media.FontFamily";
            _typeNameTable[77] = "Windows.UI.Text.FontStyle";
            _typeNameTable[78] = "Windows.UI.Text.TextDecorations";
            _typeNameTable[79] = "Microsoft.UI.Xaml.HorizontalAlignment";
            _typeNameTable[80] = "Microsoft.UI.Xaml.TextAlignment";
            _typeNameTable[81] = "Microsoft.UI.Xaml.VerticalAlignment";
            _typeNameTable[82] = "Renvaren.UI.DetailViewItemStyle`1<Microsoft.UI.Xaml.Media.SolidColorBrush>";
            _typeNameTable[83] = "Renvaren.UI.AutoGridLayout";
            _typeNameTable[84] = "Renvaren.UI.WindowsRT.DetailItemTextBox";
            _typeNameTable[85] = "Renvaren.Controls.DetailItemTextBox";
            _typeNameTable[86] = "Renvaren.UI.ItemTextBoxKind";
            _typeNameTable[87] = "Renvaren.UI.ItemButtonMode";
            _typeNameTable[88] = "Renvaren.UI.BindingTrigger";
            _typeNameTable[89] = "Renvaren.Controls.PhoneTextBox";
            _typeNameTable[90] = "Microsoft.UI.Xaml.Controls.TextBox";
            _typeNameTable[91] = "Microsoft.UI.Xaml.Input.InputScope";
            _typeNameTable[92] = "Renvaren.UI.WindowsRT.DetailItemCheckBox";
            _typeNameTable[93] = "Renvaren.UI.WindowsRT.DetailItemDateTime";
            _typeNameTable[94] = "Renvaren.Controls.DetailItemDateTime";
            _typeNameTable[95] = "Renvaren.UI.ItemDateTimeParts";
            _typeNameTable[96] = "Microsoft.UI.Xaml.Visibility";
            _typeNameTable[97] = "Renvaren.UI.WindowsRT.DetailItemNumeric";
            _typeNameTable[98] = "Renvaren.Controls.DetailItemNumeric";
            _typeNameTable[99] = "Renvaren.Controls.PhoneSpinControl";
            _typeNameTable[100] = "Renvaren.Controls.PhoneSpinControlUpDownAlign";
            _typeNameTable[101] = "System.Decimal";
            _typeNameTable[102] = "Renvaren.UI.WindowsRT.DetailItemComboBox";
            _typeNameTable[103] = "Renvaren.UI.WindowsRT.DetailItemDropdownBase";
            _typeNameTable[104] = "Renvaren.UI.IDetailViewItemDelegate";
            _typeNameTable[105] = "Renvaren.Controls.DetailItemPasswordBox";
            _typeNameTable[106] = "Renvaren.Controls.PhonePasswordBox";
            _typeNameTable[107] = "Renvaren.UI.WindowsRT.DetailItemLink";
            _typeNameTable[108] = "Renvaren.UI.WindowsRT.DetailItemDuration";
            _typeNameTable[109] = "Renvaren.Controls.DetailItemDuration";
            _typeNameTable[110] = "System.Func`3<Boolean, Object, Object>";
            _typeNameTable[111] = "Renvaren.UI.WindowsRT.DetailItemButton";
            _typeNameTable[112] = "System.Nullable`1<Int32>";
            _typeNameTable[113] = "Renvaren.UI.WindowsRT.DetailItemGrid";
            _typeNameTable[114] = "Renvaren.UI.DetailGridLength[]";
            _typeNameTable[115] = "System.Array";
            _typeNameTable[116] = "Renvaren.UI.DetailGridLength";
            _typeNameTable[117] = "Renvaren.UI.WindowsRT.ListButton";
            _typeNameTable[118] = "System.Nullable`1<System.Decimal>";
            _typeNameTable[119] = "Renvaren.UI.WindowsRT.InnerUltimateList";
            _typeNameTable[120] = "Renvaren.UI.WindowsRT.AdvancedListEx";
            _typeNameTable[121] = "Renvaren.UI.WindowsRT.UltimateList.UltimateList";
            _typeNameTable[122] = "System.Action`1<Boolean>";
            _typeNameTable[123] = "System.Func`3<Renvaren.UI.WindowsRT.AdvancedListExItem, Int32, Boolean>";
            _typeNameTable[124] = "System.Collections.Generic.IList`1<Renvaren.UI.WindowsRT.RowTemplate>";
            _typeNameTable[125] = "Renvaren.UI.WindowsRT.RowTemplate";
            _typeNameTable[126] = "System.Collections.Generic.List`1<Renvaren.UI.WindowsRT.Cell>";
            _typeNameTable[127] = "Renvaren.UI.WindowsRT.Cell";
            _typeNameTable[128] = "Renvaren.UI.ListCellKind";
            _typeNameTable[129] = "Renvaren.UI.ListCellBackgroundStyle";
            _typeNameTable[130] = "Renvaren.UI.WindowsRT.ListCellSource";
            _typeNameTable[131] = "Windows.Foundation.Rect";
            _typeNameTable[132] = "Renvaren.UI.ListCellLayout.Rect";
            _typeNameTable[133] = "Renvaren.UI.ListCellAnchor";
            _typeNameTable[134] = "System.Func`4<Object, Boolean, System.Collections.Generic.IList`1<Renvaren.UI.ListViewCell>, Int32>";
            _typeNameTable[135] = "System.Collections.IList";
            _typeNameTable[136] = "Microsoft.UI.Xaml.DataTemplate";
            _typeNameTable[137] = "Renvaren.UI.WindowsRT.DetailItemImage";
            _typeNameTable[138] = "Renvaren.UI.WindowsRT.ImageContainer";
            _typeNameTable[139] = "Renvaren.UI.WindowsRT.TextContainer";
            _typeNameTable[140] = "Renvaren.UI.WindowsRT.AdvancedListExItem";
            _typeNameTable[141] = "Microsoft.UI.Xaml.Controls.ListBoxItem";
            _typeNameTable[142] = "Renvaren.UI.WindowsRT.TextBoxEx";
            _typeNameTable[143] = "Renvaren.Controls.DurationCombo";
            _typeNameTable[144] = "TimeSpan";
            _typeNameTable[145] = "Renvaren.Controls.PhoneCheckBox";
            _typeNameTable[146] = "Microsoft.UI.Xaml.Controls.CheckBox";
            _typeNameTable[147] = "Renvaren.Controls.PhoneTextState";
            _typeNameTable[148] = "Renvaren.Controls.PhoneComboBox";
            _typeNameTable[149] = "Microsoft.UI.Xaml.Controls.ComboBox";
            _typeNameTable[150] = "Microsoft.UI.Xaml.Controls.ItemsControl";
            _typeNameTable[151] = "Renvaren.Controls.PhoneComboState";
            _typeNameTable[152] = "Renvaren.Controls.PhoneTextControl";
            _typeNameTable[153] = "Microsoft.UI.Xaml.TextTrimming";
            _typeNameTable[154] = "Renvaren.Controls.TimeCombo";
            _typeNameTable[155] = "Renvaren.Controls.DateCombo";
            _typeNameTable[156] = "Renvaren.Controls.Toolkit.LoopingSelector";
            _typeNameTable[157] = "Renvaren.Controls.Toolkit.ILoopingSelectorDataSource";
            _typeNameTable[158] = "Windows.Foundation.Size";
            _typeNameTable[159] = "Renvaren.Controls.Toolkit.LoopingSelectorItem";
            _typeNameTable[160] = "Microsoft.UI.Xaml.Controls.TreeViewNode";
            _typeNameTable[161] = "Microsoft.UI.Xaml.DependencyObject";
            _typeNameTable[162] = "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>";
            
            _typeTable = new System.Type[163];
            _typeTable[0] = typeof(global::Renvaren.UI.WindowsRT.AccessibleButton);
            _typeTable[1] = typeof(global::Microsoft.UI.Xaml.Controls.Button);
            _typeTable[2] = typeof(global::Microsoft.UI.Xaml.Controls.ContentControl);
            _typeTable[3] = typeof(string);
            _typeTable[4] = typeof(global::Renvaren.UI.WindowsRT.RenvarenSearchBox);
            _typeTable[5] = typeof(global::Microsoft.UI.Xaml.Controls.UserControl);
            _typeTable[6] = typeof(bool);
            _typeTable[7] = typeof(global::System.Collections.Generic.List<global::Renvaren.UI.IListSearchButton>);
            _typeTable[8] = typeof(object);
            _typeTable[9] = typeof(global::Renvaren.UI.IListSearchButton);
            _typeTable[10] = typeof(global::Renvaren.Controls.SegmentControl);
            _typeTable[11] = typeof(global::Microsoft.UI.Xaml.Controls.Grid);
            _typeTable[12] = typeof(global::Microsoft.UI.Xaml.Controls.Panel);
            _typeTable[13] = typeof(global::Renvaren.UI.ComboBoxImageAlignment);
            _typeTable[14] = typeof(global::System.Enum);
            _typeTable[15] = typeof(global::System.ValueType);
            _typeTable[16] = typeof(global::Renvaren.UI.SegmentedButtonsLayout);
            _typeTable[17] = typeof(int);
            _typeTable[18] = typeof(global::System.Collections.Generic.IEnumerable<object>);
            _typeTable[19] = typeof(global::Renvaren.UI.ContentAlignment);
            _typeTable[20] = typeof(double);
            _typeTable[21] = typeof(Windows.UI.Text.FontWeight);
            _typeTable[22] = typeof(global::Renvaren.UI.WindowsRT.RenvarenListView);
            _typeTable[23] = typeof(global::Renvaren.UI.IForm);
            _typeTable[24] = typeof(global::Renvaren.UI.FilterGroup);
            _typeTable[25] = typeof(System.Func<object, string>);
            _typeTable[26] = typeof(System.MulticastDelegate);
            _typeTable[27] = typeof(System.Delegate);
            _typeTable[28] = typeof(System.Func<object, object, bool, System.Collections.Generic.IList<global::Renvaren.UI.ListViewCell>, int>);
            _typeTable[29] = typeof(global::Renvaren.UI.WindowsRT.CalendarView.WeekCalendar);
            _typeTable[30] = typeof(global::System.DayOfWeek);
            _typeTable[31] = typeof(global::System.Nullable<System.DateTime>);
            _typeTable[32] = typeof(System.DateTime);
            _typeTable[33] = typeof(global::Renvaren.Controls.ICalendarDataSourceEx);
            _typeTable[34] = typeof(global::Microsoft.UI.Xaml.Controls.ScrollViewer);
            _typeTable[35] = typeof(global::Renvaren.UI.WindowsRT.CalendarView.MonthCalendar);
            _typeTable[36] = typeof(global::System.Globalization.CalendarWeekRule);
            _typeTable[37] = typeof(global::Renvaren.UI.WindowsRT.AppointmentView);
            _typeTable[38] = typeof(global::Renvaren.UI.IAppointmentDataSource);
            _typeTable[39] = typeof(global::Renvaren.UI.IFilterListView);
            _typeTable[40] = typeof(global::Renvaren.UI.AppointmentViewMode);
            _typeTable[41] = typeof(global::Renvaren.UI.WindowsRT.MediaPlayerViewController);
            _typeTable[42] = typeof(global::Renvaren.UI.WindowsRT.AudioRecorderViewController);
            _typeTable[43] = typeof(global::Renvaren.UI.Quality);
            _typeTable[44] = typeof(global::Renvaren.Controls.PhoneImageButton);
            _typeTable[45] = typeof(global::Renvaren.Controls.PhoneButton);
            _typeTable[46] = typeof(global::Microsoft.UI.Xaml.Media.ImageSource);
            _typeTable[47] = typeof(global::Microsoft.UI.Xaml.Media.Stretch);
            _typeTable[48] = typeof(global::Microsoft.UI.Xaml.Media.Brush);
            _typeTable[49] = typeof(global::Microsoft.UI.Xaml.Controls.Image);
            _typeTable[50] = typeof(global::Microsoft.UI.Xaml.Thickness);
            _typeTable[51] = typeof(global::Microsoft.UI.Xaml.CornerRadius);
            _typeTable[52] = typeof(global::Renvaren.Controls.ButtonState);
            _typeTable[53] = typeof(global::Renvaren.UI.WindowsRT.AnnotationView);
            _typeTable[54] = typeof(global::Renvaren.UI.WindowsRT.WebViewImpl);
            _typeTable[55] = typeof(global::Renvaren.UI.IView);
            _typeTable[56] = typeof(global::Renvaren.UI.WebDocumentLoadSettings);
            _typeTable[57] = typeof(global::Renvaren.UI.WindowsRT.RoutePlanView);
            _typeTable[58] = typeof(global::Renvaren.UI.IWebView2);
            _typeTable[59] = typeof(global::Renvaren.UI.IMapView);
            _typeTable[60] = typeof(global::Renvaren.UI.WindowsRT.ContinuationPage);
            _typeTable[61] = typeof(global::Microsoft.UI.Xaml.Controls.Page);
            _typeTable[62] = typeof(global::Renvaren.Controls.InkBox);
            _typeTable[63] = typeof(float);
            _typeTable[64] = typeof(global::Renvaren.UI.AppColor<Microsoft.UI.Xaml.Media.SolidColorBrush>);
            _typeTable[65] = typeof(global::Renvaren.UI.WindowsRT.ImagePage);
            _typeTable[66] = typeof(global::Renvaren.UI.WindowsRT.TextPage);
            _typeTable[67] = typeof(global::Renvaren.UI.WindowsRT.DetailItem);
            _typeTable[68] = typeof(global::Renvaren.Controls.DetailItem);
            _typeTable[69] = typeof(global::Microsoft.UI.Xaml.Controls.Control);
            _typeTable[70] = typeof(global::Microsoft.UI.Xaml.TextWrapping);
            _typeTable[71] = typeof(global::Renvaren.Controls.DetailView);
            _typeTable[72] = typeof(global::System.Collections.Generic.IList<Microsoft.UI.Xaml.UIElement>);
            _typeTable[73] = typeof(global::Microsoft.UI.Xaml.UIElement);
            _typeTable[74] = typeof(global::Renvaren.Controls.DetailItemLabelAlignment);
            _typeTable[75] = typeof(global::Microsoft.UI.Xaml.GridLength);
            _typeTable[76] = typeof(global::Microsoft.UI.Xaml.Media.FontFamily);
            _typeTable[77] = typeof(Windows.UI.Text.FontStyle);
            _typeTable[78] = typeof(Windows.UI.Text.TextDecorations);
            _typeTable[79] = typeof(global::Microsoft.UI.Xaml.HorizontalAlignment);
            _typeTable[80] = typeof(global::Microsoft.UI.Xaml.TextAlignment);
            _typeTable[81] = typeof(global::Microsoft.UI.Xaml.VerticalAlignment);
            _typeTable[82] = typeof(global::Renvaren.UI.DetailViewItemStyle<Microsoft.UI.Xaml.Media.SolidColorBrush>);
            _typeTable[83] = typeof(global::Renvaren.UI.AutoGridLayout);
            _typeTable[84] = typeof(global::Renvaren.UI.WindowsRT.DetailItemTextBox);
            _typeTable[85] = typeof(global::Renvaren.Controls.DetailItemTextBox);
            _typeTable[86] = typeof(global::Renvaren.UI.ItemTextBoxKind);
            _typeTable[87] = typeof(global::Renvaren.UI.ItemButtonMode);
            _typeTable[88] = typeof(global::Renvaren.UI.BindingTrigger);
            _typeTable[89] = typeof(global::Renvaren.Controls.PhoneTextBox);
            _typeTable[90] = typeof(global::Microsoft.UI.Xaml.Controls.TextBox);
            _typeTable[91] = typeof(global::Microsoft.UI.Xaml.Input.InputScope);
            _typeTable[92] = typeof(global::Renvaren.UI.WindowsRT.DetailItemCheckBox);
            _typeTable[93] = typeof(global::Renvaren.UI.WindowsRT.DetailItemDateTime);
            _typeTable[94] = typeof(global::Renvaren.Controls.DetailItemDateTime);
            _typeTable[95] = typeof(global::Renvaren.UI.ItemDateTimeParts);
            _typeTable[96] = typeof(global::Microsoft.UI.Xaml.Visibility);
            _typeTable[97] = typeof(global::Renvaren.UI.WindowsRT.DetailItemNumeric);
            _typeTable[98] = typeof(global::Renvaren.Controls.DetailItemNumeric);
            _typeTable[99] = typeof(global::Renvaren.Controls.PhoneSpinControl);
            _typeTable[100] = typeof(global::Renvaren.Controls.PhoneSpinControlUpDownAlign);
            _typeTable[101] = typeof(decimal);
            _typeTable[102] = typeof(global::Renvaren.UI.WindowsRT.DetailItemComboBox);
            _typeTable[103] = typeof(global::Renvaren.UI.WindowsRT.DetailItemDropdownBase);
            _typeTable[104] = typeof(global::Renvaren.UI.IDetailViewItemDelegate);
            _typeTable[105] = typeof(global::Renvaren.Controls.DetailItemPasswordBox);
            _typeTable[106] = typeof(global::Renvaren.Controls.PhonePasswordBox);
            _typeTable[107] = typeof(global::Renvaren.UI.WindowsRT.DetailItemLink);
            _typeTable[108] = typeof(global::Renvaren.UI.WindowsRT.DetailItemDuration);
            _typeTable[109] = typeof(global::Renvaren.Controls.DetailItemDuration);
            _typeTable[110] = typeof(System.Func<bool, object, object>);
            _typeTable[111] = typeof(global::Renvaren.UI.WindowsRT.DetailItemButton);
            _typeTable[112] = typeof(global::System.Nullable<int>);
            _typeTable[113] = typeof(global::Renvaren.UI.WindowsRT.DetailItemGrid);
            _typeTable[114] = typeof(global::Renvaren.UI.DetailGridLength[]);
            _typeTable[115] = typeof(global::System.Array);
            _typeTable[116] = typeof(global::Renvaren.UI.DetailGridLength);
            _typeTable[117] = typeof(global::Renvaren.UI.WindowsRT.ListButton);
            _typeTable[118] = typeof(global::System.Nullable<decimal>);
            _typeTable[119] = typeof(global::Renvaren.UI.WindowsRT.InnerUltimateList);
            _typeTable[120] = typeof(global::Renvaren.UI.WindowsRT.AdvancedListEx);
            _typeTable[121] = typeof(global::Renvaren.UI.WindowsRT.UltimateList.UltimateList);
            _typeTable[122] = typeof(System.Action<bool>);
            _typeTable[123] = typeof(System.Func<global::Renvaren.UI.WindowsRT.AdvancedListExItem, int, bool>);
            _typeTable[124] = typeof(global::System.Collections.Generic.IList<global::Renvaren.UI.WindowsRT.RowTemplate>);
            _typeTable[125] = typeof(global::Renvaren.UI.WindowsRT.RowTemplate);
            _typeTable[126] = typeof(global::System.Collections.Generic.List<Renvaren.UI.WindowsRT.Cell>);
            _typeTable[127] = typeof(global::Renvaren.UI.WindowsRT.Cell);
            _typeTable[128] = typeof(global::Renvaren.UI.ListCellKind);
            _typeTable[129] = typeof(global::Renvaren.UI.ListCellBackgroundStyle);
            _typeTable[130] = typeof(global::Renvaren.UI.WindowsRT.ListCellSource);
            _typeTable[131] = typeof(Windows.Foundation.Rect);
            _typeTable[132] = typeof(global::Renvaren.UI.ListCellLayout.Rect);
            _typeTable[133] = typeof(global::Renvaren.UI.ListCellAnchor);
            _typeTable[134] = typeof(System.Func<object, bool, System.Collections.Generic.IList<global::Renvaren.UI.ListViewCell>, int>);
            _typeTable[135] = typeof(System.Collections.IList);
            _typeTable[136] = typeof(global::Microsoft.UI.Xaml.DataTemplate);
            _typeTable[137] = typeof(global::Renvaren.UI.WindowsRT.DetailItemImage);
            _typeTable[138] = typeof(global::Renvaren.UI.WindowsRT.ImageContainer);
            _typeTable[139] = typeof(global::Renvaren.UI.WindowsRT.TextContainer);
            _typeTable[140] = typeof(global::Renvaren.UI.WindowsRT.AdvancedListExItem);
            _typeTable[141] = typeof(global::Microsoft.UI.Xaml.Controls.ListBoxItem);
            _typeTable[142] = typeof(global::Renvaren.UI.WindowsRT.TextBoxEx);
            _typeTable[143] = typeof(global::Renvaren.Controls.DurationCombo);
            _typeTable[144] = typeof(global::System.TimeSpan);
            _typeTable[145] = typeof(global::Renvaren.Controls.PhoneCheckBox);
            _typeTable[146] = typeof(global::Microsoft.UI.Xaml.Controls.CheckBox);
            _typeTable[147] = typeof(global::Renvaren.Controls.PhoneTextState);
            _typeTable[148] = typeof(global::Renvaren.Controls.PhoneComboBox);
            _typeTable[149] = typeof(global::Microsoft.UI.Xaml.Controls.ComboBox);
            _typeTable[150] = typeof(global::Microsoft.UI.Xaml.Controls.ItemsControl);
            _typeTable[151] = typeof(global::Renvaren.Controls.PhoneComboState);
            _typeTable[152] = typeof(global::Renvaren.Controls.PhoneTextControl);
            _typeTable[153] = typeof(global::Microsoft.UI.Xaml.TextTrimming);
            _typeTable[154] = typeof(global::Renvaren.Controls.TimeCombo);
            _typeTable[155] = typeof(global::Renvaren.Controls.DateCombo);
            _typeTable[156] = typeof(global::Renvaren.Controls.Toolkit.LoopingSelector);
            _typeTable[157] = typeof(global::Renvaren.Controls.Toolkit.ILoopingSelectorDataSource);
            _typeTable[158] = typeof(Windows.Foundation.Size);
            _typeTable[159] = typeof(global::Renvaren.Controls.Toolkit.LoopingSelectorItem);
            _typeTable[160] = typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode);
            _typeTable[161] = typeof(global::Microsoft.UI.Xaml.DependencyObject);
            _typeTable[162] = typeof(global::System.Collections.Generic.IList<Microsoft.UI.Xaml.Controls.TreeViewNode>);
        }
        
        private int LookupTypeIndexByName(string typeName)
        {
            if(_typeNameTable == null)
            {
                InitTypeTables();
            }
            
            for (int i = 0; i < _typeNameTable.Length; i++)
            {
                if(string.CompareOrdinal(_typeNameTable[i], typeName) == 0)
                {
                    return i;
                }
            }
            return -1;
        }
        private int LookupTypeIndexByType(System.Type type)
        {
            if(_typeTable == null)
            {
                InitTypeTables();
            }
            
            for (int i = 0; i < _typeTable.Length; i++)
            {
                if(_typeTable[i] == type)
                {
                    return i;
                }
            }
            return -1;
        }
        
        private object Activate_0_AccessibleButton() { return new global::Renvaren.UI.WindowsRT.AccessibleButton(); }
        private object Activate_4_RenvarenSearchBox() { return new global::Renvaren.UI.WindowsRT.RenvarenSearchBox(); }
        private object Activate_7_List() { return new global::System.Collections.Generic.List<global::Renvaren.UI.IListSearchButton>(); }
        private object Activate_10_SegmentControl() { return new global::Renvaren.Controls.SegmentControl(); }
        private object Activate_22_RenvarenListView() { return new global::Renvaren.UI.WindowsRT.RenvarenListView(); }
        private object Activate_24_FilterGroup() { return new global::Renvaren.UI.FilterGroup(); }
        private object Activate_29_WeekCalendar() { return new global::Renvaren.UI.WindowsRT.CalendarView.WeekCalendar(); }
        private object Activate_35_MonthCalendar() { return new global::Renvaren.UI.WindowsRT.CalendarView.MonthCalendar(); }
        private object Activate_37_AppointmentView() { return new global::Renvaren.UI.WindowsRT.AppointmentView(); }
        private object Activate_41_MediaPlayerViewController() { return new global::Renvaren.UI.WindowsRT.MediaPlayerViewController(); }
        private object Activate_44_PhoneImageButton() { return new global::Renvaren.Controls.PhoneImageButton(); }
        private object Activate_45_PhoneButton() { return new global::Renvaren.Controls.PhoneButton(); }
        private object Activate_54_WebViewImpl() { return new global::Renvaren.UI.WindowsRT.WebViewImpl(); }
        private object Activate_57_RoutePlanView() { return new global::Renvaren.UI.WindowsRT.RoutePlanView(); }
        private object Activate_62_InkBox() { return new global::Renvaren.Controls.InkBox(); }
        private object Activate_65_ImagePage() { return new global::Renvaren.UI.WindowsRT.ImagePage(); }
        private object Activate_66_TextPage() { return new global::Renvaren.UI.WindowsRT.TextPage(); }
        private object Activate_67_DetailItem() { return new global::Renvaren.UI.WindowsRT.DetailItem(); }
        private object Activate_68_DetailItem() { return new global::Renvaren.Controls.DetailItem(); }
        private object Activate_71_DetailView() { return new global::Renvaren.Controls.DetailView(); }
        private object Activate_82_DetailViewItemStyle() { return new global::Renvaren.UI.DetailViewItemStyle<global::Microsoft.UI.Xaml.Media.SolidColorBrush>(); }
        private object Activate_84_DetailItemTextBox() { return new global::Renvaren.UI.WindowsRT.DetailItemTextBox(); }
        private object Activate_85_DetailItemTextBox() { return new global::Renvaren.Controls.DetailItemTextBox(); }
        private object Activate_89_PhoneTextBox() { return new global::Renvaren.Controls.PhoneTextBox(); }
        private object Activate_92_DetailItemCheckBox() { return new global::Renvaren.UI.WindowsRT.DetailItemCheckBox(); }
        private object Activate_93_DetailItemDateTime() { return new global::Renvaren.UI.WindowsRT.DetailItemDateTime(); }
        private object Activate_94_DetailItemDateTime() { return new global::Renvaren.Controls.DetailItemDateTime(); }
        private object Activate_97_DetailItemNumeric() { return new global::Renvaren.UI.WindowsRT.DetailItemNumeric(); }
        private object Activate_98_DetailItemNumeric() { return new global::Renvaren.Controls.DetailItemNumeric(); }
        private object Activate_99_PhoneSpinControl() { return new global::Renvaren.Controls.PhoneSpinControl(); }
        private object Activate_102_DetailItemComboBox() { return new global::Renvaren.UI.WindowsRT.DetailItemComboBox(); }
        private object Activate_105_DetailItemPasswordBox() { return new global::Renvaren.Controls.DetailItemPasswordBox(); }
        private object Activate_106_PhonePasswordBox() { return new global::Renvaren.Controls.PhonePasswordBox(); }
        private object Activate_107_DetailItemLink() { return new global::Renvaren.UI.WindowsRT.DetailItemLink(); }
    }
}

#pragma warning restore 1591
