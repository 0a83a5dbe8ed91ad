#pragma warning disable 1591
#pragma warning disable 0169
#pragma warning disable 0414


#pragma warning restore 1591
#pragma warning restore 0169
#pragma warning restore 0414
namespace Renvaren.UI.WindowsRT.Renvaren_UI_WinUI_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private global::Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex)
        {
            XamlSystemBaseType xamlType=null;
            string typeName = _typeNameTable[typeIndex];
            global::System.Type userType = _typeTable[typeIndex];

            switch(typeIndex)
            {
                case 0:
                {
                    // Renvaren.Controls.AccessibleButton
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Button"));
                    type.Activator = Activate_0_AccessibleButton;
                    type.StaticInitializer = StaticInitializer_0_AccessibleButton;
                    type.AddMemberName("AccesibilityLabel");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 1:
                {
                    // Renvaren.Controls.CharacterCasing
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 2:
                {
                    // bool
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 3:
                {
                    // int
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 4:
                {
                    // Renvaren.UI.WindowsRT.RenvarenSearchBox
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = Activate_4_RenvarenSearchBox;
                    type.StaticInitializer = StaticInitializer_4_RenvarenSearchBox;
                    type.AddMemberName("HasFocus");
                    type.AddMemberName("FilterText");
                    type.AddMemberName("EmptyFilterText");
                    type.AddMemberName("IsFilterVisible");
                    type.AddMemberName("SearchButtons");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 5:
                {
                    // string
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 6:
                {
                    // Microsoft.UI.Xaml.ImageSource
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 7:
                {
                    // System.Collections.Generic.List<object>
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = StaticInitializer_7_List;
                    type.CollectionAdd = VectorAdd_7_List;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 8:
                {
                    // Renvaren.UI.WindowsRT.ISearchButton
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 9:
                {
                    // System.Collections.Generic.IList<Renvaren.UI.ISearchButton>
                    XamlUserType type = new XamlUserType(this, typeName, userType, null /* baseType */);
                    type.StaticInitializer = StaticInitializer_9_IListSearchButton;
                    type.AddMemberName("HasValue");
                    type.AddMemberName("Image");
                    type.AddMemberName("Label");
                    type.AddMemberName("AutoWidth");
                    type.AddMemberName("AccessibleLabel");
                    xamlType = type;
                    break;
                }

                case 10:
                {
                    // Renvaren.UI.WindowsRT.SegmentControl
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Grid"));
                    type.Activator = Activate_10_SegmentControl;
                    type.StaticInitializer = StaticInitializer_10_SegmentControl;
                    type.AddMemberName("IsMultiSelect");
                    type.AddMemberName("IsNullable");
                    type.AddMemberName("ImageAlignment");
                    type.AddMemberName("ButtonsLayout");
                    type.AddMemberName("MultiLine");
                    type.AddMemberName("ItemBorderWidth");
                    type.AddMemberName("SelectedIndex");
                    type.AddMemberName("SelectedValues");
                    type.AddMemberName("SelectedItem");
                    type.AddMemberName("ContentHorizontalAlignment");
                    type.AddMemberName("IsVisible");
                    type.AddMemberName("ItemsSource");
                    type.AddMemberName("DisplayMemberPath");
                    type.AddMemberName("ValueMemberPath");
                    type.AddMemberName("ItemCornerRadius");
                    type.AddMemberName("FontWeight");
                    type.AddMemberName("FontSize");
                    type.AddMemberName("TickMarkSize");
                    type.AddMemberName("ImageBasePath");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 11:
                {
                    // object
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 12:
                {
                    // Microsoft.UI.Xaml.UIElement
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 13:
                {
                    // Renvaren.UI.WindowsRT.ComboBoxImageAlignment
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = StaticInitializer_13_ComboBoxImageAlignment;
                    type.AddEnumValue("TextOnly", global::Renvaren.UI.WindowsRT.ComboBoxImageAlignment.TextOnly);
                    type.AddEnumValue("Left", global::Renvaren.UI.WindowsRT.ComboBoxImageAlignment.Left);
                    type.AddEnumValue("Right", global::Renvaren.UI.WindowsRT.ComboBoxImageAlignment.Right);
                    type.AddEnumValue("Top", global::Renvaren.UI.WindowsRT.ComboBoxImageAlignment.Top);
                    type.AddEnumValue("Bottom", global::Renvaren.UI.WindowsRT.ComboBoxImageAlignment.Bottom);
                    type.AddEnumValue("ImageOnly", global::Renvaren.UI.WindowsRT.ComboBoxImageAlignment.ImageOnly);
                    xamlType = type;
                    break;
                }

                case 14:
                {
                    // System.Enum
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    type.StaticInitializer = StaticInitializer_14_Enum;
                    xamlType = type;
                    break;
                }

                case 15:
                {
                    // System.ValueType
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = StaticInitializer_15_ValueType;
                    xamlType = type;
                    break;
                }

                case 16:
                {
                    // Renvaren.UI.WindowsRT.SegmentedButtonsLayout
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = StaticInitializer_16_SegmentedButtonsLayout;
                    type.AddEnumValue("Horizontal", global::Renvaren.UI.WindowsRT.SegmentedButtonsLayout.Horizontal);
                    type.AddEnumValue("Vertical", global::Renvaren.UI.WindowsRT.SegmentedButtonsLayout.Vertical);
                    xamlType = type;
                    break;
                }

                case 17:
                {
                    // System.Collections.IEnumerable
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 18:
                {
                    // System.Collections.Generic.IEnumerable<string>
                    XamlUserType type = new XamlUserType(this, typeName, userType, null /* baseType */);
                    type.StaticInitializer = StaticInitializer_18_IEnumerable;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 19:
                {
                    // Renvaren.Controls.ContentAlignment
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = StaticInitializer_19_ContentAlignment;
                    type.AddEnumValue("Near", global::Renvaren.Controls.ContentAlignment.Near);
                    type.AddEnumValue("Far", global::Renvaren.Controls.ContentAlignment.Far);
                    type.AddEnumValue("Center", global::Renvaren.Controls.ContentAlignment.Center);
                    xamlType = type;
                    break;
                }

                case 20:
                {
                    // Microsoft.UI.Xaml.FrameworkElement
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 21:
                {
                    // Windows.UI.Text.FontWeight
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    type.StaticInitializer = StaticInitializer_21_FontWeight;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 22:
                {
                    // Renvaren.UI.WindowsRT.RenvarenListView
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = Activate_22_RenvarenListView;
                    type.StaticInitializer = StaticInitializer_22_RenvarenListView;
                    type.AddMemberName("IsFilterVisible");
                    type.AddMemberName("ScrollOffset");
                    type.AddMemberName("ScrollPage");
                    type.AddMemberName("LoadingIndicator");
                    type.AddMemberName("FilterCellIndex");
                    type.AddMemberName("FilterText");
                    type.AddMemberName("EmptyFilterText");
                    type.AddMemberName("DataSource");
                    type.AddMemberName("SelectedIndex");
                    type.AddMemberName("IsHighlighting");
                    type.AddMemberName("TemplateIndex");
                    type.AddMemberName("SelectedTemplateIndex");
                    type.AddMemberName("IsVisible");
                    type.AddMemberName("Form");
                    type.AddMemberName("FilterGroup");
                    type.AddMemberName("Caption");
                    type.AddMemberName("GetEmptyListText");
                    type.AddMemberName("LogicalWidth");
                    type.AddMemberName("IsScrollEnabled");
                    type.AddMemberName("TemplateSelector");
                    type.AddMemberName("IsVertical");
                    type.AddMemberName("MaxColumns");
                    type.AddMemberName("MaxRows");
                    type.AddMemberName("IsHorizontalScrollEnabled");
                    type.AddMemberName("ShrinkToFit");
                    type.AddMemberName("SearchButtons");
                    type.AddMemberName("HeaderTemplateIndex");
                    type.AddMemberName("FooterTemplateIndex");
                    type.AddMemberName("HeaderData");
                    type.AddMemberName("FooterData");
                    type.AddMemberName("IconName");
                    type.AddMemberName("HideIcon");
                    type.AddMemberName("TabLabel");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 23:
                {
                    // Renvaren.Controls.CommonUI.IForm
                    XamlUserType type = new XamlUserType(this, typeName, userType, null /* baseType */);
                    type.StaticInitializer = StaticInitializer_23_IForm;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 24:
                {
                    // Renvaren.Controls.CommonUI.FilterGroup
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = StaticInitializer_24_FilterGroup;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 25:
                {
                    // System.Func<bool, string>
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.MulticastDelegate"));
                    type.StaticInitializer = StaticInitializer_25_Func;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 26:
                {
                    // System.MulticastDelegate
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Delegate"));
                    type.StaticInitializer = StaticInitializer_26_MulticastDelegate;
                    xamlType = type;
                    break;
                }

                case 27:
                {
                    // System.Delegate
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = StaticInitializer_27_Delegate;
                    xamlType = type;
                    break;
                }

                case 28:
                {
                    // System.Func<string, string>
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.MulticastDelegate"));
                    type.StaticInitializer = StaticInitializer_28_Func;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 29:
                {
                    // Renvaren.UI.WindowsRT.Calendar.WeekCalendar
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = Activate_29_WeekCalendar;
                    type.StaticInitializer = StaticInitializer_29_WeekCalendar;
                    type.AddMemberName("WeekStartDay");
                    type.AddMemberName("WeekDayMask");
                    type.AddMemberName("MinDate");
                    type.AddMemberName("MaxDate");
                    type.AddMemberName("DateLabel");
                    type.AddMemberName("Date");
                    type.AddMemberName("SelectedItem");
                    type.AddMemberName("DataSource");
                    type.AddMemberName("Days");
                    type.AddMemberName("SelectedDate");
                    type.AddMemberName("Scroller");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 30:
                {
                    // System.DayOfWeek
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = StaticInitializer_30_DayOfWeek;
                    type.AddEnumValue("Sunday", global::System.DayOfWeek.Sunday);
                    type.AddEnumValue("Monday", global::System.DayOfWeek.Monday);
                    type.AddEnumValue("Tuesday", global::System.DayOfWeek.Tuesday);
                    type.AddEnumValue("Wednesday", global::System.DayOfWeek.Wednesday);
                    type.AddEnumValue("Thursday", global::System.DayOfWeek.Thursday);
                    type.AddEnumValue("Friday", global::System.DayOfWeek.Friday);
                    type.AddEnumValue("Saturday", global::System.DayOfWeek.Saturday);
                    xamlType = type;
                    break;
                }

                case 31:
                {
                    // System.Nullable<System.DateTime>
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    type.SetBoxedType(GetXamlTypeByName("System.DateTime"));
                    type.BoxInstance = type.BoxType<global::System.DateTime>;
                    type.StaticInitializer = StaticInitializer_31_Nullable;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 32:
                {
                    // System.DateTime
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    type.StaticInitializer = StaticInitializer_32_DateTime;
                    xamlType = type;
                    break;
                }

                case 33:
                {
                    // Renvaren.UI.WindowsRT.Calendar.ICalendarDataSourceEx
                    XamlUserType type = new XamlUserType(this, typeName, userType, null /* baseType */);
                    type.StaticInitializer = StaticInitializer_33_ICalendarDataSourceEx;
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 34:
                {
                    // double
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 35:
                {
                    // Renvaren.UI.WindowsRT.Calendar.MonthCalendar
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = Activate_35_MonthCalendar;
                    type.StaticInitializer = StaticInitializer_35_MonthCalendar;
                    type.AddMemberName("DataSource");
                    type.AddMemberName("Date");
                    type.AddMemberName("WeekDayMask");
                    type.AddMemberName("MinDate");
                    type.AddMemberName("MaxDate");
                    type.AddMemberName("SelectedDate");
                    type.AddMemberName("WeekStartDay");
                    type.AddMemberName("WeekRule");
                    type.AddMemberName("ManipulationEnabled");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 36:
                {
                    // System.Globalization.CalendarWeekRule
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = StaticInitializer_36_CalendarWeekRule;
                    type.AddEnumValue("FirstDay", global::System.Globalization.CalendarWeekRule.FirstDay);
                    type.AddEnumValue("FirstFullWeek", global::System.Globalization.CalendarWeekRule.FirstFullWeek);
                    type.AddEnumValue("FirstFourDayWeek", global::System.Globalization.CalendarWeekRule.FirstFourDayWeek);
                    xamlType = type;
                    break;
                }

                case 37:
                {
                    // Renvaren.UI.WindowsRT.Appointment.AppointmentView
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = Activate_37_AppointmentView;
                    type.StaticInitializer = StaticInitializer_37_AppointmentView;
                    type.AddMemberName("Name");
                    type.AddMemberName("Form");
                    type.AddMemberName("IconName");
                    type.AddMemberName("HideIcon");
                    type.AddMemberName("TabLabel");
                    type.AddMemberName("IsVisible");
                    type.AddMemberName("DataSource");
                    type.AddMemberName("AgendaView");
                    type.AddMemberName("Mode");
                    type.AddMemberName("CurrentDate");
                    type.AddMemberName("IsFilterVisible");
                    type.AddMemberName("FilterGroup");
                    type.AddMemberName("Caption");
                    type.AddMemberName("FilterText");
                    type.AddMemberName("EmptyFilterText");
                    type.AddMemberName("SearchButtons");
                    type.AddMemberName("WeekStartDay");
                    type.AddMemberName("WeekRule");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 38:
                {
                    // Renvaren.UI.WindowsRT.Appointment.IAppointmentDataSource
                    XamlUserType type = new XamlUserType(this, typeName, userType, null /* baseType */);
                    type.StaticInitializer = StaticInitializer_38_IAppointmentDataSource;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 39:
                {
                    // Renvaren.Controls.CommonUI.IFilterListView
                    XamlUserType type = new XamlUserType(this, typeName, userType, null /* baseType */);
                    type.StaticInitializer = StaticInitializer_39_IFilterListView;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 40:
                {
                    // Renvaren.UI.WindowsRT.Appointment.AppointmentViewMode
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = StaticInitializer_40_AppointmentViewMode;
                    type.AddEnumValue("Agenda", global::Renvaren.UI.WindowsRT.Appointment.AppointmentViewMode.Agenda);
                    type.AddEnumValue("Day", global::Renvaren.UI.WindowsRT.Appointment.AppointmentViewMode.Day);
                    type.AddEnumValue("Week", global::Renvaren.UI.WindowsRT.Appointment.AppointmentViewMode.Week);
                    type.AddEnumValue("Month", global::Renvaren.UI.WindowsRT.Appointment.AppointmentViewMode.Month);
                    xamlType = type;
                    break;
                }

                case 41:
                {
                    // Renvaren.UI.WindowsRT.MediaPlayerViewController
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = Activate_41_MediaPlayerViewController;
                    type.StaticInitializer = StaticInitializer_41_MediaPlayerViewController;
                    type.AddMemberName("Path");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 42:
                {
                    // Renvaren.UI.WindowsRT.AudioRecorderViewController
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.StaticInitializer = StaticInitializer_42_AudioRecorderViewController;
                    type.AddMemberName("audioQuality");
                    type.AddMemberName("Recording");
                    type.AddMemberName("SaveButton");
                    type.AddMemberName("CancelButton");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 43:
                {
                    // Renvaren.UI.WindowsRT.Quality
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = StaticInitializer_43_Quality;
                    type.AddEnumValue("Low", global::Renvaren.UI.WindowsRT.Quality.Low);
                    type.AddEnumValue("Medium", global::Renvaren.UI.WindowsRT.Quality.Medium);
                    type.AddEnumValue("High", global::Renvaren.UI.WindowsRT.Quality.High);
                    xamlType = type;
                    break;
                }

                case 44:
                {
                    // Renvaren.Controls.PhoneImageButton
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Renvaren.Controls.PhoneButton"));
                    type.Activator = Activate_44_PhoneImageButton;
                    type.StaticInitializer = StaticInitializer_44_PhoneImageButton;
                    type.AddMemberName("Source");
                    type.AddMemberName("Stretch");
                    type.AddMemberName("Label");
                    type.AddMemberName("LabelForeground");
                    type.AddMemberName("PressedSource");
                    type.AddMemberName("DisabledSource");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 45:
                {
                    // Renvaren.Controls.PhoneButton
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Button"));
                    type.Activator = Activate_45_PhoneButton;
                    type.StaticInitializer = StaticInitializer_45_PhoneButton;
                    type.AddMemberName("PressedBackground");
                    type.AddMemberName("PressedImage");
                    type.AddMemberName("AccesibilityLabel");
                    type.AddMemberName("DynamicStateColors");
                    type.AddMemberName("PressedForeground");
                    type.AddMemberName("PressedBorderBrush");
                    type.AddMemberName("DisabledBackground");
                    type.AddMemberName("DisabledForeground");
                    type.AddMemberName("DisabledBorderBrush");
                    type.AddMemberName("PointerOverBackground");
                    type.AddMemberName("ActiveMargin");
                    type.AddMemberName("BorderCornerRadius");
                    type.AddMemberName("State");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 46:
                {
                    // Microsoft.UI.Xaml.ImageSource
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 47:
                {
                    // Microsoft.UI.Xaml.Thickness
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 48:
                {
                    // Microsoft.UI.Xaml.CornerRadius
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 49:
                {
                    // Renvaren.Controls.ButtonState
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 50:
                {
                    // Microsoft.UI.Xaml.Thickness
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    type.StaticInitializer = StaticInitializer_50_Thickness;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 51:
                {
                    // Microsoft.UI.Xaml.CornerRadius
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    type.StaticInitializer = StaticInitializer_51_CornerRadius;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 52:
                {
                    // Renvaren.Controls.ButtonState
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = StaticInitializer_52_ButtonState;
                    type.AddEnumValue("Normal", global::Renvaren.Controls.ButtonState.Normal);
                    type.AddEnumValue("Pressed", global::Renvaren.Controls.ButtonState.Pressed);
                    type.AddEnumValue("Disabled", global::Renvaren.Controls.ButtonState.Disabled);
                    type.AddEnumValue("PointerOver", global::Renvaren.Controls.ButtonState.PointerOver);
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 53:
                {
                    // Renvaren.UI.WindowsRT.Annotation.AnnotationView
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.StaticInitializer = StaticInitializer_53_AnnotationView;
                    type.AddMemberName("Title");
                    type.AddMemberName("SubTitle");
                    type.AddMemberName("Image");
                    type.AddMemberName("CloseImage");
                    type.AddMemberName("LinkColor");
                    type.AddMemberName("IsCalloutVisible");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 54:
                {
                    // Renvaren.UI.WindowsRT.WebViewImpl
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Grid"));
                    type.Activator = Activate_54_WebViewImpl;
                    type.StaticInitializer = StaticInitializer_54_WebViewImpl;
                    type.AddMemberName("HeaderView");
                    type.AddMemberName("LoadSettings");
                    type.AddMemberName("Form");
                    type.AddMemberName("IsVisible");
                    type.AddMemberName("IsDropAllowed");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 55:
                {
                    // Renvaren.Controls.CommonUI.IView
                    XamlUserType type = new XamlUserType(this, typeName, userType, null /* baseType */);
                    type.StaticInitializer = StaticInitializer_55_IView;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 56:
                {
                    // Renvaren.UI.WindowsRT.WebDocumentLoadSettings
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = StaticInitializer_56_WebDocumentLoadSettings;
                    type.AddEnumValue("None", global::Renvaren.UI.WindowsRT.WebDocumentLoadSettings.None);
                    type.AddEnumValue("ForceChromiumEdge", global::Renvaren.UI.WindowsRT.WebDocumentLoadSettings.ForceChromiumEdge);
                    type.AddEnumValue("CleanCache", global::Renvaren.UI.WindowsRT.WebDocumentLoadSettings.CleanCache);
                    xamlType = type;
                    break;
                }

                case 57:
                {
                    // Renvaren.UI.WindowsRT.RoutePlanView
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = Activate_57_RoutePlanView;
                    type.StaticInitializer = StaticInitializer_57_RoutePlanView;
                    type.AddMemberName("OverviewIcon");
                    type.AddMemberName("OverviewPos");
                    type.AddMemberName("OverviewForeground");
                    type.AddMemberName("OverviewBackground");
                    type.AddMemberName("Form");
                    type.AddMemberName("IsVisible");
                    type.AddMemberName("Caption");
                    type.AddMemberName("FilterGroup");
                    type.AddMemberName("IFrameView");
                    type.AddMemberName("IsTabletMode");
                    type.AddMemberName("MapView");
                    type.AddMemberName("EditMode");
                    type.AddMemberName("IFrameCollapsed");
                    type.AddMemberName("OverviewText");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 58:
                {
                    // Renvaren.UI.WindowsRT.IWebView2
                    XamlUserType type = new XamlUserType(this, typeName, userType, null /* baseType */);
                    type.StaticInitializer = StaticInitializer_58_IWebView2;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 59:
                {
                    // Renvaren.Controls.CommonUI.IMapView
                    XamlUserType type = new XamlUserType(this, typeName, userType, null /* baseType */);
                    type.StaticInitializer = StaticInitializer_59_IMapView;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 60:
                {
                    // Renvaren.UI.WindowsRT.ContinuationPage
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    type.StaticInitializer = StaticInitializer_60_ContinuationPage;
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 61:
                {
                    // Windows.ApplicationModel.Activation.IActivatedEventArgs
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 62:
                {
                    // Renvaren.UI.WindowsRT.InkBox
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = Activate_62_InkBox;
                    type.StaticInitializer = StaticInitializer_62_InkBox;
                    type.AddMemberName("StrokeWidth");
                    type.AddMemberName("StrokeColor");
                    type.AddMemberName("AutoScale");
                    type.AddMemberName("AutoRotate");
                    type.AddMemberName("IsReadOnly");
                    type.AddMemberName("IsEmpty");
                    type.AddMemberName("IsDirty");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 63:
                {
                    // Windows.UI.Color
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 64:
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    type.StaticInitializer = StaticInitializer_64_AppColor;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 65:
                {
                    // Renvaren.UI.WindowsRT.ImagePage
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    type.Activator = Activate_65_ImagePage;
                    type.StaticInitializer = StaticInitializer_65_ImagePage;
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 66:
                {
                    // Renvaren.UI.WindowsRT.TextPage
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    type.Activator = Activate_66_TextPage;
                    type.StaticInitializer = StaticInitializer_66_TextPage;
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 67:
                {
                    // Renvaren.UI.WindowsRT.DetailItem
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Renvaren.Controls.DetailItem"));
                    type.Activator = Activate_67_DetailItem;
                    type.StaticInitializer = StaticInitializer_67_DetailItem;
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 68:
                {
                    // Renvaren.Controls.DetailItem
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    type.Activator = Activate_68_DetailItem;
                    type.StaticInitializer = StaticInitializer_68_DetailItem;
                    type.AddMemberName("Validate");
                    type.AddMemberName("IsEnabled");
                    type.AddMemberName("IsEditorEnabled");
                    type.AddMemberName("Column");
                    type.AddMemberName("ColSpan");
                    type.AddMemberName("Row");
                    type.AddMemberName("RowSpan");
                    type.AddMemberName("ContainerParent");
                    type.AddMemberName("LabelTextWrapping");
                    type.AddMemberName("Name");
                    type.AddMemberName("IsVisible");
                    type.AddMemberName("DetailView");
                    type.AddMemberName("ErrorMessage");
                    type.AddMemberName("DataMember");
                    type.AddMemberName("IsDirty");
                    type.AddMemberName("IsNullable");
                    type.AddMemberName("Value");
                    type.AddMemberName("EditorValue");
                    type.AddMemberName("FormatString");
                    type.AddMemberName("NullText");
                    type.AddMemberName("LabelAlignment");
                    type.AddMemberName("EditorWidth");
                    type.AddMemberName("EditorHeight");
                    type.AddMemberName("LabelWidth");
                    type.AddMemberName("LabelHeight");
                    type.AddMemberName("EditorBorderThickness");
                    type.AddMemberName("EditorPadding");
                    type.AddMemberName("EditorMargin");
                    type.AddMemberName("EditorFontFamily");
                    type.AddMemberName("EditorFontWeight");
                    type.AddMemberName("EditorFontStyle");
                    type.AddMemberName("EditorTextDecorations");
                    type.AddMemberName("EditorFontSize");
                    type.AddMemberName("EditorHorizontalAlignment");
                    type.AddMemberName("EditorTextAlignment");
                    type.AddMemberName("EditorVerticalAlignment");
                    type.AddMemberName("EditorForeground");
                    type.AddMemberName("EditorBackground");
                    type.AddMemberName("EditorCornerRadius");
                    type.AddMemberName("EditorBorderBrush");
                    type.AddMemberName("EditorFocusedBackground");
                    type.AddMemberName("EditorFocusedForeground");
                    type.AddMemberName("EditorFocusedBorderBrush");
                    type.AddMemberName("EditorFocusedBorderThickness");
                    type.AddMemberName("EditorSelectedForeground");
                    type.AddMemberName("EditorSelectedBackground");
                    type.AddMemberName("EditorDisabledForeground");
                    type.AddMemberName("EditorDisabledBackground");
                    type.AddMemberName("EditorDisabledBorderBrush");
                    type.AddMemberName("ButtonPointerOverBrush");
                    type.AddMemberName("Label");
                    type.AddMemberName("LabelFontFamily");
                    type.AddMemberName("LabelFontSize");
                    type.AddMemberName("LabelForeground");
                    type.AddMemberName("LabelAsteriskForeground");
                    type.AddMemberName("SupportingText");
                    type.AddMemberName("SupportingTextFontFamily");
                    type.AddMemberName("SupportingTextFontSize");
                    type.AddMemberName("ItemStyle");
                    type.AddMemberName("AutoGridLayout");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 69:
                {
                    // Renvaren.Controls.DetailView.DetailItemStyle
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 70:
                {
                    // Microsoft.UI.Xaml.Controls.ScrollBarVisibility
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 71:
                {
                    // Renvaren.Controls.DetailView
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                    type.StaticInitializer = StaticInitializer_71_DetailView;
                    type.SetContentPropertyName("Renvaren.Controls.DetailView.Children");
                    type.AddMemberName("Children");
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 72:
                {
                    // System.Collections.Generic.IList<Renvaren.Controls.DetailView.IDetailViewItem>
                    XamlUserType type = new XamlUserType(this, typeName, userType, null /* baseType */);
                    type.StaticInitializer = StaticInitializer_72_IList;
                    type.CollectionAdd = VectorAdd_72_IList;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 73:
                {
                    // Microsoft.UI.Xaml.HorizontalAlignment
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 74:
                {
                    // Renvaren.Controls.DetailItemLabelAlignment
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = StaticInitializer_74_DetailItemLabelAlignment;
                    type.AddEnumValue("Left", global::Renvaren.Controls.DetailItemLabelAlignment.Left);
                    type.AddEnumValue("Right", global::Renvaren.Controls.DetailItemLabelAlignment.Right);
                    type.AddEnumValue("Top", global::Renvaren.Controls.DetailItemLabelAlignment.Top);
                    type.AddEnumValue("BorderTop", global::Renvaren.Controls.DetailItemLabelAlignment.BorderTop);
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 75:
                {
                    // Microsoft.UI.Xaml.GridLength
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    type.StaticInitializer = StaticInitializer_75_GridLength;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 76:
                {
                    // Windows.UI.Text.FontFamily
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 77:
                {
                    // Windows.UI.Text.FontStyle
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = StaticInitializer_77_FontStyle;
                    type.AddEnumValue("Normal", global::Windows.UI.Text.FontStyle.Normal);
                    type.AddEnumValue("Oblique", global::Windows.UI.Text.FontStyle.Oblique);
                    type.AddEnumValue("Italic", global::Windows.UI.Text.FontStyle.Italic);
                    xamlType = type;
                    break;
                }

                case 78:
                {
                    // Windows.UI.Text.TextDecorations
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = StaticInitializer_78_TextDecorations;
                    type.AddEnumValue("None", global::Windows.UI.Text.TextDecorations.None);
                    type.AddEnumValue("Underline", global::Windows.UI.Text.TextDecorations.Underline);
                    type.AddEnumValue("Strikethrough", global::Windows.UI.Text.TextDecorations.Strikethrough);
                    xamlType = type;
                    break;
                }

                case 79:
                {
                    // Microsoft.UI.Text.TextAlignment
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 80:
                {
                    // Microsoft.UI.Xaml.VerticalAlignment
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 81:
                {
                    // Windows.UI.Xaml.Media.Brush
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 82:
                {
                    // Renvaren.Controls.DetailViewItemStyle
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = StaticInitializer_82_DetailViewItemStyle;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 83:
                {
                    // Renvaren.Controls.AutoGridLayout
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = StaticInitializer_83_AutoGridLayout;
                    type.AddEnumValue("FullWidth", global::Renvaren.Controls.AutoGridLayout.FullWidth);
                    type.AddEnumValue("BreakAfter", global::Renvaren.Controls.AutoGridLayout.BreakAfter);
                    xamlType = type;
                    break;
                }

                case 84:
                {
                    // Renvaren.UI.WindowsRT.DetailItemTextBox
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Renvaren.Controls.DetailItemTextBox"));
                    type.Activator = Activate_84_DetailItemTextBox;
                    type.StaticInitializer = StaticInitializer_84_DetailItemTextBox;
                    type.AddMemberName("NumberOfLines");
                    type.AddMemberName("Kind");
                    type.AddMemberName("ImageButtonMode");
                    type.AddMemberName("KeyboardType");
                    type.AddMemberName("BindingTrigger");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 85:
                {
                    // Renvaren.Controls.DetailItemTextBox<string>
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Renvaren.Controls.DetailItem"));
                    type.Activator = Activate_85_DetailItemTextBox;
                    type.StaticInitializer = StaticInitializer_85_DetailItemTextBox;
                    type.AddMemberName("EditorControl");
                    type.AddMemberName("PlaceholderText");
                    type.AddMemberName("AcceptsReturn");
                    type.AddMemberName("TextWrapping");
                    type.AddMemberName("MaxLength");
                    type.AddMemberName("InputScope");
                    type.AddMemberName("IsPassword");
                    type.AddMemberName("ImageName");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 86:
                {
                    // Renvaren.Controls.ItemTextBoxKind
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = StaticInitializer_86_ItemTextBoxKind;
                    type.AddEnumValue("Text", global::Renvaren.Controls.ItemTextBoxKind.Text);
                    type.AddEnumValue("Email", global::Renvaren.Controls.ItemTextBoxKind.Email);
                    type.AddEnumValue("Url", global::Renvaren.Controls.ItemTextBoxKind.Url);
                    type.AddEnumValue("Phone", global::Renvaren.Controls.ItemTextBoxKind.Phone);
                    type.AddEnumValue("Barcode", global::Renvaren.Controls.ItemTextBoxKind.Barcode);
                    type.AddEnumValue("OCR", global::Renvaren.Controls.ItemTextBoxKind.OCR);
                    xamlType = type;
                    break;
                }

                case 87:
                {
                    // Renvaren.Controls.ItemButtonMode
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = StaticInitializer_87_ItemButtonMode;
                    type.AddEnumValue("ShowNotEmpty", global::Renvaren.Controls.ItemButtonMode.ShowNotEmpty);
                    type.AddEnumValue("ShowAlways", global::Renvaren.Controls.ItemButtonMode.ShowAlways);
                    type.AddEnumValue("ShowEmpty", global::Renvaren.Controls.ItemButtonMode.ShowEmpty);
                    xamlType = type;
                    break;
                }

                case 88:
                {
                    // Renvaren.Controls.BindingTrigger
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = StaticInitializer_88_BindingTrigger;
                    type.AddEnumValue("FocusLost", global::Renvaren.Controls.BindingTrigger.FocusLost);
                    type.AddEnumValue("PropertyChanged", global::Renvaren.Controls.BindingTrigger.PropertyChanged);
                    xamlType = type;
                    break;
                }

                case 89:
                {
                    // Renvaren.Controls.PhoneTextBox
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TextBox"));
                    type.Activator = Activate_89_PhoneTextBox;
                    type.StaticInitializer = StaticInitializer_89_PhoneTextBox;
                    type.AddMemberName("TextBackground");
                    type.AddMemberName("TextForeground");
                    type.AddMemberName("TextBorderBrush");
                    type.AddMemberName("BorderCornerRadius");
                    type.AddMemberName("DisabledForeground");
                    type.AddMemberName("DisabledBackground");
                    type.AddMemberName("DisabledBorderBrush");
                    type.AddMemberName("FocusedBackground");
                    type.AddMemberName("FocusedForeground");
                    type.AddMemberName("FocusedBorderBrush");
                    type.AddMemberName("FocusedBorderThickness");
                    type.AddMemberName("IsReadOnly");
                    type.AddMemberName("ShowClearButton");
                    type.AddMemberName("State");
                    type.AddMemberName("TextDecorations");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 90:
                {
                    // System.Collections.Generic.List<string>
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 91:
                {
                    // Renvaren.UI.WindowsRT.IScanner
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 92:
                {
                    // Renvaren.UI.WindowsRT.DetailItemCheckBox
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItem"));
                    type.Activator = Activate_92_DetailItemCheckBox;
                    type.StaticInitializer = StaticInitializer_92_DetailItemCheckBox;
                    type.AddMemberName("TextChecked");
                    type.AddMemberName("TextUnchecked");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 93:
                {
                    // Renvaren.UI.WindowsRT.DetailItemDateTime
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Renvaren.Controls.DetailItemDateTime"));
                    type.Activator = Activate_93_DetailItemDateTime;
                    type.StaticInitializer = StaticInitializer_93_DetailItemDateTime;
                    type.AddMemberName("Minimum");
                    type.AddMemberName("Maximum");
                    type.AddMemberName("Parts");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 94:
                {
                    // Renvaren.Controls.DetailItemDateTime<System.DateTime?>
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Renvaren.Controls.DetailItem"));
                    type.Activator = Activate_94_DetailItemDateTime;
                    type.StaticInitializer = StaticInitializer_94_DetailItemDateTime;
                    type.AddMemberName("DateFormat");
                    type.AddMemberName("TimeFormat");
                    type.AddMemberName("TimeVisibility");
                    type.AddMemberName("DateVisibility");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 95:
                {
                    // Renvaren.UI.WindowsRT.ItemDateTimeParts
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = StaticInitializer_95_ItemDateTimeParts;
                    type.AddEnumValue("DateTime", global::Renvaren.UI.WindowsRT.ItemDateTimeParts.DateTime);
                    type.AddEnumValue("Date", global::Renvaren.UI.WindowsRT.ItemDateTimeParts.Date);
                    type.AddEnumValue("Time", global::Renvaren.UI.WindowsRT.ItemDateTimeParts.Time);
                    xamlType = type;
                    break;
                }

                case 96:
                {
                    // System.Enum
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 97:
                {
                    // Renvaren.UI.WindowsRT.DetailItemNumeric
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Renvaren.Controls.DetailItemNumeric"));
                    type.Activator = Activate_97_DetailItemNumeric;
                    type.StaticInitializer = StaticInitializer_97_DetailItemNumeric;
                    type.AddMemberName("UpDownVisible");
                    type.AddMemberName("DisplayFormat");
                    type.AddMemberName("DecimalPlaces");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 98:
                {
                    // Renvaren.Controls.DetailItemNumeric<decimal?>
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Renvaren.Controls.DetailItem"));
                    type.Activator = Activate_98_DetailItemNumeric;
                    type.StaticInitializer = StaticInitializer_98_DetailItemNumeric;
                    type.AddMemberName("EditorControl");
                    type.AddMemberName("ButtonWidth");
                    type.AddMemberName("ButtonHeight");
                    type.AddMemberName("IsUpDown");
                    type.AddMemberName("UpDownAlign");
                    type.AddMemberName("Minimum");
                    type.AddMemberName("Maximum");
                    type.AddMemberName("Increment");
                    type.AddMemberName("InputScope");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 99:
                {
                    // Renvaren.Controls.PhoneSpinControl
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    type.Activator = Activate_99_PhoneSpinControl;
                    type.StaticInitializer = StaticInitializer_99_PhoneSpinControl;
                    type.AddMemberName("Value");
                    type.AddMemberName("IsNullable");
                    type.AddMemberName("NullText");
                    type.AddMemberName("TextAlignment");
                    type.AddMemberName("InputScope");
                    type.AddMemberName("FocusedBackground");
                    type.AddMemberName("FocusedForeground");
                    type.AddMemberName("FocusedBorderBrush");
                    type.AddMemberName("FocusedBorderThickness");
                    type.AddMemberName("DisabledBackground");
                    type.AddMemberName("DisabledForeground");
                    type.AddMemberName("DisabledBorderBrush");
                    type.AddMemberName("BorderCornerRadius");
                    type.AddMemberName("ButtonWidth");
                    type.AddMemberName("ButtonHeight");
                    type.AddMemberName("IsUpDown");
                    type.AddMemberName("UpDownAlign");
                    type.AddMemberName("Minimum");
                    type.AddMemberName("Maximum");
                    type.AddMemberName("DecimalPlaces");
                    type.AddMemberName("FormatString");
                    type.AddMemberName("Increment");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 100:
                {
                    // Renvaren.Controls.PhoneSpinControlUpDownAlign
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = StaticInitializer_100_PhoneSpinControlUpDownAlign;
                    type.AddEnumValue("None", global::Renvaren.Controls.PhoneSpinControlUpDownAlign.None);
                    type.AddEnumValue("Right", global::Renvaren.Controls.PhoneSpinControlUpDownAlign.Right);
                    type.AddEnumValue("Left", global::Renvaren.Controls.PhoneSpinControlUpDownAlign.Left);
                    type.AddEnumValue("HorizontalSplit", global::Renvaren.Controls.PhoneSpinControlUpDownAlign.HorizontalSplit);
                    type.AddEnumValue("Top", global::Renvaren.Controls.PhoneSpinControlUpDownAlign.Top);
                    type.AddEnumValue("Bottom", global::Renvaren.Controls.PhoneSpinControlUpDownAlign.Bottom);
                    type.AddEnumValue("VerticalSplit", global::Renvaren.Controls.PhoneSpinControlUpDownAlign.VerticalSplit);
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 101:
                {
                    // decimal
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    type.StaticInitializer = StaticInitializer_101_Decimal;
                    xamlType = type;
                    break;
                }

                case 102:
                {
                    // Renvaren.UI.WindowsRT.DetailItemComboBox
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemDropdownBase"));
                    type.Activator = Activate_102_DetailItemComboBox;
                    type.StaticInitializer = StaticInitializer_102_DetailItemComboBox;
                    type.AddMemberName("DisplayMember");
                    type.AddMemberName("ValueMember");
                    type.AddMemberName("ListDataSource");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 103:
                {
                    // Renvaren.UI.WindowsRT.DetailItemDropdownBase
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItem"));
                    type.StaticInitializer = StaticInitializer_103_DetailItemDropdownBase;
                    type.AddMemberName("IsMultiselect");
                    type.AddMemberName("WrapText");
                    type.AddMemberName("Handler");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 104:
                {
                    // Renvaren.UI.WindowsRT.IDetailViewItemDelegate
                    XamlUserType type = new XamlUserType(this, typeName, userType, null /* baseType */);
                    type.StaticInitializer = StaticInitializer_104_IDetailViewItemDelegate;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 105:
                {
                    // Renvaren.Controls.DetailItemPasswordBox
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Renvaren.Controls.DetailItem"));
                    type.Activator = Activate_105_DetailItemPasswordBox;
                    type.StaticInitializer = StaticInitializer_105_DetailItemPasswordBox;
                    type.AddMemberName("EditorControl");
                    type.AddMemberName("CaretBrush");
                    type.AddMemberName("MaxLength");
                    type.AddMemberName("Password");
                    type.AddMemberName("PasswordChar");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 106:
                {
                    // Renvaren.Controls.PhonePasswordBox
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    type.Activator = Activate_106_PhonePasswordBox;
                    type.StaticInitializer = StaticInitializer_106_PhonePasswordBox;
                    type.AddMemberName("CaretBrush");
                    type.AddMemberName("MaxLength");
                    type.AddMemberName("Password");
                    type.AddMemberName("PasswordChar");
                    type.AddMemberName("SelectionBackground");
                    type.AddMemberName("SelectionForeground");
                    type.AddMemberName("FocusedBackground");
                    type.AddMemberName("FocusedForeground");
                    type.AddMemberName("FocusedBorderBrush");
                    type.AddMemberName("FocusedBorderThickness");
                    type.AddMemberName("DisabledBackground");
                    type.AddMemberName("DisabledForeground");
                    type.AddMemberName("DisabledBorderBrush");
                    type.AddMemberName("BorderCornerRadius");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 107:
                {
                    // Renvaren.UI.WindowsRT.DetailItemLink
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemDropdownBase"));
                    type.Activator = Activate_107_DetailItemLink;
                    type.StaticInitializer = StaticInitializer_107_DetailItemLink;
                    type.AddMemberName("AllowSegmentedControl");
                    type.AddMemberName("IsMultiline");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 108:
                {
                    // Renvaren.UI.WindowsRT.DetailItemDuration
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Renvaren.Controls.DetailItemDuration"));
                    type.Activator = Activate_108_DetailItemDuration;
                    type.StaticInitializer = StaticInitializer_108_DetailItemDuration;
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 109:
                {
                    // Renvaren.Controls.DetailItemDuration
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Renvaren.Controls.DetailItem"));
                    type.Activator = Activate_109_DetailItemDuration;
                    type.StaticInitializer = StaticInitializer_109_DetailItemDuration;
                    type.AddMemberName("HideDays");
                    type.AddMemberName("Value");
                    type.AddMemberName("Converter");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 110:
                {
                    // System.Func<long, string>
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.MulticastDelegate"));
                    type.StaticInitializer = StaticInitializer_110_Func;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 111:
                {
                    // Renvaren.UI.WindowsRT.DetailItemButton
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItem"));
                    type.Activator = Activate_111_DetailItemButton;
                    type.StaticInitializer = StaticInitializer_111_DetailItemButton;
                    type.AddMemberName("Handler");
                    type.AddMemberName("WrapText");
                    type.AddMemberName("IsMultiline");
                    type.AddMemberName("ButtonId");
                    type.AddMemberName("ClickText");
                    type.AddMemberName("ClickCommand");
                    type.AddMemberName("EditorDesiredHeight");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 112:
                {
                    // System.Nullable<int>
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    type.SetBoxedType(GetXamlTypeByName("Int32"));
                    type.BoxInstance = type.BoxType<int>;
                    type.StaticInitializer = StaticInitializer_112_Nullable;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 113:
                {
                    // Renvaren.UI.WindowsRT.DetailItemGrid
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Renvaren.Controls.DetailItem"));
                    type.Activator = Activate_113_DetailItemGrid;
                    type.StaticInitializer = StaticInitializer_113_DetailItemGrid;
                    type.AddMemberName("Count");
                    type.AddMemberName("Columns");
                    type.AddMemberName("Rows");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 114:
                {
                    // System.Array
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Array"));
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 115:
                {
                    // object[]
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = StaticInitializer_115_Array;
                    xamlType = type;
                    break;
                }

                case 116:
                {
                    // Renvaren.Controls.DetailGridLength
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    type.StaticInitializer = StaticInitializer_116_DetailGridLength;
                    xamlType = type;
                    break;
                }

                case 117:
                {
                    // Renvaren.UI.WindowsRT.ListButton
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Renvaren.Controls.PhoneButton"));
                    type.Activator = Activate_117_ListButton;
                    type.StaticInitializer = StaticInitializer_117_ListButton;
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 118:
                {
                    // System.Nullable<decimal>
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    type.SetBoxedType(GetXamlTypeByName("System.Decimal"));
                    type.BoxInstance = type.BoxType<decimal>;
                    type.StaticInitializer = StaticInitializer_118_Nullable;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 119:
                {
                    // Renvaren.UI.WindowsRT.InnerUltimateList
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Renvaren.UI.WindowsRT.AdvancedListEx"));
                    type.Activator = Activate_119_InnerUltimateList;
                    type.StaticInitializer = StaticInitializer_119_InnerUltimateList;
                    type.AddMemberName("ItemSource");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 120:
                {
                    // Renvaren.UI.WindowsRT.AdvancedListEx
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Renvaren.UI.WindowsRT.UltimateList.UltimateList"));
                    type.Activator = Activate_120_AdvancedListEx;
                    type.StaticInitializer = StaticInitializer_120_AdvancedListEx;
                    type.AddMemberName("HorizontalSwipeGesture");
                    type.AddMemberName("CellClick");
                    type.AddMemberName("Templates");
                    type.AddMemberName("TemplateIndex");
                    type.AddMemberName("SelectedTemplateIndex");
                    type.AddMemberName("SeparatorColor");
                    type.AddMemberName("TemplateSelector");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 121:
                {
                    // Renvaren.UI.WindowsRT.UltimateList.UltimateList
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = Activate_121_UltimateList;
                    type.StaticInitializer = StaticInitializer_121_UltimateList;
                    type.AddMemberName("Background");
                    type.AddMemberName("SelectedIndex");
                    type.AddMemberName("SelectedItem");
                    type.AddMemberName("Items");
                    type.AddMemberName("ScrollOffset");
                    type.AddMemberName("ScrollPage");
                    type.AddMemberName("ItemTemplate");
                    type.AddMemberName("DataSource");
                    type.AddMemberName("IsVertical");
                    type.AddMemberName("IsHorizontalScrollEnabled");
                    type.AddMemberName("MaxColumns");
                    type.AddMemberName("MaxRows");
                    type.AddMemberName("ShrinkToFit");
                    type.AddMemberName("HeaderPosition");
                    type.AddMemberName("HeaderHeight");
                    type.AddMemberName("HeaderOffset");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 122:
                {
                    // System.Action
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.MulticastDelegate"));
                    type.StaticInitializer = StaticInitializer_122_Action;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 123:
                {
                    // System.Func<object, string>
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.MulticastDelegate"));
                    type.StaticInitializer = StaticInitializer_123_Func;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 124:
                {
                    // System.Collections.Generic.IList<Renvaren.UI.WindowsRT.UltimateList.RowTemplate>
                    XamlUserType type = new XamlUserType(this, typeName, userType, null /* baseType */);
                    type.StaticInitializer = StaticInitializer_124_IList;
                    type.CollectionAdd = VectorAdd_124_IList;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 125:
                {
                    // Renvaren.UI.WindowsRT.UltimateList.RowTemplate
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = StaticInitializer_125_RowTemplate;
                    type.AddMemberName("CellTemplates");
                    type.AddMemberName("Background");
                    type.AddMemberName("Height");
                    type.AddMemberName("Width");
                    type.AddMemberName("AutoHeight");
                    type.AddMemberName("IsSelected");
                    type.AddMemberName("BackgroundColor");
                    type.AddMemberName("XamlText");
                    type.AddMemberName("IsHeaderTemplate");
                    type.AddMemberName("TemplateLoaded");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 126:
                {
                    // System.Collections.Generic.List<object>
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = StaticInitializer_126_List;
                    type.CollectionAdd = VectorAdd_126_List;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 127:
                {
                    // Renvaren.UI.WindowsRT.UltimateList.Cell
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = StaticInitializer_127_Cell;
                    type.AddMemberName("Kind");
                    type.AddMemberName("IsEditable");
                    type.AddMemberName("IsClickable");
                    type.AddMemberName("BackgroundStyle");
                    type.AddMemberName("Row");
                    type.AddMemberName("Name");
                    type.AddMemberName("FormatString");
                    type.AddMemberName("CellSource");
                    type.AddMemberName("SelectedText");
                    type.AddMemberName("Binding");
                    type.AddMemberName("Background");
                    type.AddMemberName("Foreground");
                    type.AddMemberName("Bounds");
                    type.AddMemberName("LayoutFrame");
                    type.AddMemberName("AutoHeight");
                    type.AddMemberName("HorizontalAlignment");
                    type.AddMemberName("VerticalAlignment");
                    type.AddMemberName("Anchor");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 128:
                {
                    // Renvaren.UI.WindowsRT.UltimateList.ListCellKind
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = StaticInitializer_128_ListCellKind;
                    type.AddEnumValue("Text", global::Renvaren.UI.WindowsRT.UltimateList.ListCellKind.Text);
                    type.AddEnumValue("Image", global::Renvaren.UI.WindowsRT.UltimateList.ListCellKind.Image);
                    type.AddEnumValue("Button", global::Renvaren.UI.WindowsRT.UltimateList.ListCellKind.Button);
                    type.AddEnumValue("InlineButton", global::Renvaren.UI.WindowsRT.UltimateList.ListCellKind.InlineButton);
                    type.AddEnumValue("Editable", global::Renvaren.UI.WindowsRT.UltimateList.ListCellKind.Editable);
                    type.AddEnumValue("Clickable", global::Renvaren.UI.WindowsRT.UltimateList.ListCellKind.Clickable);
                    type.AddEnumValue("DirectEdit", global::Renvaren.UI.WindowsRT.UltimateList.ListCellKind.DirectEdit);
                    type.AddEnumValue("ActionMask", global::Renvaren.UI.WindowsRT.UltimateList.ListCellKind.ActionMask);
                    type.AddEnumValue("NoSave", global::Renvaren.UI.WindowsRT.UltimateList.ListCellKind.NoSave);
                    xamlType = type;
                    break;
                }

                case 129:
                {
                    // Renvaren.UI.WindowsRT.UltimateList.ListCellBackgroundStyle
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = StaticInitializer_129_ListCellBackgroundStyle;
                    type.AddEnumValue("Normal", global::Renvaren.UI.WindowsRT.UltimateList.ListCellBackgroundStyle.Normal);
                    type.AddEnumValue("Always", global::Renvaren.UI.WindowsRT.UltimateList.ListCellBackgroundStyle.Always);
                    type.AddEnumValue("Fixed", global::Renvaren.UI.WindowsRT.UltimateList.ListCellBackgroundStyle.Fixed);
                    type.AddEnumValue("RoundRect", global::Renvaren.UI.WindowsRT.UltimateList.ListCellBackgroundStyle.RoundRect);
                    type.AddEnumValue("ContentOnly", global::Renvaren.UI.WindowsRT.UltimateList.ListCellBackgroundStyle.ContentOnly);
                    type.AddEnumValue("FitToContent", global::Renvaren.UI.WindowsRT.UltimateList.ListCellBackgroundStyle.FitToContent);
                    xamlType = type;
                    break;
                }

                case 130:
                {
                    // Renvaren.UI.WindowsRT.UltimateList.ListCellSource
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = StaticInitializer_130_ListCellSource;
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 131:
                {
                    // Windows.UI.Color
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 132:
                {
                    // Windows.Foundation.Rect
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    type.StaticInitializer = StaticInitializer_132_Rect;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 133:
                {
                    // Renvaren.UI.WindowsRT.UltimateList.ListCellAnchor
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = StaticInitializer_133_ListCellAnchor;
                    type.AddEnumValue("None", global::Renvaren.UI.WindowsRT.UltimateList.ListCellAnchor.None);
                    type.AddEnumValue("Top", global::Renvaren.UI.WindowsRT.UltimateList.ListCellAnchor.Top);
                    type.AddEnumValue("Bottom", global::Renvaren.UI.WindowsRT.UltimateList.ListCellAnchor.Bottom);
                    type.AddEnumValue("Left", global::Renvaren.UI.WindowsRT.UltimateList.ListCellAnchor.Left);
                    type.AddEnumValue("Right", global::Renvaren.UI.WindowsRT.UltimateList.ListCellAnchor.Right);
                    xamlType = type;
                    break;
                }

                case 134:
                {
                    // System.Func<object, Windows.UI.Color?>
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.MulticastDelegate"));
                    type.StaticInitializer = StaticInitializer_134_Func;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 135:
                {
                    // System.Collections.Generic.IList<Renvaren.UI.WindowsRT.UltimateList.ListCellSource>
                    XamlUserType type = new XamlUserType(this, typeName, userType, null /* baseType */);
                    type.StaticInitializer = StaticInitializer_135_IList;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 136:
                {
                    // Microsoft.UI.Xaml.Data.IValueConverter
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 137:
                {
                    // Renvaren.UI.WindowsRT.DetailItemImage
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Renvaren.Controls.DetailItem"));
                    type.Activator = Activate_137_DetailItemImage;
                    type.StaticInitializer = StaticInitializer_137_DetailItemImage;
                    type.AddMemberName("ImageActions");
                    type.AddMemberName("ImageQuery");
                    type.AddMemberName("HandleDisabledImage");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 138:
                {
                    // Renvaren.UI.WindowsRT.DetailItemImage.ImageContainer
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                    type.Activator = Activate_138_ImageContainer;
                    type.StaticInitializer = StaticInitializer_138_ImageContainer;
                    type.AddMemberName("AccesibilityLabel");
                    type.AddMemberName("Colorize");
                    type.AddMemberName("Folder");
                    type.AddMemberName("ImageQuery");
                    type.AddMemberName("FormatString");
                    type.AddMemberName("Source");
                    type.AddMemberName("Stretch");
                    type.AddMemberName("BorderCornerRadius");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 139:
                {
                    // Renvaren.UI.WindowsRT.DetailItemImage.TextContainer
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                    type.Activator = Activate_139_TextContainer;
                    type.StaticInitializer = StaticInitializer_139_TextContainer;
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 140:
                {
                    // Renvaren.UI.WindowsRT.AdvancedListExItem
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ListBoxItem"));
                    type.StaticInitializer = StaticInitializer_140_AdvancedListExItem;
                    type.AddMemberName("List");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 141:
                {
                    // Renvaren.UI.WindowsRT.Conductor
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 142:
                {
                    // Renvaren.UI.WindowsRT.TextBoxEx
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TextBox"));
                    type.Activator = Activate_142_TextBoxEx;
                    type.StaticInitializer = StaticInitializer_142_TextBoxEx;
                    type.AddMemberName("FocusedBackground");
                    type.AddMemberName("FocusedForeground");
                    type.AddMemberName("FocusedBorderBrush");
                    type.AddMemberName("DisabledBackground");
                    type.AddMemberName("DisabledForeground");
                    type.AddMemberName("DisabledBorderBrush");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 143:
                {
                    // Renvaren.UI.WindowsRT.DurationCombo
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    type.Activator = Activate_143_DurationCombo;
                    type.StaticInitializer = StaticInitializer_143_DurationCombo;
                    type.AddMemberName("Value");
                    type.AddMemberName("NoneButtonImage");
                    type.AddMemberName("DoneButtonImage");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 144:
                {
                    // System.TimeSpan
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    type.StaticInitializer = StaticInitializer_144_TimeSpan;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }

                case 145:
                {
                    // Renvaren.UI.WindowsRT.PhoneCheckBox
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.CheckBox"));
                    type.Activator = Activate_145_PhoneCheckBox;
                    type.StaticInitializer = StaticInitializer_145_PhoneCheckBox;
                    type.AddMemberName("EditorAlignment");
                    type.AddMemberName("TrueText");
                    type.AddMemberName("FalseText");
                    type.AddMemberName("IndeterminateText");
                    type.AddMemberName("BoolText");
                    type.AddMemberName("BorderCornerRadius");
                    type.AddMemberName("EditorBackground");
                    type.AddMemberName("SwitchForeground");
                    type.AddMemberName("DisabledForeground");
                    type.AddMemberName("CheckedBackground");
                    type.AddMemberName("ImageBasePath");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 146:
                {
                    // Windows.UI.Xaml.Media.MediaElement
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 147:
                {
                    // Renvaren.Controls.PhoneTextState
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = StaticInitializer_147_PhoneTextState;
                    type.AddEnumValue("Normal", global::Renvaren.Controls.PhoneTextState.Normal);
                    type.AddEnumValue("Focused", global::Renvaren.Controls.PhoneTextState.Focused);
                    type.AddEnumValue("Disabled", global::Renvaren.Controls.PhoneTextState.Disabled);
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 148:
                {
                    // Renvaren.Controls.PhoneComboBox
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ComboBox"));
                    type.Activator = Activate_148_PhoneComboBox;
                    type.StaticInitializer = StaticInitializer_148_PhoneComboBox;
                    type.AddMemberName("State");
                    type.AddMemberName("FocusedBackground");
                    type.AddMemberName("FocusedForeground");
                    type.AddMemberName("FocusedBorderBrush");
                    type.AddMemberName("FocusedBorderThickness");
                    type.AddMemberName("DisabledBackground");
                    type.AddMemberName("DisabledForeground");
                    type.AddMemberName("DisabledBorderBrush");
                    type.AddMemberName("BorderCornerRadius");
                    type.AddMemberName("ImageAlignment");
                    type.AddMemberName("ContentHorizontalAlignment");
                    type.AddMemberName("ValueMemberPath");
                    type.AddMemberName("SelectedForeground");
                    type.AddMemberName("SelectedBackground");
                    type.AddMemberName("SelectedFocusedBackground");
                    type.AddMemberName("ImageBasePath");
                    type.AddMemberName("ItemFontWeight");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 149:
                {
                    // System.Collections.Generic.IEnumerable<object>
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 150:
                {
                    // Renvaren.Controls.ManipulationScaling
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 151:
                {
                    // Renvaren.Controls.PhoneComboState
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = StaticInitializer_151_PhoneComboState;
                    type.AddEnumValue("Normal", global::Renvaren.Controls.PhoneComboState.Normal);
                    type.AddEnumValue("Focused", global::Renvaren.Controls.PhoneComboState.Focused);
                    type.AddEnumValue("Disabled", global::Renvaren.Controls.PhoneComboState.Disabled);
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 152:
                {
                    // Renvaren.Controls.PhoneTextControl
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    type.Activator = Activate_152_PhoneTextControl;
                    type.StaticInitializer = StaticInitializer_152_PhoneTextControl;
                    type.AddMemberName("Text");
                    type.AddMemberName("TextWrapping");
                    type.AddMemberName("TextTrimming");
                    type.AddMemberName("FormatString");
                    type.AddMemberName("NullText");
                    type.AddMemberName("FormattedText");
                    type.AddMemberName("DisabledBackground");
                    type.AddMemberName("Background");
                    type.AddMemberName("DisabledForeground");
                    type.AddMemberName("DisabledBorderBrush");
                    type.AddMemberName("TextDecorations");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 153:
                {
                    // Microsoft.UI.Xaml.Controls.Label
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 154:
                {
                    // Renvaren.UI.WindowsRT.TimeCombo
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    type.Activator = Activate_154_TimeCombo;
                    type.StaticInitializer = StaticInitializer_154_TimeCombo;
                    type.AddMemberName("Value");
                    type.AddMemberName("NowButtonImage");
                    type.AddMemberName("NoneButtonImage");
                    type.AddMemberName("DoneButtonImage");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 155:
                {
                    // Renvaren.UI.WindowsRT.DateCombo
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    type.Activator = Activate_155_DateCombo;
                    type.StaticInitializer = StaticInitializer_155_DateCombo;
                    type.AddMemberName("Value");
                    type.AddMemberName("TodayButtonImage");
                    type.AddMemberName("NoneButtonImage");
                    type.AddMemberName("DoneButtonImage");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 156:
                {
                    // Renvaren.UI.WindowsRT.LoopingSelector
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    type.Activator = Activate_156_LoopingSelector;
                    type.StaticInitializer = StaticInitializer_156_LoopingSelector;
                    type.AddMemberName("DataSource");
                    type.AddMemberName("ItemTemplate");
                    type.AddMemberName("ItemSize");
                    type.AddMemberName("ItemMargin");
                    type.AddMemberName("IsExpanded");
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 157:
                {
                    // Renvaren.UI.WindowsRT.ILoopingSelectorDataSource
                    XamlUserType type = new XamlUserType(this, typeName, userType, null /* baseType */);
                    type.StaticInitializer = StaticInitializer_157_ILoopingSelectorDataSource;
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 158:
                {
                    // Microsoft.UI.Xaml.DataTemplate
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 159:
                {
                    // Renvaren.UI.WindowsRT.LoopingSelectorItem
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                    type.Activator = Activate_159_LoopingSelectorItem;
                    type.StaticInitializer = StaticInitializer_159_LoopingSelectorItem;
                    type.SetIsLocalType();
                    xamlType = type;
                    break;
                }

                case 160:
                {
                    // Renvaren.UI.WindowsRT.TreeViewNode
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    type.Activator = Activate_160_TreeViewNode;
                    type.StaticInitializer = StaticInitializer_160_TreeViewNode;
                    type.AddMemberName("Children");
                    type.AddMemberName("Content");
                    type.AddMemberName("Depth");
                    type.AddMemberName("HasChildren");
                    type.AddMemberName("HasUnrealizedChildren");
                    type.AddMemberName("IsExpanded");
                    type.AddMemberName("Parent");
                    type.SetIsBindable();
                    xamlType = type;
                    break;
                }

                case 161:
                {
                    // System.Collections.Generic.IReadOnlyList<Renvaren.UI.WindowsRT.TreeViewNode>
                    XamlSystemBaseType type= new XamlSystemBaseType(typeName, userType);
					xamlType = type;
					break;

                }

                case 162:
                {
                    // System.Collections.Generic.IList<object>
                    XamlUserType type = new XamlUserType(this, typeName, userType, null /* baseType */);
                    type.StaticInitializer = StaticInitializer_162_IList;
                    type.CollectionAdd = VectorAdd_162_IList;
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                    break;
                }
            }
            return xamlType;
        }
    }
}
