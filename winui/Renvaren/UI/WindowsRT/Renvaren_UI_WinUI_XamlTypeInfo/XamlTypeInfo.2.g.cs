using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Input;
using System.CodeDom.Compiler;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using Renvaren.UI.WindowsRT;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Foundation.Metadata;
using Windows.UI;
using Windows.UI.Text;

namespace Renvaren.UI.WindowsRT.Renvaren_UI_WinUI_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private Microsoft.UI.Xaml.Markup.IXamlMember CreateXamlMember(string longMemberName)
        {
            XamlMember xamlMember = null;
            switch (longMemberName)
            {
                case "Renvaren.UI.WindowsRT.AccessibleButton.AccesibilityLabel": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AccessibleButton");
                        xamlMember = new XamlMember(this, "AccesibilityLabel", "String");
                        xamlMember.Getter = get_0_AccessibleButton_AccesibilityLabel;
                        xamlMember.Setter = set_0_AccessibleButton_AccesibilityLabel;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenSearchBox.HasFocus": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenSearchBox");
                        xamlMember = new XamlMember(this, "HasFocus", "Boolean");
                        xamlMember.Getter = get_1_RenvarenSearchBox_HasFocus;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenSearchBox.FilterText": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenSearchBox");
                        xamlMember = new XamlMember(this, "FilterText", "String");
                        xamlMember.Getter = get_2_RenvarenSearchBox_FilterText;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenSearchBox.EmptyFilterText": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenSearchBox");
                        xamlMember = new XamlMember(this, "EmptyFilterText", "String");
                        xamlMember.Getter = get_3_RenvarenSearchBox_EmptyFilterText;
                        xamlMember.Setter = set_3_RenvarenSearchBox_EmptyFilterText;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenSearchBox.IsFilterVisible": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenSearchBox");
                        xamlMember = new XamlMember(this, "IsFilterVisible", "Boolean");
                        xamlMember.Getter = get_4_RenvarenSearchBox_IsFilterVisible;
                        xamlMember.Setter = set_4_RenvarenSearchBox_IsFilterVisible;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenSearchBox.SearchButtons": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenSearchBox");
                        xamlMember = new XamlMember(this, "SearchButtons", "System.Collections.Generic.List`1<Renvaren.UI.IListSearchButton>");
                        xamlMember.Getter = get_5_RenvarenSearchBox_SearchButtons;
                        xamlMember.Setter = set_5_RenvarenSearchBox_SearchButtons;
                    }
                    break;

                case "Renvaren.UI.IListSearchButton.HasValue": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.IListSearchButton");
                        xamlMember = new XamlMember(this, "HasValue", "Boolean");
                        xamlMember.Getter = get_6_IListSearchButton_HasValue;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.IListSearchButton.Image": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.IListSearchButton");
                        xamlMember = new XamlMember(this, "Image", "String");
                        xamlMember.Getter = get_7_IListSearchButton_Image;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.IListSearchButton.Label": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.IListSearchButton");
                        xamlMember = new XamlMember(this, "Label", "String");
                        xamlMember.Getter = get_8_IListSearchButton_Label;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.IListSearchButton.AutoWidth": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.IListSearchButton");
                        xamlMember = new XamlMember(this, "AutoWidth", "Boolean");
                        xamlMember.Getter = get_9_IListSearchButton_AutoWidth;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.IListSearchButton.AccessibleLabel": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.IListSearchButton");
                        xamlMember = new XamlMember(this, "AccessibleLabel", "String");
                        xamlMember.Getter = get_10_IListSearchButton_AccessibleLabel;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.Controls.SegmentControl.IsMultiSelect": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.SegmentControl");
                        xamlMember = new XamlMember(this, "IsMultiSelect", "Boolean");
                        xamlMember.Getter = get_11_SegmentControl_IsMultiSelect;
                        xamlMember.Setter = set_11_SegmentControl_IsMultiSelect;
                    }
                    break;

                case "Renvaren.Controls.SegmentControl.IsNullable": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.SegmentControl");
                        xamlMember = new XamlMember(this, "IsNullable", "Boolean");
                        xamlMember.Getter = get_12_SegmentControl_IsNullable;
                        xamlMember.Setter = set_12_SegmentControl_IsNullable;
                    }
                    break;

                case "Renvaren.Controls.SegmentControl.ImageAlignment": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.SegmentControl");
                        xamlMember = new XamlMember(this, "ImageAlignment", "Renvaren.UI.ComboBoxImageAlignment");
                        xamlMember.Getter = get_13_SegmentControl_ImageAlignment;
                        xamlMember.Setter = set_13_SegmentControl_ImageAlignment;
                    }
                    break;

                case "Renvaren.Controls.SegmentControl.ButtonsLayout": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.SegmentControl");
                        xamlMember = new XamlMember(this, "ButtonsLayout", "Renvaren.UI.SegmentedButtonsLayout");
                        xamlMember.Getter = get_14_SegmentControl_ButtonsLayout;
                        xamlMember.Setter = set_14_SegmentControl_ButtonsLayout;
                    }
                    break;

                case "Renvaren.Controls.SegmentControl.MultiLine": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.SegmentControl");
                        xamlMember = new XamlMember(this, "MultiLine", "Boolean");
                        xamlMember.Getter = get_15_SegmentControl_MultiLine;
                        xamlMember.Setter = set_15_SegmentControl_MultiLine;
                    }
                    break;

                case "Renvaren.Controls.SegmentControl.ItemBorderWidth": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.SegmentControl");
                        xamlMember = new XamlMember(this, "ItemBorderWidth", "Int32");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_16_SegmentControl_ItemBorderWidth;
                        xamlMember.Setter = set_16_SegmentControl_ItemBorderWidth;
                    }
                    break;

                case "Renvaren.Controls.SegmentControl.SelectedIndex": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.SegmentControl");
                        xamlMember = new XamlMember(this, "SelectedIndex", "Int32");
                        xamlMember.Getter = get_17_SegmentControl_SelectedIndex;
                        xamlMember.Setter = set_17_SegmentControl_SelectedIndex;
                    }
                    break;

                case "Renvaren.Controls.SegmentControl.SelectedValues": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.SegmentControl");
                        xamlMember = new XamlMember(this, "SelectedValues", "System.Collections.Generic.IEnumerable`1<Object>");
                        xamlMember.Getter = get_18_SegmentControl_SelectedValues;
                        xamlMember.Setter = set_18_SegmentControl_SelectedValues;
                    }
                    break;

                case "Renvaren.Controls.SegmentControl.SelectedItem": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.SegmentControl");
                        xamlMember = new XamlMember(this, "SelectedItem", "Object");
                        xamlMember.Getter = get_19_SegmentControl_SelectedItem;
                        xamlMember.Setter = set_19_SegmentControl_SelectedItem;
                    }
                    break;

                case "Renvaren.Controls.SegmentControl.ContentHorizontalAlignment": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.SegmentControl");
                        xamlMember = new XamlMember(this, "ContentHorizontalAlignment", "Renvaren.UI.ContentAlignment");
                        xamlMember.Getter = get_20_SegmentControl_ContentHorizontalAlignment;
                        xamlMember.Setter = set_20_SegmentControl_ContentHorizontalAlignment;
                    }
                    break;

                case "Renvaren.Controls.SegmentControl.IsVisible": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.SegmentControl");
                        xamlMember = new XamlMember(this, "IsVisible", "Boolean");
                        xamlMember.Getter = get_21_SegmentControl_IsVisible;
                        xamlMember.Setter = set_21_SegmentControl_IsVisible;
                    }
                    break;

                case "Renvaren.Controls.SegmentControl.ItemsSource": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.SegmentControl");
                        xamlMember = new XamlMember(this, "ItemsSource", "Object");
                        xamlMember.Getter = get_22_SegmentControl_ItemsSource;
                        xamlMember.Setter = set_22_SegmentControl_ItemsSource;
                    }
                    break;

                case "Renvaren.Controls.SegmentControl.DisplayMemberPath": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.SegmentControl");
                        xamlMember = new XamlMember(this, "DisplayMemberPath", "String");
                        xamlMember.Getter = get_23_SegmentControl_DisplayMemberPath;
                        xamlMember.Setter = set_23_SegmentControl_DisplayMemberPath;
                    }
                    break;

                case "Renvaren.Controls.SegmentControl.ValueMemberPath": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.SegmentControl");
                        xamlMember = new XamlMember(this, "ValueMemberPath", "String");
                        xamlMember.Getter = get_24_SegmentControl_ValueMemberPath;
                        xamlMember.Setter = set_24_SegmentControl_ValueMemberPath;
                    }
                    break;

                case "Renvaren.Controls.SegmentControl.ItemCornerRadius": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.SegmentControl");
                        xamlMember = new XamlMember(this, "ItemCornerRadius", "Double");
                        xamlMember.Getter = get_25_SegmentControl_ItemCornerRadius;
                        xamlMember.Setter = set_25_SegmentControl_ItemCornerRadius;
                    }
                    break;

                case "Renvaren.Controls.SegmentControl.FontWeight": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.SegmentControl");
                        xamlMember = new XamlMember(this, "FontWeight", "Windows.UI.Text.FontWeight");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_26_SegmentControl_FontWeight;
                        xamlMember.Setter = set_26_SegmentControl_FontWeight;
                    }
                    break;

                case "Renvaren.Controls.SegmentControl.FontSize": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.SegmentControl");
                        xamlMember = new XamlMember(this, "FontSize", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_27_SegmentControl_FontSize;
                        xamlMember.Setter = set_27_SegmentControl_FontSize;
                    }
                    break;

                case "Renvaren.Controls.SegmentControl.TickMarkSize": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.SegmentControl");
                        xamlMember = new XamlMember(this, "TickMarkSize", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_28_SegmentControl_TickMarkSize;
                        xamlMember.Setter = set_28_SegmentControl_TickMarkSize;
                    }
                    break;

                case "Renvaren.Controls.SegmentControl.ImageBasePath": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.SegmentControl");
                        xamlMember = new XamlMember(this, "ImageBasePath", "String");
                        xamlMember.Getter = get_29_SegmentControl_ImageBasePath;
                        xamlMember.Setter = set_29_SegmentControl_ImageBasePath;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.IsFilterVisible": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "IsFilterVisible", "Boolean");
                        xamlMember.Getter = get_30_RenvarenListView_IsFilterVisible;
                        xamlMember.Setter = set_30_RenvarenListView_IsFilterVisible;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.ScrollOffset": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "ScrollOffset", "Int32");
                        xamlMember.Getter = get_31_RenvarenListView_ScrollOffset;
                        xamlMember.Setter = set_31_RenvarenListView_ScrollOffset;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.ScrollPage": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "ScrollPage", "Int32");
                        xamlMember.Getter = get_32_RenvarenListView_ScrollPage;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.LoadingIndicator": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "LoadingIndicator", "Object");
                        xamlMember.Getter = get_33_RenvarenListView_LoadingIndicator;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.FilterCellIndex": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "FilterCellIndex", "Int32");
                        xamlMember.Getter = get_34_RenvarenListView_FilterCellIndex;
                        xamlMember.Setter = set_34_RenvarenListView_FilterCellIndex;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.FilterText": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "FilterText", "String");
                        xamlMember.Getter = get_35_RenvarenListView_FilterText;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.EmptyFilterText": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "EmptyFilterText", "String");
                        xamlMember.Getter = get_36_RenvarenListView_EmptyFilterText;
                        xamlMember.Setter = set_36_RenvarenListView_EmptyFilterText;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.DataSource": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "DataSource", "Object");
                        xamlMember.Getter = get_37_RenvarenListView_DataSource;
                        xamlMember.Setter = set_37_RenvarenListView_DataSource;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.SelectedIndex": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "SelectedIndex", "Int32");
                        xamlMember.Getter = get_38_RenvarenListView_SelectedIndex;
                        xamlMember.Setter = set_38_RenvarenListView_SelectedIndex;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.IsHighlighting": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "IsHighlighting", "Boolean");
                        xamlMember.Getter = get_39_RenvarenListView_IsHighlighting;
                        xamlMember.Setter = set_39_RenvarenListView_IsHighlighting;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.TemplateIndex": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "TemplateIndex", "Int32");
                        xamlMember.Getter = get_40_RenvarenListView_TemplateIndex;
                        xamlMember.Setter = set_40_RenvarenListView_TemplateIndex;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.SelectedTemplateIndex": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "SelectedTemplateIndex", "Int32");
                        xamlMember.Getter = get_41_RenvarenListView_SelectedTemplateIndex;
                        xamlMember.Setter = set_41_RenvarenListView_SelectedTemplateIndex;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.IsVisible": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "IsVisible", "Boolean");
                        xamlMember.Getter = get_42_RenvarenListView_IsVisible;
                        xamlMember.Setter = set_42_RenvarenListView_IsVisible;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.Form": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "Form", "Renvaren.UI.IForm");
                        xamlMember.Getter = get_43_RenvarenListView_Form;
                        xamlMember.Setter = set_43_RenvarenListView_Form;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.FilterGroup": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "FilterGroup", "Renvaren.UI.FilterGroup");
                        xamlMember.Getter = get_44_RenvarenListView_FilterGroup;
                        xamlMember.Setter = set_44_RenvarenListView_FilterGroup;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.Caption": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "Caption", "String");
                        xamlMember.Getter = get_45_RenvarenListView_Caption;
                        xamlMember.Setter = set_45_RenvarenListView_Caption;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.GetEmptyListText": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "GetEmptyListText", "System.Func`2<Object, String>");
                        xamlMember.Getter = get_46_RenvarenListView_GetEmptyListText;
                        xamlMember.Setter = set_46_RenvarenListView_GetEmptyListText;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.LogicalWidth": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "LogicalWidth", "Int32");
                        xamlMember.Getter = get_47_RenvarenListView_LogicalWidth;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.IsScrollEnabled": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "IsScrollEnabled", "Boolean");
                        xamlMember.Getter = get_48_RenvarenListView_IsScrollEnabled;
                        xamlMember.Setter = set_48_RenvarenListView_IsScrollEnabled;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.TemplateSelector": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "TemplateSelector", "System.Func`5<Object, Object, Boolean, System.Collections.Generic.IList`1<Renvaren.UI.ListViewCell>, Int32>");
                        xamlMember.Getter = get_49_RenvarenListView_TemplateSelector;
                        xamlMember.Setter = set_49_RenvarenListView_TemplateSelector;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.IsVertical": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "IsVertical", "Boolean");
                        xamlMember.Getter = get_50_RenvarenListView_IsVertical;
                        xamlMember.Setter = set_50_RenvarenListView_IsVertical;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.MaxColumns": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "MaxColumns", "Int32");
                        xamlMember.Getter = get_51_RenvarenListView_MaxColumns;
                        xamlMember.Setter = set_51_RenvarenListView_MaxColumns;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.MaxRows": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "MaxRows", "Int32");
                        xamlMember.Getter = get_52_RenvarenListView_MaxRows;
                        xamlMember.Setter = set_52_RenvarenListView_MaxRows;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.IsHorizontalScrollEnabled": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "IsHorizontalScrollEnabled", "Boolean");
                        xamlMember.Getter = get_53_RenvarenListView_IsHorizontalScrollEnabled;
                        xamlMember.Setter = set_53_RenvarenListView_IsHorizontalScrollEnabled;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.ShrinkToFit": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "ShrinkToFit", "Boolean");
                        xamlMember.Getter = get_54_RenvarenListView_ShrinkToFit;
                        xamlMember.Setter = set_54_RenvarenListView_ShrinkToFit;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.SearchButtons": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "SearchButtons", "System.Collections.Generic.List`1<Renvaren.UI.IListSearchButton>");
                        xamlMember.Getter = get_55_RenvarenListView_SearchButtons;
                        xamlMember.Setter = set_55_RenvarenListView_SearchButtons;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.HeaderTemplateIndex": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "HeaderTemplateIndex", "Int32");
                        xamlMember.Getter = get_56_RenvarenListView_HeaderTemplateIndex;
                        xamlMember.Setter = set_56_RenvarenListView_HeaderTemplateIndex;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.FooterTemplateIndex": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "FooterTemplateIndex", "Int32");
                        xamlMember.Getter = get_57_RenvarenListView_FooterTemplateIndex;
                        xamlMember.Setter = set_57_RenvarenListView_FooterTemplateIndex;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.HeaderData": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "HeaderData", "Object");
                        xamlMember.Getter = get_58_RenvarenListView_HeaderData;
                        xamlMember.Setter = set_58_RenvarenListView_HeaderData;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.FooterData": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "FooterData", "Object");
                        xamlMember.Getter = get_59_RenvarenListView_FooterData;
                        xamlMember.Setter = set_59_RenvarenListView_FooterData;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.IconName": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "IconName", "String");
                        xamlMember.Getter = get_60_RenvarenListView_IconName;
                        xamlMember.Setter = set_60_RenvarenListView_IconName;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.HideIcon": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "HideIcon", "Boolean");
                        xamlMember.Getter = get_61_RenvarenListView_HideIcon;
                        xamlMember.Setter = set_61_RenvarenListView_HideIcon;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RenvarenListView.TabLabel": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RenvarenListView");
                        xamlMember = new XamlMember(this, "TabLabel", "String");
                        xamlMember.Getter = get_62_RenvarenListView_TabLabel;
                        xamlMember.Setter = set_62_RenvarenListView_TabLabel;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.CalendarView.WeekCalendar.WeekStartDay": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.CalendarView.WeekCalendar");
                        xamlMember = new XamlMember(this, "WeekStartDay", "System.DayOfWeek");
                        xamlMember.Getter = get_63_WeekCalendar_WeekStartDay;
                        xamlMember.Setter = set_63_WeekCalendar_WeekStartDay;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.CalendarView.WeekCalendar.WeekDayMask": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.CalendarView.WeekCalendar");
                        xamlMember = new XamlMember(this, "WeekDayMask", "Int32");
                        xamlMember.Getter = get_64_WeekCalendar_WeekDayMask;
                        xamlMember.Setter = set_64_WeekCalendar_WeekDayMask;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.CalendarView.WeekCalendar.MinDate": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.CalendarView.WeekCalendar");
                        xamlMember = new XamlMember(this, "MinDate", "System.Nullable`1<System.DateTime>");
                        xamlMember.Getter = get_65_WeekCalendar_MinDate;
                        xamlMember.Setter = set_65_WeekCalendar_MinDate;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.CalendarView.WeekCalendar.MaxDate": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.CalendarView.WeekCalendar");
                        xamlMember = new XamlMember(this, "MaxDate", "System.Nullable`1<System.DateTime>");
                        xamlMember.Getter = get_66_WeekCalendar_MaxDate;
                        xamlMember.Setter = set_66_WeekCalendar_MaxDate;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.CalendarView.WeekCalendar.DateLabel": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.CalendarView.WeekCalendar");
                        xamlMember = new XamlMember(this, "DateLabel", "String");
                        xamlMember.Getter = get_67_WeekCalendar_DateLabel;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.CalendarView.WeekCalendar.Date": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.CalendarView.WeekCalendar");
                        xamlMember = new XamlMember(this, "Date", "System.DateTime");
                        xamlMember.Getter = get_68_WeekCalendar_Date;
                        xamlMember.Setter = set_68_WeekCalendar_Date;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.CalendarView.WeekCalendar.SelectedItem": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.CalendarView.WeekCalendar");
                        xamlMember = new XamlMember(this, "SelectedItem", "Object");
                        xamlMember.Getter = get_69_WeekCalendar_SelectedItem;
                        xamlMember.Setter = set_69_WeekCalendar_SelectedItem;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.CalendarView.WeekCalendar.DataSource": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.CalendarView.WeekCalendar");
                        xamlMember = new XamlMember(this, "DataSource", "Renvaren.Controls.ICalendarDataSourceEx");
                        xamlMember.Getter = get_70_WeekCalendar_DataSource;
                        xamlMember.Setter = set_70_WeekCalendar_DataSource;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.CalendarView.WeekCalendar.Days": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.CalendarView.WeekCalendar");
                        xamlMember = new XamlMember(this, "Days", "Int32");
                        xamlMember.Getter = get_71_WeekCalendar_Days;
                        xamlMember.Setter = set_71_WeekCalendar_Days;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.CalendarView.WeekCalendar.SelectedDate": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.CalendarView.WeekCalendar");
                        xamlMember = new XamlMember(this, "SelectedDate", "System.Nullable`1<System.DateTime>");
                        xamlMember.Getter = get_72_WeekCalendar_SelectedDate;
                        xamlMember.Setter = set_72_WeekCalendar_SelectedDate;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.CalendarView.WeekCalendar.Scroller": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.CalendarView.WeekCalendar");
                        xamlMember = new XamlMember(this, "Scroller", "Microsoft.UI.Xaml.Controls.ScrollViewer");
                        xamlMember.Getter = get_73_WeekCalendar_Scroller;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.CalendarView.MonthCalendar.DataSource": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.CalendarView.MonthCalendar");
                        xamlMember = new XamlMember(this, "DataSource", "Renvaren.Controls.ICalendarDataSourceEx");
                        xamlMember.Getter = get_74_MonthCalendar_DataSource;
                        xamlMember.Setter = set_74_MonthCalendar_DataSource;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.CalendarView.MonthCalendar.Date": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.CalendarView.MonthCalendar");
                        xamlMember = new XamlMember(this, "Date", "System.DateTime");
                        xamlMember.Getter = get_75_MonthCalendar_Date;
                        xamlMember.Setter = set_75_MonthCalendar_Date;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.CalendarView.MonthCalendar.WeekDayMask": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.CalendarView.MonthCalendar");
                        xamlMember = new XamlMember(this, "WeekDayMask", "Int32");
                        xamlMember.Getter = get_76_MonthCalendar_WeekDayMask;
                        xamlMember.Setter = set_76_MonthCalendar_WeekDayMask;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.CalendarView.MonthCalendar.MinDate": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.CalendarView.MonthCalendar");
                        xamlMember = new XamlMember(this, "MinDate", "System.Nullable`1<System.DateTime>");
                        xamlMember.Getter = get_77_MonthCalendar_MinDate;
                        xamlMember.Setter = set_77_MonthCalendar_MinDate;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.CalendarView.MonthCalendar.MaxDate": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.CalendarView.MonthCalendar");
                        xamlMember = new XamlMember(this, "MaxDate", "System.Nullable`1<System.DateTime>");
                        xamlMember.Getter = get_78_MonthCalendar_MaxDate;
                        xamlMember.Setter = set_78_MonthCalendar_MaxDate;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.CalendarView.MonthCalendar.SelectedDate": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.CalendarView.MonthCalendar");
                        xamlMember = new XamlMember(this, "SelectedDate", "System.Nullable`1<System.DateTime>");
                        xamlMember.Getter = get_79_MonthCalendar_SelectedDate;
                        xamlMember.Setter = set_79_MonthCalendar_SelectedDate;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.CalendarView.MonthCalendar.WeekStartDay": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.CalendarView.MonthCalendar");
                        xamlMember = new XamlMember(this, "WeekStartDay", "System.DayOfWeek");
                        xamlMember.Getter = get_80_MonthCalendar_WeekStartDay;
                        xamlMember.Setter = set_80_MonthCalendar_WeekStartDay;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.CalendarView.MonthCalendar.WeekRule": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.CalendarView.MonthCalendar");
                        xamlMember = new XamlMember(this, "WeekRule", "System.Globalization.CalendarWeekRule");
                        xamlMember.Getter = get_81_MonthCalendar_WeekRule;
                        xamlMember.Setter = set_81_MonthCalendar_WeekRule;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.CalendarView.MonthCalendar.ManipulationEnabled": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.CalendarView.MonthCalendar");
                        xamlMember = new XamlMember(this, "ManipulationEnabled", "Boolean");
                        xamlMember.Getter = get_82_MonthCalendar_ManipulationEnabled;
                        xamlMember.Setter = set_82_MonthCalendar_ManipulationEnabled;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AppointmentView.Name": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AppointmentView");
                        xamlMember = new XamlMember(this, "Name", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_83_AppointmentView_Name;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AppointmentView.Form": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AppointmentView");
                        xamlMember = new XamlMember(this, "Form", "Renvaren.UI.IForm");
                        xamlMember.Getter = get_84_AppointmentView_Form;
                        xamlMember.Setter = set_84_AppointmentView_Form;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AppointmentView.IconName": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AppointmentView");
                        xamlMember = new XamlMember(this, "IconName", "String");
                        xamlMember.Getter = get_85_AppointmentView_IconName;
                        xamlMember.Setter = set_85_AppointmentView_IconName;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AppointmentView.HideIcon": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AppointmentView");
                        xamlMember = new XamlMember(this, "HideIcon", "Boolean");
                        xamlMember.Getter = get_86_AppointmentView_HideIcon;
                        xamlMember.Setter = set_86_AppointmentView_HideIcon;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AppointmentView.TabLabel": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AppointmentView");
                        xamlMember = new XamlMember(this, "TabLabel", "String");
                        xamlMember.Getter = get_87_AppointmentView_TabLabel;
                        xamlMember.Setter = set_87_AppointmentView_TabLabel;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AppointmentView.IsVisible": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AppointmentView");
                        xamlMember = new XamlMember(this, "IsVisible", "Boolean");
                        xamlMember.Getter = get_88_AppointmentView_IsVisible;
                        xamlMember.Setter = set_88_AppointmentView_IsVisible;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AppointmentView.DataSource": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AppointmentView");
                        xamlMember = new XamlMember(this, "DataSource", "Renvaren.UI.IAppointmentDataSource");
                        xamlMember.Getter = get_89_AppointmentView_DataSource;
                        xamlMember.Setter = set_89_AppointmentView_DataSource;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AppointmentView.AgendaView": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AppointmentView");
                        xamlMember = new XamlMember(this, "AgendaView", "Renvaren.UI.IFilterListView");
                        xamlMember.Getter = get_90_AppointmentView_AgendaView;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AppointmentView.Mode": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AppointmentView");
                        xamlMember = new XamlMember(this, "Mode", "Renvaren.UI.AppointmentViewMode");
                        xamlMember.Getter = get_91_AppointmentView_Mode;
                        xamlMember.Setter = set_91_AppointmentView_Mode;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AppointmentView.CurrentDate": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AppointmentView");
                        xamlMember = new XamlMember(this, "CurrentDate", "System.DateTime");
                        xamlMember.Getter = get_92_AppointmentView_CurrentDate;
                        xamlMember.Setter = set_92_AppointmentView_CurrentDate;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AppointmentView.IsFilterVisible": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AppointmentView");
                        xamlMember = new XamlMember(this, "IsFilterVisible", "Boolean");
                        xamlMember.Getter = get_93_AppointmentView_IsFilterVisible;
                        xamlMember.Setter = set_93_AppointmentView_IsFilterVisible;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AppointmentView.FilterGroup": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AppointmentView");
                        xamlMember = new XamlMember(this, "FilterGroup", "Renvaren.UI.FilterGroup");
                        xamlMember.Getter = get_94_AppointmentView_FilterGroup;
                        xamlMember.Setter = set_94_AppointmentView_FilterGroup;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AppointmentView.Caption": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AppointmentView");
                        xamlMember = new XamlMember(this, "Caption", "String");
                        xamlMember.Getter = get_95_AppointmentView_Caption;
                        xamlMember.Setter = set_95_AppointmentView_Caption;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AppointmentView.FilterText": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AppointmentView");
                        xamlMember = new XamlMember(this, "FilterText", "String");
                        xamlMember.Getter = get_96_AppointmentView_FilterText;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AppointmentView.EmptyFilterText": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AppointmentView");
                        xamlMember = new XamlMember(this, "EmptyFilterText", "String");
                        xamlMember.Getter = get_97_AppointmentView_EmptyFilterText;
                        xamlMember.Setter = set_97_AppointmentView_EmptyFilterText;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AppointmentView.SearchButtons": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AppointmentView");
                        xamlMember = new XamlMember(this, "SearchButtons", "System.Collections.Generic.List`1<Renvaren.UI.IListSearchButton>");
                        xamlMember.Getter = get_98_AppointmentView_SearchButtons;
                        xamlMember.Setter = set_98_AppointmentView_SearchButtons;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AppointmentView.WeekStartDay": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AppointmentView");
                        xamlMember = new XamlMember(this, "WeekStartDay", "System.DayOfWeek");
                        xamlMember.Getter = get_99_AppointmentView_WeekStartDay;
                        xamlMember.Setter = set_99_AppointmentView_WeekStartDay;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AppointmentView.WeekRule": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AppointmentView");
                        xamlMember = new XamlMember(this, "WeekRule", "System.Globalization.CalendarWeekRule");
                        xamlMember.Getter = get_100_AppointmentView_WeekRule;
                        xamlMember.Setter = set_100_AppointmentView_WeekRule;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.MediaPlayerViewController.Path": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.MediaPlayerViewController");
                        xamlMember = new XamlMember(this, "Path", "String");
                        xamlMember.Getter = get_101_MediaPlayerViewController_Path;
                        xamlMember.Setter = set_101_MediaPlayerViewController_Path;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AudioRecorderViewController.audioQuality": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AudioRecorderViewController");
                        xamlMember = new XamlMember(this, "audioQuality", "Renvaren.UI.Quality");
                        xamlMember.Getter = get_102_AudioRecorderViewController_audioQuality;
                        xamlMember.Setter = set_102_AudioRecorderViewController_audioQuality;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AudioRecorderViewController.Recording": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AudioRecorderViewController");
                        xamlMember = new XamlMember(this, "Recording", "Boolean");
                        xamlMember.Getter = get_103_AudioRecorderViewController_Recording;
                        xamlMember.Setter = set_103_AudioRecorderViewController_Recording;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AudioRecorderViewController.SaveButton": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AudioRecorderViewController");
                        xamlMember = new XamlMember(this, "SaveButton", "Microsoft.UI.Xaml.Controls.Button");
                        xamlMember.Getter = get_104_AudioRecorderViewController_SaveButton;
                        xamlMember.Setter = set_104_AudioRecorderViewController_SaveButton;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AudioRecorderViewController.CancelButton": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AudioRecorderViewController");
                        xamlMember = new XamlMember(this, "CancelButton", "Microsoft.UI.Xaml.Controls.Button");
                        xamlMember.Getter = get_105_AudioRecorderViewController_CancelButton;
                        xamlMember.Setter = set_105_AudioRecorderViewController_CancelButton;
                    }
                    break;

                case "Renvaren.Controls.PhoneImageButton.Source": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneImageButton");
                        xamlMember = new XamlMember(this, "Source", "Microsoft.UI.Xaml.Media.ImageSource");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_106_PhoneImageButton_Source;
                        xamlMember.Setter = set_106_PhoneImageButton_Source;
                    }
                    break;

                case "Renvaren.Controls.PhoneImageButton.Stretch": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneImageButton");
                        xamlMember = new XamlMember(this, "Stretch", "Microsoft.UI.Xaml.Media.Stretch");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_107_PhoneImageButton_Stretch;
                        xamlMember.Setter = set_107_PhoneImageButton_Stretch;
                    }
                    break;

                case "Renvaren.Controls.PhoneButton.PressedBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneButton");
                        xamlMember = new XamlMember(this, "PressedBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_108_PhoneButton_PressedBackground;
                        xamlMember.Setter = set_108_PhoneButton_PressedBackground;
                    }
                    break;

                case "Renvaren.Controls.PhoneImageButton.Label": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneImageButton");
                        xamlMember = new XamlMember(this, "Label", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_109_PhoneImageButton_Label;
                        xamlMember.Setter = set_109_PhoneImageButton_Label;
                    }
                    break;

                case "Renvaren.Controls.PhoneImageButton.LabelForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneImageButton");
                        xamlMember = new XamlMember(this, "LabelForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.Getter = get_110_PhoneImageButton_LabelForeground;
                        xamlMember.Setter = set_110_PhoneImageButton_LabelForeground;
                    }
                    break;

                case "Renvaren.Controls.PhoneImageButton.PressedSource": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneImageButton");
                        xamlMember = new XamlMember(this, "PressedSource", "Microsoft.UI.Xaml.Media.ImageSource");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_111_PhoneImageButton_PressedSource;
                        xamlMember.Setter = set_111_PhoneImageButton_PressedSource;
                    }
                    break;

                case "Renvaren.Controls.PhoneImageButton.DisabledSource": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneImageButton");
                        xamlMember = new XamlMember(this, "DisabledSource", "Microsoft.UI.Xaml.Media.ImageSource");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_112_PhoneImageButton_DisabledSource;
                        xamlMember.Setter = set_112_PhoneImageButton_DisabledSource;
                    }
                    break;

                case "Renvaren.Controls.PhoneButton.PressedImage": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneButton");
                        xamlMember = new XamlMember(this, "PressedImage", "Microsoft.UI.Xaml.Controls.Image");
                        xamlMember.Getter = get_113_PhoneButton_PressedImage;
                        xamlMember.Setter = set_113_PhoneButton_PressedImage;
                    }
                    break;

                case "Renvaren.Controls.PhoneButton.AccesibilityLabel": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneButton");
                        xamlMember = new XamlMember(this, "AccesibilityLabel", "String");
                        xamlMember.Getter = get_114_PhoneButton_AccesibilityLabel;
                        xamlMember.Setter = set_114_PhoneButton_AccesibilityLabel;
                    }
                    break;

                case "Renvaren.Controls.PhoneButton.DynamicStateColors": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneButton");
                        xamlMember = new XamlMember(this, "DynamicStateColors", "Boolean");
                        xamlMember.Getter = get_115_PhoneButton_DynamicStateColors;
                        xamlMember.Setter = set_115_PhoneButton_DynamicStateColors;
                    }
                    break;

                case "Renvaren.Controls.PhoneButton.PressedForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneButton");
                        xamlMember = new XamlMember(this, "PressedForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_116_PhoneButton_PressedForeground;
                        xamlMember.Setter = set_116_PhoneButton_PressedForeground;
                    }
                    break;

                case "Renvaren.Controls.PhoneButton.PressedBorderBrush": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneButton");
                        xamlMember = new XamlMember(this, "PressedBorderBrush", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_117_PhoneButton_PressedBorderBrush;
                        xamlMember.Setter = set_117_PhoneButton_PressedBorderBrush;
                    }
                    break;

                case "Renvaren.Controls.PhoneButton.DisabledBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneButton");
                        xamlMember = new XamlMember(this, "DisabledBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_118_PhoneButton_DisabledBackground;
                        xamlMember.Setter = set_118_PhoneButton_DisabledBackground;
                    }
                    break;

                case "Renvaren.Controls.PhoneButton.DisabledForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneButton");
                        xamlMember = new XamlMember(this, "DisabledForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_119_PhoneButton_DisabledForeground;
                        xamlMember.Setter = set_119_PhoneButton_DisabledForeground;
                    }
                    break;

                case "Renvaren.Controls.PhoneButton.DisabledBorderBrush": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneButton");
                        xamlMember = new XamlMember(this, "DisabledBorderBrush", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_120_PhoneButton_DisabledBorderBrush;
                        xamlMember.Setter = set_120_PhoneButton_DisabledBorderBrush;
                    }
                    break;

                case "Renvaren.Controls.PhoneButton.PointerOverBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneButton");
                        xamlMember = new XamlMember(this, "PointerOverBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_121_PhoneButton_PointerOverBackground;
                        xamlMember.Setter = set_121_PhoneButton_PointerOverBackground;
                    }
                    break;

                case "Renvaren.Controls.PhoneButton.ActiveMargin": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneButton");
                        xamlMember = new XamlMember(this, "ActiveMargin", "Microsoft.UI.Xaml.Thickness");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_122_PhoneButton_ActiveMargin;
                        xamlMember.Setter = set_122_PhoneButton_ActiveMargin;
                    }
                    break;

                case "Renvaren.Controls.PhoneButton.BorderCornerRadius": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneButton");
                        xamlMember = new XamlMember(this, "BorderCornerRadius", "Microsoft.UI.Xaml.CornerRadius");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_123_PhoneButton_BorderCornerRadius;
                        xamlMember.Setter = set_123_PhoneButton_BorderCornerRadius;
                    }
                    break;

                case "Renvaren.Controls.PhoneButton.State": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneButton");
                        xamlMember = new XamlMember(this, "State", "Renvaren.Controls.ButtonState");
                        xamlMember.Getter = get_124_PhoneButton_State;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AnnotationView.Title": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AnnotationView");
                        xamlMember = new XamlMember(this, "Title", "String");
                        xamlMember.Getter = get_125_AnnotationView_Title;
                        xamlMember.Setter = set_125_AnnotationView_Title;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AnnotationView.SubTitle": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AnnotationView");
                        xamlMember = new XamlMember(this, "SubTitle", "String");
                        xamlMember.Getter = get_126_AnnotationView_SubTitle;
                        xamlMember.Setter = set_126_AnnotationView_SubTitle;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AnnotationView.Image": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AnnotationView");
                        xamlMember = new XamlMember(this, "Image", "Microsoft.UI.Xaml.Media.ImageSource");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_127_AnnotationView_Image;
                        xamlMember.Setter = set_127_AnnotationView_Image;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AnnotationView.CloseImage": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AnnotationView");
                        xamlMember = new XamlMember(this, "CloseImage", "Microsoft.UI.Xaml.Media.ImageSource");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_128_AnnotationView_CloseImage;
                        xamlMember.Setter = set_128_AnnotationView_CloseImage;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AnnotationView.LinkColor": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AnnotationView");
                        xamlMember = new XamlMember(this, "LinkColor", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_129_AnnotationView_LinkColor;
                        xamlMember.Setter = set_129_AnnotationView_LinkColor;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AnnotationView.IsCalloutVisible": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AnnotationView");
                        xamlMember = new XamlMember(this, "IsCalloutVisible", "Boolean");
                        xamlMember.Getter = get_130_AnnotationView_IsCalloutVisible;
                        xamlMember.Setter = set_130_AnnotationView_IsCalloutVisible;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.WebViewImpl.HeaderView": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.WebViewImpl");
                        xamlMember = new XamlMember(this, "HeaderView", "Renvaren.UI.IView");
                        xamlMember.Getter = get_131_WebViewImpl_HeaderView;
                        xamlMember.Setter = set_131_WebViewImpl_HeaderView;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.WebViewImpl.LoadSettings": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.WebViewImpl");
                        xamlMember = new XamlMember(this, "LoadSettings", "Renvaren.UI.WebDocumentLoadSettings");
                        xamlMember.Getter = get_132_WebViewImpl_LoadSettings;
                        xamlMember.Setter = set_132_WebViewImpl_LoadSettings;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.WebViewImpl.Form": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.WebViewImpl");
                        xamlMember = new XamlMember(this, "Form", "Renvaren.UI.IForm");
                        xamlMember.Getter = get_133_WebViewImpl_Form;
                        xamlMember.Setter = set_133_WebViewImpl_Form;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.WebViewImpl.IsVisible": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.WebViewImpl");
                        xamlMember = new XamlMember(this, "IsVisible", "Boolean");
                        xamlMember.Getter = get_134_WebViewImpl_IsVisible;
                        xamlMember.Setter = set_134_WebViewImpl_IsVisible;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.WebViewImpl.IsDropAllowed": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.WebViewImpl");
                        xamlMember = new XamlMember(this, "IsDropAllowed", "Boolean");
                        xamlMember.Getter = get_135_WebViewImpl_IsDropAllowed;
                        xamlMember.Setter = set_135_WebViewImpl_IsDropAllowed;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RoutePlanView.OverviewIcon": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RoutePlanView");
                        xamlMember = new XamlMember(this, "OverviewIcon", "Microsoft.UI.Xaml.Media.ImageSource");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_136_RoutePlanView_OverviewIcon;
                        xamlMember.Setter = set_136_RoutePlanView_OverviewIcon;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RoutePlanView.OverviewPos": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RoutePlanView");
                        xamlMember = new XamlMember(this, "OverviewPos", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_137_RoutePlanView_OverviewPos;
                        xamlMember.Setter = set_137_RoutePlanView_OverviewPos;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RoutePlanView.OverviewForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RoutePlanView");
                        xamlMember = new XamlMember(this, "OverviewForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_138_RoutePlanView_OverviewForeground;
                        xamlMember.Setter = set_138_RoutePlanView_OverviewForeground;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RoutePlanView.OverviewBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RoutePlanView");
                        xamlMember = new XamlMember(this, "OverviewBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_139_RoutePlanView_OverviewBackground;
                        xamlMember.Setter = set_139_RoutePlanView_OverviewBackground;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RoutePlanView.Form": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RoutePlanView");
                        xamlMember = new XamlMember(this, "Form", "Renvaren.UI.IForm");
                        xamlMember.Getter = get_140_RoutePlanView_Form;
                        xamlMember.Setter = set_140_RoutePlanView_Form;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RoutePlanView.IsVisible": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RoutePlanView");
                        xamlMember = new XamlMember(this, "IsVisible", "Boolean");
                        xamlMember.Getter = get_141_RoutePlanView_IsVisible;
                        xamlMember.Setter = set_141_RoutePlanView_IsVisible;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RoutePlanView.Caption": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RoutePlanView");
                        xamlMember = new XamlMember(this, "Caption", "String");
                        xamlMember.Getter = get_142_RoutePlanView_Caption;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RoutePlanView.FilterGroup": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RoutePlanView");
                        xamlMember = new XamlMember(this, "FilterGroup", "Renvaren.UI.FilterGroup");
                        xamlMember.Getter = get_143_RoutePlanView_FilterGroup;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RoutePlanView.IFrameView": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RoutePlanView");
                        xamlMember = new XamlMember(this, "IFrameView", "Renvaren.UI.IWebView2");
                        xamlMember.Getter = get_144_RoutePlanView_IFrameView;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RoutePlanView.IsTabletMode": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RoutePlanView");
                        xamlMember = new XamlMember(this, "IsTabletMode", "Boolean");
                        xamlMember.Getter = get_145_RoutePlanView_IsTabletMode;
                        xamlMember.Setter = set_145_RoutePlanView_IsTabletMode;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RoutePlanView.MapView": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RoutePlanView");
                        xamlMember = new XamlMember(this, "MapView", "Renvaren.UI.IMapView");
                        xamlMember.Getter = get_146_RoutePlanView_MapView;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RoutePlanView.EditMode": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RoutePlanView");
                        xamlMember = new XamlMember(this, "EditMode", "Boolean");
                        xamlMember.Getter = get_147_RoutePlanView_EditMode;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RoutePlanView.IFrameCollapsed": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RoutePlanView");
                        xamlMember = new XamlMember(this, "IFrameCollapsed", "Boolean");
                        xamlMember.Getter = get_148_RoutePlanView_IFrameCollapsed;
                        xamlMember.Setter = set_148_RoutePlanView_IFrameCollapsed;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RoutePlanView.OverviewText": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RoutePlanView");
                        xamlMember = new XamlMember(this, "OverviewText", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_149_RoutePlanView_OverviewText;
                        xamlMember.Setter = set_149_RoutePlanView_OverviewText;
                    }
                    break;

                case "Renvaren.Controls.InkBox.StrokeWidth": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.InkBox");
                        xamlMember = new XamlMember(this, "StrokeWidth", "Single");
                        xamlMember.Getter = get_150_InkBox_StrokeWidth;
                        xamlMember.Setter = set_150_InkBox_StrokeWidth;
                    }
                    break;

                case "Renvaren.Controls.InkBox.StrokeColor": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.InkBox");
                        xamlMember = new XamlMember(this, "StrokeColor", "Renvaren.UI.AppColor`1<Microsoft.UI.Xaml.Media.SolidColorBrush>");
                        xamlMember.Getter = get_151_InkBox_StrokeColor;
                        xamlMember.Setter = set_151_InkBox_StrokeColor;
                    }
                    break;

                case "Renvaren.Controls.InkBox.AutoScale": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.InkBox");
                        xamlMember = new XamlMember(this, "AutoScale", "Boolean");
                        xamlMember.Getter = get_152_InkBox_AutoScale;
                        xamlMember.Setter = set_152_InkBox_AutoScale;
                    }
                    break;

                case "Renvaren.Controls.InkBox.AutoRotate": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.InkBox");
                        xamlMember = new XamlMember(this, "AutoRotate", "Boolean");
                        xamlMember.Getter = get_153_InkBox_AutoRotate;
                        xamlMember.Setter = set_153_InkBox_AutoRotate;
                    }
                    break;

                case "Renvaren.Controls.InkBox.IsReadOnly": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.InkBox");
                        xamlMember = new XamlMember(this, "IsReadOnly", "Boolean");
                        xamlMember.Getter = get_154_InkBox_IsReadOnly;
                        xamlMember.Setter = set_154_InkBox_IsReadOnly;
                    }
                    break;

                case "Renvaren.Controls.InkBox.IsEmpty": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.InkBox");
                        xamlMember = new XamlMember(this, "IsEmpty", "Boolean");
                        xamlMember.Getter = get_155_InkBox_IsEmpty;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.Controls.InkBox.IsDirty": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.InkBox");
                        xamlMember = new XamlMember(this, "IsDirty", "Boolean");
                        xamlMember.Getter = get_156_InkBox_IsDirty;
                        xamlMember.Setter = set_156_InkBox_IsDirty;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.Validate": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "Validate", "Boolean");
                        xamlMember.Getter = get_157_DetailItem_Validate;
                        xamlMember.Setter = set_157_DetailItem_Validate;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.IsEnabled": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "IsEnabled", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_158_DetailItem_IsEnabled;
                        xamlMember.Setter = set_158_DetailItem_IsEnabled;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.IsEditorEnabled": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "IsEditorEnabled", "Boolean");
                        xamlMember.Getter = get_159_DetailItem_IsEditorEnabled;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.Controls.DetailItem.Column": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "Column", "Int32");
                        xamlMember.Getter = get_160_DetailItem_Column;
                        xamlMember.Setter = set_160_DetailItem_Column;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.ColSpan": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "ColSpan", "Int32");
                        xamlMember.Getter = get_161_DetailItem_ColSpan;
                        xamlMember.Setter = set_161_DetailItem_ColSpan;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.Row": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "Row", "Int32");
                        xamlMember.Getter = get_162_DetailItem_Row;
                        xamlMember.Setter = set_162_DetailItem_Row;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.RowSpan": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "RowSpan", "Int32");
                        xamlMember.Getter = get_163_DetailItem_RowSpan;
                        xamlMember.Setter = set_163_DetailItem_RowSpan;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.ContainerParent": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "ContainerParent", "Object");
                        xamlMember.Getter = get_164_DetailItem_ContainerParent;
                        xamlMember.Setter = set_164_DetailItem_ContainerParent;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.LabelTextWrapping": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "LabelTextWrapping", "Microsoft.UI.Xaml.TextWrapping");
                        xamlMember.Getter = get_165_DetailItem_LabelTextWrapping;
                        xamlMember.Setter = set_165_DetailItem_LabelTextWrapping;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.Name": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "Name", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_166_DetailItem_Name;
                        xamlMember.Setter = set_166_DetailItem_Name;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.IsVisible": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "IsVisible", "Boolean");
                        xamlMember.Getter = get_167_DetailItem_IsVisible;
                        xamlMember.Setter = set_167_DetailItem_IsVisible;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.DetailView": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "DetailView", "Renvaren.Controls.DetailView");
                        xamlMember.Getter = get_168_DetailItem_DetailView;
                        xamlMember.Setter = set_168_DetailItem_DetailView;
                    }
                    break;

                case "Renvaren.Controls.DetailView.Children": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailView");
                        xamlMember = new XamlMember(this, "Children", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.UIElement>");
                        xamlMember.Getter = get_169_DetailView_Children;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.Controls.DetailItem.ErrorMessage": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "ErrorMessage", "String");
                        xamlMember.Getter = get_170_DetailItem_ErrorMessage;
                        xamlMember.Setter = set_170_DetailItem_ErrorMessage;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.DataMember": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "DataMember", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_171_DetailItem_DataMember;
                        xamlMember.Setter = set_171_DetailItem_DataMember;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.IsDirty": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "IsDirty", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_172_DetailItem_IsDirty;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.Controls.DetailItem.IsNullable": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "IsNullable", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_173_DetailItem_IsNullable;
                        xamlMember.Setter = set_173_DetailItem_IsNullable;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.Value": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "Value", "Object");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_174_DetailItem_Value;
                        xamlMember.Setter = set_174_DetailItem_Value;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorValue": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorValue", "Object");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_175_DetailItem_EditorValue;
                        xamlMember.Setter = set_175_DetailItem_EditorValue;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.FormatString": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "FormatString", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_176_DetailItem_FormatString;
                        xamlMember.Setter = set_176_DetailItem_FormatString;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.NullText": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "NullText", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_177_DetailItem_NullText;
                        xamlMember.Setter = set_177_DetailItem_NullText;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.LabelAlignment": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "LabelAlignment", "Renvaren.Controls.DetailItemLabelAlignment");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_178_DetailItem_LabelAlignment;
                        xamlMember.Setter = set_178_DetailItem_LabelAlignment;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorWidth": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorWidth", "Microsoft.UI.Xaml.GridLength");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_179_DetailItem_EditorWidth;
                        xamlMember.Setter = set_179_DetailItem_EditorWidth;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorHeight": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorHeight", "Microsoft.UI.Xaml.GridLength");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_180_DetailItem_EditorHeight;
                        xamlMember.Setter = set_180_DetailItem_EditorHeight;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.LabelWidth": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "LabelWidth", "Microsoft.UI.Xaml.GridLength");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_181_DetailItem_LabelWidth;
                        xamlMember.Setter = set_181_DetailItem_LabelWidth;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.LabelHeight": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "LabelHeight", "Microsoft.UI.Xaml.GridLength");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_182_DetailItem_LabelHeight;
                        xamlMember.Setter = set_182_DetailItem_LabelHeight;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorBorderThickness": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorBorderThickness", "Microsoft.UI.Xaml.Thickness");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_183_DetailItem_EditorBorderThickness;
                        xamlMember.Setter = set_183_DetailItem_EditorBorderThickness;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorPadding": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorPadding", "Microsoft.UI.Xaml.Thickness");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_184_DetailItem_EditorPadding;
                        xamlMember.Setter = set_184_DetailItem_EditorPadding;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorMargin": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorMargin", "Microsoft.UI.Xaml.Thickness");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_185_DetailItem_EditorMargin;
                        xamlMember.Setter = set_185_DetailItem_EditorMargin;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorFontFamily": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorFontFamily", "Microsoft.UI.Xaml.Media.FontFamily");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_186_DetailItem_EditorFontFamily;
                        xamlMember.Setter = set_186_DetailItem_EditorFontFamily;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorFontWeight": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorFontWeight", "Windows.UI.Text.FontWeight");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_187_DetailItem_EditorFontWeight;
                        xamlMember.Setter = set_187_DetailItem_EditorFontWeight;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorFontStyle": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorFontStyle", "Windows.UI.Text.FontStyle");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_188_DetailItem_EditorFontStyle;
                        xamlMember.Setter = set_188_DetailItem_EditorFontStyle;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorTextDecorations": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorTextDecorations", "Windows.UI.Text.TextDecorations");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_189_DetailItem_EditorTextDecorations;
                        xamlMember.Setter = set_189_DetailItem_EditorTextDecorations;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorFontSize": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorFontSize", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_190_DetailItem_EditorFontSize;
                        xamlMember.Setter = set_190_DetailItem_EditorFontSize;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorHorizontalAlignment": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorHorizontalAlignment", "Microsoft.UI.Xaml.HorizontalAlignment");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_191_DetailItem_EditorHorizontalAlignment;
                        xamlMember.Setter = set_191_DetailItem_EditorHorizontalAlignment;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorTextAlignment": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorTextAlignment", "Microsoft.UI.Xaml.TextAlignment");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_192_DetailItem_EditorTextAlignment;
                        xamlMember.Setter = set_192_DetailItem_EditorTextAlignment;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorVerticalAlignment": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorVerticalAlignment", "Microsoft.UI.Xaml.VerticalAlignment");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_193_DetailItem_EditorVerticalAlignment;
                        xamlMember.Setter = set_193_DetailItem_EditorVerticalAlignment;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_194_DetailItem_EditorForeground;
                        xamlMember.Setter = set_194_DetailItem_EditorForeground;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_195_DetailItem_EditorBackground;
                        xamlMember.Setter = set_195_DetailItem_EditorBackground;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorCornerRadius": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorCornerRadius", "Microsoft.UI.Xaml.CornerRadius");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_196_DetailItem_EditorCornerRadius;
                        xamlMember.Setter = set_196_DetailItem_EditorCornerRadius;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorBorderBrush": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorBorderBrush", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_197_DetailItem_EditorBorderBrush;
                        xamlMember.Setter = set_197_DetailItem_EditorBorderBrush;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorFocusedBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorFocusedBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_198_DetailItem_EditorFocusedBackground;
                        xamlMember.Setter = set_198_DetailItem_EditorFocusedBackground;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorFocusedForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorFocusedForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_199_DetailItem_EditorFocusedForeground;
                        xamlMember.Setter = set_199_DetailItem_EditorFocusedForeground;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorFocusedBorderBrush": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorFocusedBorderBrush", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_200_DetailItem_EditorFocusedBorderBrush;
                        xamlMember.Setter = set_200_DetailItem_EditorFocusedBorderBrush;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorFocusedBorderThickness": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorFocusedBorderThickness", "Microsoft.UI.Xaml.Thickness");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_201_DetailItem_EditorFocusedBorderThickness;
                        xamlMember.Setter = set_201_DetailItem_EditorFocusedBorderThickness;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorSelectedForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorSelectedForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_202_DetailItem_EditorSelectedForeground;
                        xamlMember.Setter = set_202_DetailItem_EditorSelectedForeground;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorSelectedBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorSelectedBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_203_DetailItem_EditorSelectedBackground;
                        xamlMember.Setter = set_203_DetailItem_EditorSelectedBackground;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorDisabledForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorDisabledForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_204_DetailItem_EditorDisabledForeground;
                        xamlMember.Setter = set_204_DetailItem_EditorDisabledForeground;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorDisabledBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorDisabledBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_205_DetailItem_EditorDisabledBackground;
                        xamlMember.Setter = set_205_DetailItem_EditorDisabledBackground;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.EditorDisabledBorderBrush": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "EditorDisabledBorderBrush", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_206_DetailItem_EditorDisabledBorderBrush;
                        xamlMember.Setter = set_206_DetailItem_EditorDisabledBorderBrush;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.ButtonPointerOverBrush": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "ButtonPointerOverBrush", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_207_DetailItem_ButtonPointerOverBrush;
                        xamlMember.Setter = set_207_DetailItem_ButtonPointerOverBrush;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.Label": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "Label", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_208_DetailItem_Label;
                        xamlMember.Setter = set_208_DetailItem_Label;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.LabelFontFamily": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "LabelFontFamily", "Microsoft.UI.Xaml.Media.FontFamily");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_209_DetailItem_LabelFontFamily;
                        xamlMember.Setter = set_209_DetailItem_LabelFontFamily;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.LabelFontSize": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "LabelFontSize", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_210_DetailItem_LabelFontSize;
                        xamlMember.Setter = set_210_DetailItem_LabelFontSize;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.LabelForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "LabelForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_211_DetailItem_LabelForeground;
                        xamlMember.Setter = set_211_DetailItem_LabelForeground;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.LabelAsteriskForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "LabelAsteriskForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_212_DetailItem_LabelAsteriskForeground;
                        xamlMember.Setter = set_212_DetailItem_LabelAsteriskForeground;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.SupportingText": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "SupportingText", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_213_DetailItem_SupportingText;
                        xamlMember.Setter = set_213_DetailItem_SupportingText;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.SupportingTextFontFamily": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "SupportingTextFontFamily", "Microsoft.UI.Xaml.Media.FontFamily");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_214_DetailItem_SupportingTextFontFamily;
                        xamlMember.Setter = set_214_DetailItem_SupportingTextFontFamily;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.SupportingTextFontSize": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "SupportingTextFontSize", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_215_DetailItem_SupportingTextFontSize;
                        xamlMember.Setter = set_215_DetailItem_SupportingTextFontSize;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.ItemStyle": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "ItemStyle", "Renvaren.UI.DetailViewItemStyle`1<Microsoft.UI.Xaml.Media.SolidColorBrush>");
                        xamlMember.Getter = get_216_DetailItem_ItemStyle;
                        xamlMember.Setter = set_216_DetailItem_ItemStyle;
                    }
                    break;

                case "Renvaren.Controls.DetailItem.AutoGridLayout": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItem");
                        xamlMember = new XamlMember(this, "AutoGridLayout", "Renvaren.UI.AutoGridLayout");
                        xamlMember.Getter = get_217_DetailItem_AutoGridLayout;
                        xamlMember.Setter = set_217_DetailItem_AutoGridLayout;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemTextBox.NumberOfLines": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemTextBox");
                        xamlMember = new XamlMember(this, "NumberOfLines", "Int32");
                        xamlMember.Getter = get_218_DetailItemTextBox_NumberOfLines;
                        xamlMember.Setter = set_218_DetailItemTextBox_NumberOfLines;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemTextBox.Kind": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemTextBox");
                        xamlMember = new XamlMember(this, "Kind", "Renvaren.UI.ItemTextBoxKind");
                        xamlMember.Getter = get_219_DetailItemTextBox_Kind;
                        xamlMember.Setter = set_219_DetailItemTextBox_Kind;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemTextBox.ImageButtonMode": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemTextBox");
                        xamlMember = new XamlMember(this, "ImageButtonMode", "Renvaren.UI.ItemButtonMode");
                        xamlMember.Getter = get_220_DetailItemTextBox_ImageButtonMode;
                        xamlMember.Setter = set_220_DetailItemTextBox_ImageButtonMode;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemTextBox.KeyboardType": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemTextBox");
                        xamlMember = new XamlMember(this, "KeyboardType", "Renvaren.UI.ItemTextBoxKind");
                        xamlMember.Getter = get_221_DetailItemTextBox_KeyboardType;
                        xamlMember.Setter = set_221_DetailItemTextBox_KeyboardType;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemTextBox.BindingTrigger": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemTextBox");
                        xamlMember = new XamlMember(this, "BindingTrigger", "Renvaren.UI.BindingTrigger");
                        xamlMember.Getter = get_222_DetailItemTextBox_BindingTrigger;
                        xamlMember.Setter = set_222_DetailItemTextBox_BindingTrigger;
                    }
                    break;

                case "Renvaren.Controls.DetailItemTextBox.EditorControl": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemTextBox");
                        xamlMember = new XamlMember(this, "EditorControl", "Renvaren.Controls.PhoneTextBox");
                        xamlMember.Getter = get_223_DetailItemTextBox_EditorControl;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.Controls.DetailItemTextBox.PlaceholderText": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemTextBox");
                        xamlMember = new XamlMember(this, "PlaceholderText", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_224_DetailItemTextBox_PlaceholderText;
                        xamlMember.Setter = set_224_DetailItemTextBox_PlaceholderText;
                    }
                    break;

                case "Renvaren.Controls.DetailItemTextBox.AcceptsReturn": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemTextBox");
                        xamlMember = new XamlMember(this, "AcceptsReturn", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_225_DetailItemTextBox_AcceptsReturn;
                        xamlMember.Setter = set_225_DetailItemTextBox_AcceptsReturn;
                    }
                    break;

                case "Renvaren.Controls.DetailItemTextBox.TextWrapping": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemTextBox");
                        xamlMember = new XamlMember(this, "TextWrapping", "Microsoft.UI.Xaml.TextWrapping");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_226_DetailItemTextBox_TextWrapping;
                        xamlMember.Setter = set_226_DetailItemTextBox_TextWrapping;
                    }
                    break;

                case "Renvaren.Controls.DetailItemTextBox.MaxLength": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemTextBox");
                        xamlMember = new XamlMember(this, "MaxLength", "Int32");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_227_DetailItemTextBox_MaxLength;
                        xamlMember.Setter = set_227_DetailItemTextBox_MaxLength;
                    }
                    break;

                case "Renvaren.Controls.DetailItemTextBox.InputScope": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemTextBox");
                        xamlMember = new XamlMember(this, "InputScope", "Microsoft.UI.Xaml.Input.InputScope");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_228_DetailItemTextBox_InputScope;
                        xamlMember.Setter = set_228_DetailItemTextBox_InputScope;
                    }
                    break;

                case "Renvaren.Controls.DetailItemTextBox.IsPassword": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemTextBox");
                        xamlMember = new XamlMember(this, "IsPassword", "Boolean");
                        xamlMember.Getter = get_229_DetailItemTextBox_IsPassword;
                        xamlMember.Setter = set_229_DetailItemTextBox_IsPassword;
                    }
                    break;

                case "Renvaren.Controls.DetailItemTextBox.ImageName": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemTextBox");
                        xamlMember = new XamlMember(this, "ImageName", "String");
                        xamlMember.Getter = get_230_DetailItemTextBox_ImageName;
                        xamlMember.Setter = set_230_DetailItemTextBox_ImageName;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemCheckBox.TextChecked": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemCheckBox");
                        xamlMember = new XamlMember(this, "TextChecked", "String");
                        xamlMember.Getter = get_231_DetailItemCheckBox_TextChecked;
                        xamlMember.Setter = set_231_DetailItemCheckBox_TextChecked;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemCheckBox.TextUnchecked": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemCheckBox");
                        xamlMember = new XamlMember(this, "TextUnchecked", "String");
                        xamlMember.Getter = get_232_DetailItemCheckBox_TextUnchecked;
                        xamlMember.Setter = set_232_DetailItemCheckBox_TextUnchecked;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemDateTime.Minimum": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemDateTime");
                        xamlMember = new XamlMember(this, "Minimum", "System.DateTime");
                        xamlMember.Getter = get_233_DetailItemDateTime_Minimum;
                        xamlMember.Setter = set_233_DetailItemDateTime_Minimum;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemDateTime.Maximum": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemDateTime");
                        xamlMember = new XamlMember(this, "Maximum", "System.DateTime");
                        xamlMember.Getter = get_234_DetailItemDateTime_Maximum;
                        xamlMember.Setter = set_234_DetailItemDateTime_Maximum;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemDateTime.Parts": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemDateTime");
                        xamlMember = new XamlMember(this, "Parts", "Renvaren.UI.ItemDateTimeParts");
                        xamlMember.Getter = get_235_DetailItemDateTime_Parts;
                        xamlMember.Setter = set_235_DetailItemDateTime_Parts;
                    }
                    break;

                case "Renvaren.Controls.DetailItemDateTime.DateFormat": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemDateTime");
                        xamlMember = new XamlMember(this, "DateFormat", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_236_DetailItemDateTime_DateFormat;
                        xamlMember.Setter = set_236_DetailItemDateTime_DateFormat;
                    }
                    break;

                case "Renvaren.Controls.DetailItemDateTime.TimeFormat": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemDateTime");
                        xamlMember = new XamlMember(this, "TimeFormat", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_237_DetailItemDateTime_TimeFormat;
                        xamlMember.Setter = set_237_DetailItemDateTime_TimeFormat;
                    }
                    break;

                case "Renvaren.Controls.DetailItemDateTime.TimeVisibility": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemDateTime");
                        xamlMember = new XamlMember(this, "TimeVisibility", "Microsoft.UI.Xaml.Visibility");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_238_DetailItemDateTime_TimeVisibility;
                        xamlMember.Setter = set_238_DetailItemDateTime_TimeVisibility;
                    }
                    break;

                case "Renvaren.Controls.DetailItemDateTime.DateVisibility": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemDateTime");
                        xamlMember = new XamlMember(this, "DateVisibility", "Microsoft.UI.Xaml.Visibility");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_239_DetailItemDateTime_DateVisibility;
                        xamlMember.Setter = set_239_DetailItemDateTime_DateVisibility;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemNumeric.UpDownVisible": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemNumeric");
                        xamlMember = new XamlMember(this, "UpDownVisible", "Boolean");
                        xamlMember.Getter = get_240_DetailItemNumeric_UpDownVisible;
                        xamlMember.Setter = set_240_DetailItemNumeric_UpDownVisible;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemNumeric.DisplayFormat": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemNumeric");
                        xamlMember = new XamlMember(this, "DisplayFormat", "String");
                        xamlMember.Getter = get_241_DetailItemNumeric_DisplayFormat;
                        xamlMember.Setter = set_241_DetailItemNumeric_DisplayFormat;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemNumeric.DecimalPlaces": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemNumeric");
                        xamlMember = new XamlMember(this, "DecimalPlaces", "Int32");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_242_DetailItemNumeric_DecimalPlaces;
                        xamlMember.Setter = set_242_DetailItemNumeric_DecimalPlaces;
                    }
                    break;

                case "Renvaren.Controls.DetailItemNumeric.EditorControl": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemNumeric");
                        xamlMember = new XamlMember(this, "EditorControl", "Renvaren.Controls.PhoneSpinControl");
                        xamlMember.Getter = get_243_DetailItemNumeric_EditorControl;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.Controls.DetailItemNumeric.ButtonWidth": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemNumeric");
                        xamlMember = new XamlMember(this, "ButtonWidth", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_244_DetailItemNumeric_ButtonWidth;
                        xamlMember.Setter = set_244_DetailItemNumeric_ButtonWidth;
                    }
                    break;

                case "Renvaren.Controls.DetailItemNumeric.ButtonHeight": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemNumeric");
                        xamlMember = new XamlMember(this, "ButtonHeight", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_245_DetailItemNumeric_ButtonHeight;
                        xamlMember.Setter = set_245_DetailItemNumeric_ButtonHeight;
                    }
                    break;

                case "Renvaren.Controls.DetailItemNumeric.IsUpDown": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemNumeric");
                        xamlMember = new XamlMember(this, "IsUpDown", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_246_DetailItemNumeric_IsUpDown;
                        xamlMember.Setter = set_246_DetailItemNumeric_IsUpDown;
                    }
                    break;

                case "Renvaren.Controls.DetailItemNumeric.UpDownAlign": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemNumeric");
                        xamlMember = new XamlMember(this, "UpDownAlign", "Renvaren.Controls.PhoneSpinControlUpDownAlign");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_247_DetailItemNumeric_UpDownAlign;
                        xamlMember.Setter = set_247_DetailItemNumeric_UpDownAlign;
                    }
                    break;

                case "Renvaren.Controls.DetailItemNumeric.Minimum": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemNumeric");
                        xamlMember = new XamlMember(this, "Minimum", "System.Decimal");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_248_DetailItemNumeric_Minimum;
                        xamlMember.Setter = set_248_DetailItemNumeric_Minimum;
                    }
                    break;

                case "Renvaren.Controls.DetailItemNumeric.Maximum": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemNumeric");
                        xamlMember = new XamlMember(this, "Maximum", "System.Decimal");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_249_DetailItemNumeric_Maximum;
                        xamlMember.Setter = set_249_DetailItemNumeric_Maximum;
                    }
                    break;

                case "Renvaren.Controls.DetailItemNumeric.Increment": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemNumeric");
                        xamlMember = new XamlMember(this, "Increment", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_250_DetailItemNumeric_Increment;
                        xamlMember.Setter = set_250_DetailItemNumeric_Increment;
                    }
                    break;

                case "Renvaren.Controls.DetailItemNumeric.InputScope": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemNumeric");
                        xamlMember = new XamlMember(this, "InputScope", "Microsoft.UI.Xaml.Input.InputScope");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_251_DetailItemNumeric_InputScope;
                        xamlMember.Setter = set_251_DetailItemNumeric_InputScope;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemComboBox.DisplayMember": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemComboBox");
                        xamlMember = new XamlMember(this, "DisplayMember", "String");
                        xamlMember.Getter = get_252_DetailItemComboBox_DisplayMember;
                        xamlMember.Setter = set_252_DetailItemComboBox_DisplayMember;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemComboBox.ValueMember": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemComboBox");
                        xamlMember = new XamlMember(this, "ValueMember", "String");
                        xamlMember.Getter = get_253_DetailItemComboBox_ValueMember;
                        xamlMember.Setter = set_253_DetailItemComboBox_ValueMember;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemComboBox.ListDataSource": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemComboBox");
                        xamlMember = new XamlMember(this, "ListDataSource", "Object");
                        xamlMember.Getter = get_254_DetailItemComboBox_ListDataSource;
                        xamlMember.Setter = set_254_DetailItemComboBox_ListDataSource;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemDropdownBase.IsMultiselect": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemDropdownBase");
                        xamlMember = new XamlMember(this, "IsMultiselect", "Boolean");
                        xamlMember.Getter = get_255_DetailItemDropdownBase_IsMultiselect;
                        xamlMember.Setter = set_255_DetailItemDropdownBase_IsMultiselect;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemDropdownBase.WrapText": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemDropdownBase");
                        xamlMember = new XamlMember(this, "WrapText", "Boolean");
                        xamlMember.Getter = get_256_DetailItemDropdownBase_WrapText;
                        xamlMember.Setter = set_256_DetailItemDropdownBase_WrapText;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemDropdownBase.Handler": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemDropdownBase");
                        xamlMember = new XamlMember(this, "Handler", "Renvaren.UI.IDetailViewItemDelegate");
                        xamlMember.Getter = get_257_DetailItemDropdownBase_Handler;
                        xamlMember.Setter = set_257_DetailItemDropdownBase_Handler;
                    }
                    break;

                case "Renvaren.Controls.DetailItemPasswordBox.EditorControl": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemPasswordBox");
                        xamlMember = new XamlMember(this, "EditorControl", "Renvaren.Controls.PhonePasswordBox");
                        xamlMember.Getter = get_258_DetailItemPasswordBox_EditorControl;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.Controls.DetailItemPasswordBox.CaretBrush": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemPasswordBox");
                        xamlMember = new XamlMember(this, "CaretBrush", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_259_DetailItemPasswordBox_CaretBrush;
                        xamlMember.Setter = set_259_DetailItemPasswordBox_CaretBrush;
                    }
                    break;

                case "Renvaren.Controls.DetailItemPasswordBox.MaxLength": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemPasswordBox");
                        xamlMember = new XamlMember(this, "MaxLength", "Int32");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_260_DetailItemPasswordBox_MaxLength;
                        xamlMember.Setter = set_260_DetailItemPasswordBox_MaxLength;
                    }
                    break;

                case "Renvaren.Controls.DetailItemPasswordBox.Password": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemPasswordBox");
                        xamlMember = new XamlMember(this, "Password", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_261_DetailItemPasswordBox_Password;
                        xamlMember.Setter = set_261_DetailItemPasswordBox_Password;
                    }
                    break;

                case "Renvaren.Controls.DetailItemPasswordBox.PasswordChar": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemPasswordBox");
                        xamlMember = new XamlMember(this, "PasswordChar", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_262_DetailItemPasswordBox_PasswordChar;
                        xamlMember.Setter = set_262_DetailItemPasswordBox_PasswordChar;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemLink.AllowSegmentedControl": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemLink");
                        xamlMember = new XamlMember(this, "AllowSegmentedControl", "Boolean");
                        xamlMember.Getter = get_263_DetailItemLink_AllowSegmentedControl;
                        xamlMember.Setter = set_263_DetailItemLink_AllowSegmentedControl;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemLink.IsMultiline": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemLink");
                        xamlMember = new XamlMember(this, "IsMultiline", "Boolean");
                        xamlMember.Getter = get_264_DetailItemLink_IsMultiline;
                        xamlMember.Setter = set_264_DetailItemLink_IsMultiline;
                    }
                    break;

                case "Renvaren.Controls.DetailItemDuration.HideDays": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemDuration");
                        xamlMember = new XamlMember(this, "HideDays", "Boolean");
                        xamlMember.Getter = get_265_DetailItemDuration_HideDays;
                        xamlMember.Setter = set_265_DetailItemDuration_HideDays;
                    }
                    break;

                case "Renvaren.Controls.DetailItemDuration.Value": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemDuration");
                        xamlMember = new XamlMember(this, "Value", "Object");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_266_DetailItemDuration_Value;
                        xamlMember.Setter = set_266_DetailItemDuration_Value;
                    }
                    break;

                case "Renvaren.Controls.DetailItemDuration.Converter": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DetailItemDuration");
                        xamlMember = new XamlMember(this, "Converter", "System.Func`3<Boolean, Object, Object>");
                        xamlMember.Getter = get_267_DetailItemDuration_Converter;
                        xamlMember.Setter = set_267_DetailItemDuration_Converter;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemButton.Handler": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemButton");
                        xamlMember = new XamlMember(this, "Handler", "Renvaren.UI.IDetailViewItemDelegate");
                        xamlMember.Getter = get_268_DetailItemButton_Handler;
                        xamlMember.Setter = set_268_DetailItemButton_Handler;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemButton.WrapText": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemButton");
                        xamlMember = new XamlMember(this, "WrapText", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_269_DetailItemButton_WrapText;
                        xamlMember.Setter = set_269_DetailItemButton_WrapText;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemButton.IsMultiline": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemButton");
                        xamlMember = new XamlMember(this, "IsMultiline", "Boolean");
                        xamlMember.Getter = get_270_DetailItemButton_IsMultiline;
                        xamlMember.Setter = set_270_DetailItemButton_IsMultiline;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemButton.ButtonId": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemButton");
                        xamlMember = new XamlMember(this, "ButtonId", "String");
                        xamlMember.Getter = get_271_DetailItemButton_ButtonId;
                        xamlMember.Setter = set_271_DetailItemButton_ButtonId;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemButton.ClickText": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemButton");
                        xamlMember = new XamlMember(this, "ClickText", "String");
                        xamlMember.Getter = get_272_DetailItemButton_ClickText;
                        xamlMember.Setter = set_272_DetailItemButton_ClickText;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemButton.ClickCommand": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemButton");
                        xamlMember = new XamlMember(this, "ClickCommand", "String");
                        xamlMember.Getter = get_273_DetailItemButton_ClickCommand;
                        xamlMember.Setter = set_273_DetailItemButton_ClickCommand;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemButton.EditorDesiredHeight": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemButton");
                        xamlMember = new XamlMember(this, "EditorDesiredHeight", "System.Nullable`1<Int32>");
                        xamlMember.Getter = get_274_DetailItemButton_EditorDesiredHeight;
                        xamlMember.Setter = set_274_DetailItemButton_EditorDesiredHeight;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemGrid.Count": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemGrid");
                        xamlMember = new XamlMember(this, "Count", "Int32");
                        xamlMember.Getter = get_275_DetailItemGrid_Count;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemGrid.Columns": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemGrid");
                        xamlMember = new XamlMember(this, "Columns", "Renvaren.UI.DetailGridLength[]");
                        xamlMember.Getter = get_276_DetailItemGrid_Columns;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemGrid.Rows": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemGrid");
                        xamlMember = new XamlMember(this, "Rows", "Renvaren.UI.DetailGridLength[]");
                        xamlMember.Getter = get_277_DetailItemGrid_Rows;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.Controls.PhoneSpinControl.Value": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneSpinControl");
                        xamlMember = new XamlMember(this, "Value", "Object");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_278_PhoneSpinControl_Value;
                        xamlMember.Setter = set_278_PhoneSpinControl_Value;
                    }
                    break;

                case "Renvaren.Controls.PhoneSpinControl.IsNullable": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneSpinControl");
                        xamlMember = new XamlMember(this, "IsNullable", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_279_PhoneSpinControl_IsNullable;
                        xamlMember.Setter = set_279_PhoneSpinControl_IsNullable;
                    }
                    break;

                case "Renvaren.Controls.PhoneSpinControl.NullText": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneSpinControl");
                        xamlMember = new XamlMember(this, "NullText", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_280_PhoneSpinControl_NullText;
                        xamlMember.Setter = set_280_PhoneSpinControl_NullText;
                    }
                    break;

                case "Renvaren.Controls.PhoneSpinControl.TextAlignment": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneSpinControl");
                        xamlMember = new XamlMember(this, "TextAlignment", "Microsoft.UI.Xaml.TextAlignment");
                        xamlMember.Getter = get_281_PhoneSpinControl_TextAlignment;
                        xamlMember.Setter = set_281_PhoneSpinControl_TextAlignment;
                    }
                    break;

                case "Renvaren.Controls.PhoneSpinControl.InputScope": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneSpinControl");
                        xamlMember = new XamlMember(this, "InputScope", "Microsoft.UI.Xaml.Input.InputScope");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_282_PhoneSpinControl_InputScope;
                        xamlMember.Setter = set_282_PhoneSpinControl_InputScope;
                    }
                    break;

                case "Renvaren.Controls.PhoneSpinControl.FocusedBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneSpinControl");
                        xamlMember = new XamlMember(this, "FocusedBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_283_PhoneSpinControl_FocusedBackground;
                        xamlMember.Setter = set_283_PhoneSpinControl_FocusedBackground;
                    }
                    break;

                case "Renvaren.Controls.PhoneSpinControl.FocusedForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneSpinControl");
                        xamlMember = new XamlMember(this, "FocusedForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_284_PhoneSpinControl_FocusedForeground;
                        xamlMember.Setter = set_284_PhoneSpinControl_FocusedForeground;
                    }
                    break;

                case "Renvaren.Controls.PhoneSpinControl.FocusedBorderBrush": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneSpinControl");
                        xamlMember = new XamlMember(this, "FocusedBorderBrush", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_285_PhoneSpinControl_FocusedBorderBrush;
                        xamlMember.Setter = set_285_PhoneSpinControl_FocusedBorderBrush;
                    }
                    break;

                case "Renvaren.Controls.PhoneSpinControl.FocusedBorderThickness": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneSpinControl");
                        xamlMember = new XamlMember(this, "FocusedBorderThickness", "Microsoft.UI.Xaml.Thickness");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_286_PhoneSpinControl_FocusedBorderThickness;
                        xamlMember.Setter = set_286_PhoneSpinControl_FocusedBorderThickness;
                    }
                    break;

                case "Renvaren.Controls.PhoneSpinControl.DisabledBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneSpinControl");
                        xamlMember = new XamlMember(this, "DisabledBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_287_PhoneSpinControl_DisabledBackground;
                        xamlMember.Setter = set_287_PhoneSpinControl_DisabledBackground;
                    }
                    break;

                case "Renvaren.Controls.PhoneSpinControl.DisabledForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneSpinControl");
                        xamlMember = new XamlMember(this, "DisabledForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_288_PhoneSpinControl_DisabledForeground;
                        xamlMember.Setter = set_288_PhoneSpinControl_DisabledForeground;
                    }
                    break;

                case "Renvaren.Controls.PhoneSpinControl.DisabledBorderBrush": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneSpinControl");
                        xamlMember = new XamlMember(this, "DisabledBorderBrush", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_289_PhoneSpinControl_DisabledBorderBrush;
                        xamlMember.Setter = set_289_PhoneSpinControl_DisabledBorderBrush;
                    }
                    break;

                case "Renvaren.Controls.PhoneSpinControl.BorderCornerRadius": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneSpinControl");
                        xamlMember = new XamlMember(this, "BorderCornerRadius", "Microsoft.UI.Xaml.CornerRadius");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_290_PhoneSpinControl_BorderCornerRadius;
                        xamlMember.Setter = set_290_PhoneSpinControl_BorderCornerRadius;
                    }
                    break;

                case "Renvaren.Controls.PhoneSpinControl.ButtonWidth": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneSpinControl");
                        xamlMember = new XamlMember(this, "ButtonWidth", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_291_PhoneSpinControl_ButtonWidth;
                        xamlMember.Setter = set_291_PhoneSpinControl_ButtonWidth;
                    }
                    break;

                case "Renvaren.Controls.PhoneSpinControl.ButtonHeight": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneSpinControl");
                        xamlMember = new XamlMember(this, "ButtonHeight", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_292_PhoneSpinControl_ButtonHeight;
                        xamlMember.Setter = set_292_PhoneSpinControl_ButtonHeight;
                    }
                    break;

                case "Renvaren.Controls.PhoneSpinControl.IsUpDown": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneSpinControl");
                        xamlMember = new XamlMember(this, "IsUpDown", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_293_PhoneSpinControl_IsUpDown;
                        xamlMember.Setter = set_293_PhoneSpinControl_IsUpDown;
                    }
                    break;

                case "Renvaren.Controls.PhoneSpinControl.UpDownAlign": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneSpinControl");
                        xamlMember = new XamlMember(this, "UpDownAlign", "Renvaren.Controls.PhoneSpinControlUpDownAlign");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_294_PhoneSpinControl_UpDownAlign;
                        xamlMember.Setter = set_294_PhoneSpinControl_UpDownAlign;
                    }
                    break;

                case "Renvaren.Controls.PhoneSpinControl.Minimum": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneSpinControl");
                        xamlMember = new XamlMember(this, "Minimum", "System.Nullable`1<System.Decimal>");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_295_PhoneSpinControl_Minimum;
                        xamlMember.Setter = set_295_PhoneSpinControl_Minimum;
                    }
                    break;

                case "Renvaren.Controls.PhoneSpinControl.Maximum": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneSpinControl");
                        xamlMember = new XamlMember(this, "Maximum", "System.Nullable`1<System.Decimal>");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_296_PhoneSpinControl_Maximum;
                        xamlMember.Setter = set_296_PhoneSpinControl_Maximum;
                    }
                    break;

                case "Renvaren.Controls.PhoneSpinControl.DecimalPlaces": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneSpinControl");
                        xamlMember = new XamlMember(this, "DecimalPlaces", "Int32");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_297_PhoneSpinControl_DecimalPlaces;
                        xamlMember.Setter = set_297_PhoneSpinControl_DecimalPlaces;
                    }
                    break;

                case "Renvaren.Controls.PhoneSpinControl.FormatString": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneSpinControl");
                        xamlMember = new XamlMember(this, "FormatString", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_298_PhoneSpinControl_FormatString;
                        xamlMember.Setter = set_298_PhoneSpinControl_FormatString;
                    }
                    break;

                case "Renvaren.Controls.PhoneSpinControl.Increment": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneSpinControl");
                        xamlMember = new XamlMember(this, "Increment", "System.Decimal");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_299_PhoneSpinControl_Increment;
                        xamlMember.Setter = set_299_PhoneSpinControl_Increment;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.InnerUltimateList.ItemSource": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.InnerUltimateList");
                        xamlMember = new XamlMember(this, "ItemSource", "Object");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_300_InnerUltimateList_ItemSource;
                        xamlMember.Setter = set_300_InnerUltimateList_ItemSource;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AdvancedListEx.HorizontalSwipeGesture": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AdvancedListEx");
                        xamlMember = new XamlMember(this, "HorizontalSwipeGesture", "System.Action`1<Boolean>");
                        xamlMember.Getter = get_301_AdvancedListEx_HorizontalSwipeGesture;
                        xamlMember.Setter = set_301_AdvancedListEx_HorizontalSwipeGesture;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AdvancedListEx.CellClick": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AdvancedListEx");
                        xamlMember = new XamlMember(this, "CellClick", "System.Func`3<Renvaren.UI.WindowsRT.AdvancedListExItem, Int32, Boolean>");
                        xamlMember.Getter = get_302_AdvancedListEx_CellClick;
                        xamlMember.Setter = set_302_AdvancedListEx_CellClick;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AdvancedListEx.Templates": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AdvancedListEx");
                        xamlMember = new XamlMember(this, "Templates", "System.Collections.Generic.IList`1<Renvaren.UI.WindowsRT.RowTemplate>");
                        xamlMember.Getter = get_303_AdvancedListEx_Templates;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RowTemplate.CellTemplates": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RowTemplate");
                        xamlMember = new XamlMember(this, "CellTemplates", "System.Collections.Generic.List`1<Renvaren.UI.WindowsRT.Cell>");
                        xamlMember.Getter = get_304_RowTemplate_CellTemplates;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.Cell.Kind": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.Cell");
                        xamlMember = new XamlMember(this, "Kind", "Renvaren.UI.ListCellKind");
                        xamlMember.Getter = get_305_Cell_Kind;
                        xamlMember.Setter = set_305_Cell_Kind;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.Cell.IsEditable": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.Cell");
                        xamlMember = new XamlMember(this, "IsEditable", "Boolean");
                        xamlMember.Getter = get_306_Cell_IsEditable;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.Cell.IsClickable": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.Cell");
                        xamlMember = new XamlMember(this, "IsClickable", "Boolean");
                        xamlMember.Getter = get_307_Cell_IsClickable;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.Cell.BackgroundStyle": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.Cell");
                        xamlMember = new XamlMember(this, "BackgroundStyle", "Renvaren.UI.ListCellBackgroundStyle");
                        xamlMember.Getter = get_308_Cell_BackgroundStyle;
                        xamlMember.Setter = set_308_Cell_BackgroundStyle;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.Cell.Row": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.Cell");
                        xamlMember = new XamlMember(this, "Row", "Renvaren.UI.WindowsRT.RowTemplate");
                        xamlMember.Getter = get_309_Cell_Row;
                        xamlMember.Setter = set_309_Cell_Row;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.Cell.Name": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.Cell");
                        xamlMember = new XamlMember(this, "Name", "String");
                        xamlMember.Getter = get_310_Cell_Name;
                        xamlMember.Setter = set_310_Cell_Name;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.Cell.FormatString": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.Cell");
                        xamlMember = new XamlMember(this, "FormatString", "String");
                        xamlMember.Getter = get_311_Cell_FormatString;
                        xamlMember.Setter = set_311_Cell_FormatString;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.Cell.CellSource": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.Cell");
                        xamlMember = new XamlMember(this, "CellSource", "Renvaren.UI.WindowsRT.ListCellSource");
                        xamlMember.Getter = get_312_Cell_CellSource;
                        xamlMember.Setter = set_312_Cell_CellSource;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.Cell.SelectedText": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.Cell");
                        xamlMember = new XamlMember(this, "SelectedText", "String");
                        xamlMember.Getter = get_313_Cell_SelectedText;
                        xamlMember.Setter = set_313_Cell_SelectedText;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.Cell.Binding": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.Cell");
                        xamlMember = new XamlMember(this, "Binding", "Object");
                        xamlMember.Getter = get_314_Cell_Binding;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.Cell.Background": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.Cell");
                        xamlMember = new XamlMember(this, "Background", "Int32");
                        xamlMember.Getter = get_315_Cell_Background;
                        xamlMember.Setter = set_315_Cell_Background;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.Cell.Foreground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.Cell");
                        xamlMember = new XamlMember(this, "Foreground", "Int32");
                        xamlMember.Getter = get_316_Cell_Foreground;
                        xamlMember.Setter = set_316_Cell_Foreground;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.Cell.Bounds": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.Cell");
                        xamlMember = new XamlMember(this, "Bounds", "Windows.Foundation.Rect");
                        xamlMember.Getter = get_317_Cell_Bounds;
                        xamlMember.Setter = set_317_Cell_Bounds;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.Cell.LayoutFrame": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.Cell");
                        xamlMember = new XamlMember(this, "LayoutFrame", "Renvaren.UI.ListCellLayout.Rect");
                        xamlMember.Getter = get_318_Cell_LayoutFrame;
                        xamlMember.Setter = set_318_Cell_LayoutFrame;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.Cell.AutoHeight": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.Cell");
                        xamlMember = new XamlMember(this, "AutoHeight", "Boolean");
                        xamlMember.Getter = get_319_Cell_AutoHeight;
                        xamlMember.Setter = set_319_Cell_AutoHeight;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.Cell.HorizontalAlignment": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.Cell");
                        xamlMember = new XamlMember(this, "HorizontalAlignment", "Renvaren.UI.ContentAlignment");
                        xamlMember.Getter = get_320_Cell_HorizontalAlignment;
                        xamlMember.Setter = set_320_Cell_HorizontalAlignment;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.Cell.VerticalAlignment": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.Cell");
                        xamlMember = new XamlMember(this, "VerticalAlignment", "Renvaren.UI.ContentAlignment");
                        xamlMember.Getter = get_321_Cell_VerticalAlignment;
                        xamlMember.Setter = set_321_Cell_VerticalAlignment;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.Cell.Anchor": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.Cell");
                        xamlMember = new XamlMember(this, "Anchor", "Renvaren.UI.ListCellAnchor");
                        xamlMember.Getter = get_322_Cell_Anchor;
                        xamlMember.Setter = set_322_Cell_Anchor;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RowTemplate.Background": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RowTemplate");
                        xamlMember = new XamlMember(this, "Background", "Int32");
                        xamlMember.Getter = get_323_RowTemplate_Background;
                        xamlMember.Setter = set_323_RowTemplate_Background;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RowTemplate.Height": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RowTemplate");
                        xamlMember = new XamlMember(this, "Height", "Int32");
                        xamlMember.Getter = get_324_RowTemplate_Height;
                        xamlMember.Setter = set_324_RowTemplate_Height;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RowTemplate.Width": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RowTemplate");
                        xamlMember = new XamlMember(this, "Width", "Int32");
                        xamlMember.Getter = get_325_RowTemplate_Width;
                        xamlMember.Setter = set_325_RowTemplate_Width;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RowTemplate.AutoHeight": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RowTemplate");
                        xamlMember = new XamlMember(this, "AutoHeight", "Boolean");
                        xamlMember.Getter = get_326_RowTemplate_AutoHeight;
                        xamlMember.Setter = set_326_RowTemplate_AutoHeight;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RowTemplate.IsSelected": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RowTemplate");
                        xamlMember = new XamlMember(this, "IsSelected", "Boolean");
                        xamlMember.Getter = get_327_RowTemplate_IsSelected;
                        xamlMember.Setter = set_327_RowTemplate_IsSelected;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RowTemplate.BackgroundColor": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RowTemplate");
                        xamlMember = new XamlMember(this, "BackgroundColor", "String");
                        xamlMember.Getter = get_328_RowTemplate_BackgroundColor;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RowTemplate.XamlText": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RowTemplate");
                        xamlMember = new XamlMember(this, "XamlText", "String");
                        xamlMember.Getter = get_329_RowTemplate_XamlText;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RowTemplate.IsHeaderTemplate": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RowTemplate");
                        xamlMember = new XamlMember(this, "IsHeaderTemplate", "Boolean");
                        xamlMember.Getter = get_330_RowTemplate_IsHeaderTemplate;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.RowTemplate.TemplateLoaded": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.RowTemplate");
                        xamlMember = new XamlMember(this, "TemplateLoaded", "Boolean");
                        xamlMember.Getter = get_331_RowTemplate_TemplateLoaded;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AdvancedListEx.TemplateIndex": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AdvancedListEx");
                        xamlMember = new XamlMember(this, "TemplateIndex", "Int32");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_332_AdvancedListEx_TemplateIndex;
                        xamlMember.Setter = set_332_AdvancedListEx_TemplateIndex;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AdvancedListEx.SelectedTemplateIndex": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AdvancedListEx");
                        xamlMember = new XamlMember(this, "SelectedTemplateIndex", "Int32");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_333_AdvancedListEx_SelectedTemplateIndex;
                        xamlMember.Setter = set_333_AdvancedListEx_SelectedTemplateIndex;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AdvancedListEx.SeparatorColor": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AdvancedListEx");
                        xamlMember = new XamlMember(this, "SeparatorColor", "Renvaren.UI.AppColor`1<Microsoft.UI.Xaml.Media.SolidColorBrush>");
                        xamlMember.Getter = get_334_AdvancedListEx_SeparatorColor;
                        xamlMember.Setter = set_334_AdvancedListEx_SeparatorColor;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AdvancedListEx.TemplateSelector": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AdvancedListEx");
                        xamlMember = new XamlMember(this, "TemplateSelector", "System.Func`4<Object, Boolean, System.Collections.Generic.IList`1<Renvaren.UI.ListViewCell>, Int32>");
                        xamlMember.Getter = get_335_AdvancedListEx_TemplateSelector;
                        xamlMember.Setter = set_335_AdvancedListEx_TemplateSelector;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.UltimateList.UltimateList.Background": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.UltimateList.UltimateList");
                        xamlMember = new XamlMember(this, "Background", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_336_UltimateList_Background;
                        xamlMember.Setter = set_336_UltimateList_Background;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.UltimateList.UltimateList.SelectedIndex": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.UltimateList.UltimateList");
                        xamlMember = new XamlMember(this, "SelectedIndex", "Int32");
                        xamlMember.Getter = get_337_UltimateList_SelectedIndex;
                        xamlMember.Setter = set_337_UltimateList_SelectedIndex;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.UltimateList.UltimateList.SelectedItem": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.UltimateList.UltimateList");
                        xamlMember = new XamlMember(this, "SelectedItem", "Object");
                        xamlMember.Getter = get_338_UltimateList_SelectedItem;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.UltimateList.UltimateList.Items": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.UltimateList.UltimateList");
                        xamlMember = new XamlMember(this, "Items", "System.Collections.IList");
                        xamlMember.Getter = get_339_UltimateList_Items;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.UltimateList.UltimateList.ScrollOffset": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.UltimateList.UltimateList");
                        xamlMember = new XamlMember(this, "ScrollOffset", "Double");
                        xamlMember.Getter = get_340_UltimateList_ScrollOffset;
                        xamlMember.Setter = set_340_UltimateList_ScrollOffset;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.UltimateList.UltimateList.ScrollPage": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.UltimateList.UltimateList");
                        xamlMember = new XamlMember(this, "ScrollPage", "Double");
                        xamlMember.Getter = get_341_UltimateList_ScrollPage;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.UltimateList.UltimateList.ItemTemplate": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.UltimateList.UltimateList");
                        xamlMember = new XamlMember(this, "ItemTemplate", "Microsoft.UI.Xaml.DataTemplate");
                        xamlMember.Getter = get_342_UltimateList_ItemTemplate;
                        xamlMember.Setter = set_342_UltimateList_ItemTemplate;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.UltimateList.UltimateList.DataSource": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.UltimateList.UltimateList");
                        xamlMember = new XamlMember(this, "DataSource", "System.Collections.IList");
                        xamlMember.Getter = get_343_UltimateList_DataSource;
                        xamlMember.Setter = set_343_UltimateList_DataSource;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.UltimateList.UltimateList.IsVertical": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.UltimateList.UltimateList");
                        xamlMember = new XamlMember(this, "IsVertical", "Boolean");
                        xamlMember.Getter = get_344_UltimateList_IsVertical;
                        xamlMember.Setter = set_344_UltimateList_IsVertical;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.UltimateList.UltimateList.IsHorizontalScrollEnabled": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.UltimateList.UltimateList");
                        xamlMember = new XamlMember(this, "IsHorizontalScrollEnabled", "Boolean");
                        xamlMember.Getter = get_345_UltimateList_IsHorizontalScrollEnabled;
                        xamlMember.Setter = set_345_UltimateList_IsHorizontalScrollEnabled;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.UltimateList.UltimateList.MaxColumns": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.UltimateList.UltimateList");
                        xamlMember = new XamlMember(this, "MaxColumns", "Int32");
                        xamlMember.Getter = get_346_UltimateList_MaxColumns;
                        xamlMember.Setter = set_346_UltimateList_MaxColumns;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.UltimateList.UltimateList.MaxRows": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.UltimateList.UltimateList");
                        xamlMember = new XamlMember(this, "MaxRows", "Int32");
                        xamlMember.Getter = get_347_UltimateList_MaxRows;
                        xamlMember.Setter = set_347_UltimateList_MaxRows;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.UltimateList.UltimateList.ShrinkToFit": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.UltimateList.UltimateList");
                        xamlMember = new XamlMember(this, "ShrinkToFit", "Boolean");
                        xamlMember.Getter = get_348_UltimateList_ShrinkToFit;
                        xamlMember.Setter = set_348_UltimateList_ShrinkToFit;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.UltimateList.UltimateList.HeaderPosition": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.UltimateList.UltimateList");
                        xamlMember = new XamlMember(this, "HeaderPosition", "Double");
                        xamlMember.Getter = get_349_UltimateList_HeaderPosition;
                        xamlMember.Setter = set_349_UltimateList_HeaderPosition;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.UltimateList.UltimateList.HeaderHeight": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.UltimateList.UltimateList");
                        xamlMember = new XamlMember(this, "HeaderHeight", "Double");
                        xamlMember.Getter = get_350_UltimateList_HeaderHeight;
                        xamlMember.Setter = set_350_UltimateList_HeaderHeight;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.UltimateList.UltimateList.HeaderOffset": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.UltimateList.UltimateList");
                        xamlMember = new XamlMember(this, "HeaderOffset", "Double");
                        xamlMember.Getter = get_351_UltimateList_HeaderOffset;
                        xamlMember.Setter = set_351_UltimateList_HeaderOffset;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemImage.ImageActions": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemImage");
                        xamlMember = new XamlMember(this, "ImageActions", "Int32");
                        xamlMember.Getter = get_352_DetailItemImage_ImageActions;
                        xamlMember.Setter = set_352_DetailItemImage_ImageActions;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemImage.ImageQuery": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemImage");
                        xamlMember = new XamlMember(this, "ImageQuery", "String");
                        xamlMember.Getter = get_353_DetailItemImage_ImageQuery;
                        xamlMember.Setter = set_353_DetailItemImage_ImageQuery;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.DetailItemImage.HandleDisabledImage": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.DetailItemImage");
                        xamlMember = new XamlMember(this, "HandleDisabledImage", "Boolean");
                        xamlMember.Getter = get_354_DetailItemImage_HandleDisabledImage;
                        xamlMember.Setter = set_354_DetailItemImage_HandleDisabledImage;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.ImageContainer.AccesibilityLabel": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.ImageContainer");
                        xamlMember = new XamlMember(this, "AccesibilityLabel", "String");
                        xamlMember.Getter = get_355_ImageContainer_AccesibilityLabel;
                        xamlMember.Setter = set_355_ImageContainer_AccesibilityLabel;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.ImageContainer.Colorize": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.ImageContainer");
                        xamlMember = new XamlMember(this, "Colorize", "Int32");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_356_ImageContainer_Colorize;
                        xamlMember.Setter = set_356_ImageContainer_Colorize;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.ImageContainer.Folder": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.ImageContainer");
                        xamlMember = new XamlMember(this, "Folder", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_357_ImageContainer_Folder;
                        xamlMember.Setter = set_357_ImageContainer_Folder;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.ImageContainer.ImageQuery": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.ImageContainer");
                        xamlMember = new XamlMember(this, "ImageQuery", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_358_ImageContainer_ImageQuery;
                        xamlMember.Setter = set_358_ImageContainer_ImageQuery;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.ImageContainer.FormatString": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.ImageContainer");
                        xamlMember = new XamlMember(this, "FormatString", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_359_ImageContainer_FormatString;
                        xamlMember.Setter = set_359_ImageContainer_FormatString;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.ImageContainer.Source": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.ImageContainer");
                        xamlMember = new XamlMember(this, "Source", "Object");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_360_ImageContainer_Source;
                        xamlMember.Setter = set_360_ImageContainer_Source;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.ImageContainer.Stretch": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.ImageContainer");
                        xamlMember = new XamlMember(this, "Stretch", "Microsoft.UI.Xaml.Media.Stretch");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_361_ImageContainer_Stretch;
                        xamlMember.Setter = set_361_ImageContainer_Stretch;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.ImageContainer.BorderCornerRadius": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.ImageContainer");
                        xamlMember = new XamlMember(this, "BorderCornerRadius", "Microsoft.UI.Xaml.CornerRadius");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_362_ImageContainer_BorderCornerRadius;
                        xamlMember.Setter = set_362_ImageContainer_BorderCornerRadius;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.AdvancedListExItem.List": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.AdvancedListExItem");
                        xamlMember = new XamlMember(this, "List", "Renvaren.UI.WindowsRT.AdvancedListEx");
                        xamlMember.Getter = get_363_AdvancedListExItem_List;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.UI.WindowsRT.TextBoxEx.FocusedBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.TextBoxEx");
                        xamlMember = new XamlMember(this, "FocusedBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_364_TextBoxEx_FocusedBackground;
                        xamlMember.Setter = set_364_TextBoxEx_FocusedBackground;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.TextBoxEx.FocusedForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.TextBoxEx");
                        xamlMember = new XamlMember(this, "FocusedForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_365_TextBoxEx_FocusedForeground;
                        xamlMember.Setter = set_365_TextBoxEx_FocusedForeground;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.TextBoxEx.FocusedBorderBrush": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.TextBoxEx");
                        xamlMember = new XamlMember(this, "FocusedBorderBrush", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_366_TextBoxEx_FocusedBorderBrush;
                        xamlMember.Setter = set_366_TextBoxEx_FocusedBorderBrush;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.TextBoxEx.DisabledBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.TextBoxEx");
                        xamlMember = new XamlMember(this, "DisabledBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_367_TextBoxEx_DisabledBackground;
                        xamlMember.Setter = set_367_TextBoxEx_DisabledBackground;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.TextBoxEx.DisabledForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.TextBoxEx");
                        xamlMember = new XamlMember(this, "DisabledForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_368_TextBoxEx_DisabledForeground;
                        xamlMember.Setter = set_368_TextBoxEx_DisabledForeground;
                    }
                    break;

                case "Renvaren.UI.WindowsRT.TextBoxEx.DisabledBorderBrush": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.UI.WindowsRT.TextBoxEx");
                        xamlMember = new XamlMember(this, "DisabledBorderBrush", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_369_TextBoxEx_DisabledBorderBrush;
                        xamlMember.Setter = set_369_TextBoxEx_DisabledBorderBrush;
                    }
                    break;

                case "Renvaren.Controls.DurationCombo.Value": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DurationCombo");
                        xamlMember = new XamlMember(this, "Value", "TimeSpan");
                        xamlMember.Setter = set_370_DurationCombo_Value;
                    }
                    break;

                case "Renvaren.Controls.DurationCombo.NoneButtonImage": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DurationCombo");
                        xamlMember = new XamlMember(this, "NoneButtonImage", "Microsoft.UI.Xaml.Media.ImageSource");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_371_DurationCombo_NoneButtonImage;
                        xamlMember.Setter = set_371_DurationCombo_NoneButtonImage;
                    }
                    break;

                case "Renvaren.Controls.DurationCombo.DoneButtonImage": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DurationCombo");
                        xamlMember = new XamlMember(this, "DoneButtonImage", "Microsoft.UI.Xaml.Media.ImageSource");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_372_DurationCombo_DoneButtonImage;
                        xamlMember.Setter = set_372_DurationCombo_DoneButtonImage;
                    }
                    break;

                case "Renvaren.Controls.PhoneCheckBox.EditorAlignment": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneCheckBox");
                        xamlMember = new XamlMember(this, "EditorAlignment", "Microsoft.UI.Xaml.HorizontalAlignment");
                        xamlMember.Getter = get_373_PhoneCheckBox_EditorAlignment;
                        xamlMember.Setter = set_373_PhoneCheckBox_EditorAlignment;
                    }
                    break;

                case "Renvaren.Controls.PhoneCheckBox.TrueText": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneCheckBox");
                        xamlMember = new XamlMember(this, "TrueText", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_374_PhoneCheckBox_TrueText;
                        xamlMember.Setter = set_374_PhoneCheckBox_TrueText;
                    }
                    break;

                case "Renvaren.Controls.PhoneCheckBox.FalseText": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneCheckBox");
                        xamlMember = new XamlMember(this, "FalseText", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_375_PhoneCheckBox_FalseText;
                        xamlMember.Setter = set_375_PhoneCheckBox_FalseText;
                    }
                    break;

                case "Renvaren.Controls.PhoneCheckBox.IndeterminateText": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneCheckBox");
                        xamlMember = new XamlMember(this, "IndeterminateText", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_376_PhoneCheckBox_IndeterminateText;
                        xamlMember.Setter = set_376_PhoneCheckBox_IndeterminateText;
                    }
                    break;

                case "Renvaren.Controls.PhoneCheckBox.BoolText": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneCheckBox");
                        xamlMember = new XamlMember(this, "BoolText", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_377_PhoneCheckBox_BoolText;
                        xamlMember.Setter = set_377_PhoneCheckBox_BoolText;
                    }
                    break;

                case "Renvaren.Controls.PhoneCheckBox.BorderCornerRadius": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneCheckBox");
                        xamlMember = new XamlMember(this, "BorderCornerRadius", "Microsoft.UI.Xaml.CornerRadius");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_378_PhoneCheckBox_BorderCornerRadius;
                        xamlMember.Setter = set_378_PhoneCheckBox_BorderCornerRadius;
                    }
                    break;

                case "Renvaren.Controls.PhoneCheckBox.EditorBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneCheckBox");
                        xamlMember = new XamlMember(this, "EditorBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_379_PhoneCheckBox_EditorBackground;
                        xamlMember.Setter = set_379_PhoneCheckBox_EditorBackground;
                    }
                    break;

                case "Renvaren.Controls.PhoneCheckBox.SwitchForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneCheckBox");
                        xamlMember = new XamlMember(this, "SwitchForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_380_PhoneCheckBox_SwitchForeground;
                        xamlMember.Setter = set_380_PhoneCheckBox_SwitchForeground;
                    }
                    break;

                case "Renvaren.Controls.PhoneCheckBox.DisabledForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneCheckBox");
                        xamlMember = new XamlMember(this, "DisabledForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_381_PhoneCheckBox_DisabledForeground;
                        xamlMember.Setter = set_381_PhoneCheckBox_DisabledForeground;
                    }
                    break;

                case "Renvaren.Controls.PhoneCheckBox.CheckedBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneCheckBox");
                        xamlMember = new XamlMember(this, "CheckedBackground", "Renvaren.UI.AppColor`1<Microsoft.UI.Xaml.Media.SolidColorBrush>");
                        xamlMember.Getter = get_382_PhoneCheckBox_CheckedBackground;
                        xamlMember.Setter = set_382_PhoneCheckBox_CheckedBackground;
                    }
                    break;

                case "Renvaren.Controls.PhoneCheckBox.ImageBasePath": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneCheckBox");
                        xamlMember = new XamlMember(this, "ImageBasePath", "String");
                        xamlMember.Getter = get_383_PhoneCheckBox_ImageBasePath;
                        xamlMember.Setter = set_383_PhoneCheckBox_ImageBasePath;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextBox.TextBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextBox");
                        xamlMember = new XamlMember(this, "TextBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_384_PhoneTextBox_TextBackground;
                        xamlMember.Setter = set_384_PhoneTextBox_TextBackground;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextBox.TextForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextBox");
                        xamlMember = new XamlMember(this, "TextForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_385_PhoneTextBox_TextForeground;
                        xamlMember.Setter = set_385_PhoneTextBox_TextForeground;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextBox.TextBorderBrush": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextBox");
                        xamlMember = new XamlMember(this, "TextBorderBrush", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_386_PhoneTextBox_TextBorderBrush;
                        xamlMember.Setter = set_386_PhoneTextBox_TextBorderBrush;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextBox.BorderCornerRadius": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextBox");
                        xamlMember = new XamlMember(this, "BorderCornerRadius", "Microsoft.UI.Xaml.CornerRadius");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_387_PhoneTextBox_BorderCornerRadius;
                        xamlMember.Setter = set_387_PhoneTextBox_BorderCornerRadius;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextBox.DisabledForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextBox");
                        xamlMember = new XamlMember(this, "DisabledForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_388_PhoneTextBox_DisabledForeground;
                        xamlMember.Setter = set_388_PhoneTextBox_DisabledForeground;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextBox.DisabledBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextBox");
                        xamlMember = new XamlMember(this, "DisabledBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_389_PhoneTextBox_DisabledBackground;
                        xamlMember.Setter = set_389_PhoneTextBox_DisabledBackground;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextBox.DisabledBorderBrush": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextBox");
                        xamlMember = new XamlMember(this, "DisabledBorderBrush", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_390_PhoneTextBox_DisabledBorderBrush;
                        xamlMember.Setter = set_390_PhoneTextBox_DisabledBorderBrush;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextBox.FocusedBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextBox");
                        xamlMember = new XamlMember(this, "FocusedBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_391_PhoneTextBox_FocusedBackground;
                        xamlMember.Setter = set_391_PhoneTextBox_FocusedBackground;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextBox.FocusedForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextBox");
                        xamlMember = new XamlMember(this, "FocusedForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_392_PhoneTextBox_FocusedForeground;
                        xamlMember.Setter = set_392_PhoneTextBox_FocusedForeground;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextBox.FocusedBorderBrush": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextBox");
                        xamlMember = new XamlMember(this, "FocusedBorderBrush", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_393_PhoneTextBox_FocusedBorderBrush;
                        xamlMember.Setter = set_393_PhoneTextBox_FocusedBorderBrush;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextBox.FocusedBorderThickness": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextBox");
                        xamlMember = new XamlMember(this, "FocusedBorderThickness", "Microsoft.UI.Xaml.Thickness");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_394_PhoneTextBox_FocusedBorderThickness;
                        xamlMember.Setter = set_394_PhoneTextBox_FocusedBorderThickness;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextBox.IsReadOnly": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextBox");
                        xamlMember = new XamlMember(this, "IsReadOnly", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_395_PhoneTextBox_IsReadOnly;
                        xamlMember.Setter = set_395_PhoneTextBox_IsReadOnly;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextBox.ShowClearButton": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextBox");
                        xamlMember = new XamlMember(this, "ShowClearButton", "Boolean");
                        xamlMember.Getter = get_396_PhoneTextBox_ShowClearButton;
                        xamlMember.Setter = set_396_PhoneTextBox_ShowClearButton;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextBox.State": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextBox");
                        xamlMember = new XamlMember(this, "State", "Renvaren.Controls.PhoneTextState");
                        xamlMember.Getter = get_397_PhoneTextBox_State;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.Controls.PhoneTextBox.TextDecorations": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextBox");
                        xamlMember = new XamlMember(this, "TextDecorations", "Windows.UI.Text.TextDecorations");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_398_PhoneTextBox_TextDecorations;
                        xamlMember.Setter = set_398_PhoneTextBox_TextDecorations;
                    }
                    break;

                case "Renvaren.Controls.PhoneComboBox.State": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneComboBox");
                        xamlMember = new XamlMember(this, "State", "Renvaren.Controls.PhoneComboState");
                        xamlMember.Getter = get_399_PhoneComboBox_State;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Renvaren.Controls.PhoneComboBox.FocusedBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneComboBox");
                        xamlMember = new XamlMember(this, "FocusedBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_400_PhoneComboBox_FocusedBackground;
                        xamlMember.Setter = set_400_PhoneComboBox_FocusedBackground;
                    }
                    break;

                case "Renvaren.Controls.PhoneComboBox.FocusedForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneComboBox");
                        xamlMember = new XamlMember(this, "FocusedForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_401_PhoneComboBox_FocusedForeground;
                        xamlMember.Setter = set_401_PhoneComboBox_FocusedForeground;
                    }
                    break;

                case "Renvaren.Controls.PhoneComboBox.FocusedBorderBrush": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneComboBox");
                        xamlMember = new XamlMember(this, "FocusedBorderBrush", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_402_PhoneComboBox_FocusedBorderBrush;
                        xamlMember.Setter = set_402_PhoneComboBox_FocusedBorderBrush;
                    }
                    break;

                case "Renvaren.Controls.PhoneComboBox.FocusedBorderThickness": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneComboBox");
                        xamlMember = new XamlMember(this, "FocusedBorderThickness", "Microsoft.UI.Xaml.Thickness");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_403_PhoneComboBox_FocusedBorderThickness;
                        xamlMember.Setter = set_403_PhoneComboBox_FocusedBorderThickness;
                    }
                    break;

                case "Renvaren.Controls.PhoneComboBox.DisabledBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneComboBox");
                        xamlMember = new XamlMember(this, "DisabledBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_404_PhoneComboBox_DisabledBackground;
                        xamlMember.Setter = set_404_PhoneComboBox_DisabledBackground;
                    }
                    break;

                case "Renvaren.Controls.PhoneComboBox.DisabledForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneComboBox");
                        xamlMember = new XamlMember(this, "DisabledForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_405_PhoneComboBox_DisabledForeground;
                        xamlMember.Setter = set_405_PhoneComboBox_DisabledForeground;
                    }
                    break;

                case "Renvaren.Controls.PhoneComboBox.DisabledBorderBrush": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneComboBox");
                        xamlMember = new XamlMember(this, "DisabledBorderBrush", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_406_PhoneComboBox_DisabledBorderBrush;
                        xamlMember.Setter = set_406_PhoneComboBox_DisabledBorderBrush;
                    }
                    break;

                case "Renvaren.Controls.PhoneComboBox.BorderCornerRadius": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneComboBox");
                        xamlMember = new XamlMember(this, "BorderCornerRadius", "Microsoft.UI.Xaml.CornerRadius");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_407_PhoneComboBox_BorderCornerRadius;
                        xamlMember.Setter = set_407_PhoneComboBox_BorderCornerRadius;
                    }
                    break;

                case "Renvaren.Controls.PhoneComboBox.ImageAlignment": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneComboBox");
                        xamlMember = new XamlMember(this, "ImageAlignment", "Renvaren.UI.ComboBoxImageAlignment");
                        xamlMember.Getter = get_408_PhoneComboBox_ImageAlignment;
                        xamlMember.Setter = set_408_PhoneComboBox_ImageAlignment;
                    }
                    break;

                case "Renvaren.Controls.PhoneComboBox.ContentHorizontalAlignment": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneComboBox");
                        xamlMember = new XamlMember(this, "ContentHorizontalAlignment", "Renvaren.UI.ContentAlignment");
                        xamlMember.Getter = get_409_PhoneComboBox_ContentHorizontalAlignment;
                        xamlMember.Setter = set_409_PhoneComboBox_ContentHorizontalAlignment;
                    }
                    break;

                case "Renvaren.Controls.PhoneComboBox.ValueMemberPath": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneComboBox");
                        xamlMember = new XamlMember(this, "ValueMemberPath", "String");
                        xamlMember.Getter = get_410_PhoneComboBox_ValueMemberPath;
                        xamlMember.Setter = set_410_PhoneComboBox_ValueMemberPath;
                    }
                    break;

                case "Renvaren.Controls.PhoneComboBox.SelectedForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneComboBox");
                        xamlMember = new XamlMember(this, "SelectedForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.Getter = get_411_PhoneComboBox_SelectedForeground;
                        xamlMember.Setter = set_411_PhoneComboBox_SelectedForeground;
                    }
                    break;

                case "Renvaren.Controls.PhoneComboBox.SelectedBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneComboBox");
                        xamlMember = new XamlMember(this, "SelectedBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.Getter = get_412_PhoneComboBox_SelectedBackground;
                        xamlMember.Setter = set_412_PhoneComboBox_SelectedBackground;
                    }
                    break;

                case "Renvaren.Controls.PhoneComboBox.SelectedFocusedBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneComboBox");
                        xamlMember = new XamlMember(this, "SelectedFocusedBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.Getter = get_413_PhoneComboBox_SelectedFocusedBackground;
                        xamlMember.Setter = set_413_PhoneComboBox_SelectedFocusedBackground;
                    }
                    break;

                case "Renvaren.Controls.PhoneComboBox.ImageBasePath": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneComboBox");
                        xamlMember = new XamlMember(this, "ImageBasePath", "String");
                        xamlMember.Getter = get_414_PhoneComboBox_ImageBasePath;
                        xamlMember.Setter = set_414_PhoneComboBox_ImageBasePath;
                    }
                    break;

                case "Renvaren.Controls.PhoneComboBox.ItemFontWeight": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneComboBox");
                        xamlMember = new XamlMember(this, "ItemFontWeight", "Windows.UI.Text.FontWeight");
                        xamlMember.Getter = get_415_PhoneComboBox_ItemFontWeight;
                        xamlMember.Setter = set_415_PhoneComboBox_ItemFontWeight;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextControl.Text": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextControl");
                        xamlMember = new XamlMember(this, "Text", "Object");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_416_PhoneTextControl_Text;
                        xamlMember.Setter = set_416_PhoneTextControl_Text;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextControl.TextWrapping": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextControl");
                        xamlMember = new XamlMember(this, "TextWrapping", "Microsoft.UI.Xaml.TextWrapping");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_417_PhoneTextControl_TextWrapping;
                        xamlMember.Setter = set_417_PhoneTextControl_TextWrapping;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextControl.TextTrimming": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextControl");
                        xamlMember = new XamlMember(this, "TextTrimming", "Microsoft.UI.Xaml.TextTrimming");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_418_PhoneTextControl_TextTrimming;
                        xamlMember.Setter = set_418_PhoneTextControl_TextTrimming;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextControl.FormatString": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextControl");
                        xamlMember = new XamlMember(this, "FormatString", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_419_PhoneTextControl_FormatString;
                        xamlMember.Setter = set_419_PhoneTextControl_FormatString;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextControl.NullText": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextControl");
                        xamlMember = new XamlMember(this, "NullText", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_420_PhoneTextControl_NullText;
                        xamlMember.Setter = set_420_PhoneTextControl_NullText;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextControl.FormattedText": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextControl");
                        xamlMember = new XamlMember(this, "FormattedText", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_421_PhoneTextControl_FormattedText;
                        xamlMember.Setter = set_421_PhoneTextControl_FormattedText;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextControl.DisabledBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextControl");
                        xamlMember = new XamlMember(this, "DisabledBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_422_PhoneTextControl_DisabledBackground;
                        xamlMember.Setter = set_422_PhoneTextControl_DisabledBackground;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextControl.Background": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextControl");
                        xamlMember = new XamlMember(this, "Background", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_423_PhoneTextControl_Background;
                        xamlMember.Setter = set_423_PhoneTextControl_Background;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextControl.DisabledForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextControl");
                        xamlMember = new XamlMember(this, "DisabledForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_424_PhoneTextControl_DisabledForeground;
                        xamlMember.Setter = set_424_PhoneTextControl_DisabledForeground;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextControl.DisabledBorderBrush": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextControl");
                        xamlMember = new XamlMember(this, "DisabledBorderBrush", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_425_PhoneTextControl_DisabledBorderBrush;
                        xamlMember.Setter = set_425_PhoneTextControl_DisabledBorderBrush;
                    }
                    break;

                case "Renvaren.Controls.PhoneTextControl.TextDecorations": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhoneTextControl");
                        xamlMember = new XamlMember(this, "TextDecorations", "Windows.UI.Text.TextDecorations");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_426_PhoneTextControl_TextDecorations;
                        xamlMember.Setter = set_426_PhoneTextControl_TextDecorations;
                    }
                    break;

                case "Renvaren.Controls.PhonePasswordBox.CaretBrush": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhonePasswordBox");
                        xamlMember = new XamlMember(this, "CaretBrush", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_427_PhonePasswordBox_CaretBrush;
                        xamlMember.Setter = set_427_PhonePasswordBox_CaretBrush;
                    }
                    break;

                case "Renvaren.Controls.PhonePasswordBox.MaxLength": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhonePasswordBox");
                        xamlMember = new XamlMember(this, "MaxLength", "Int32");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_428_PhonePasswordBox_MaxLength;
                        xamlMember.Setter = set_428_PhonePasswordBox_MaxLength;
                    }
                    break;

                case "Renvaren.Controls.PhonePasswordBox.Password": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhonePasswordBox");
                        xamlMember = new XamlMember(this, "Password", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_429_PhonePasswordBox_Password;
                        xamlMember.Setter = set_429_PhonePasswordBox_Password;
                    }
                    break;

                case "Renvaren.Controls.PhonePasswordBox.PasswordChar": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhonePasswordBox");
                        xamlMember = new XamlMember(this, "PasswordChar", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_430_PhonePasswordBox_PasswordChar;
                        xamlMember.Setter = set_430_PhonePasswordBox_PasswordChar;
                    }
                    break;

                case "Renvaren.Controls.PhonePasswordBox.SelectionBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhonePasswordBox");
                        xamlMember = new XamlMember(this, "SelectionBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_431_PhonePasswordBox_SelectionBackground;
                        xamlMember.Setter = set_431_PhonePasswordBox_SelectionBackground;
                    }
                    break;

                case "Renvaren.Controls.PhonePasswordBox.SelectionForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhonePasswordBox");
                        xamlMember = new XamlMember(this, "SelectionForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_432_PhonePasswordBox_SelectionForeground;
                        xamlMember.Setter = set_432_PhonePasswordBox_SelectionForeground;
                    }
                    break;

                case "Renvaren.Controls.PhonePasswordBox.FocusedBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhonePasswordBox");
                        xamlMember = new XamlMember(this, "FocusedBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_433_PhonePasswordBox_FocusedBackground;
                        xamlMember.Setter = set_433_PhonePasswordBox_FocusedBackground;
                    }
                    break;

                case "Renvaren.Controls.PhonePasswordBox.FocusedForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhonePasswordBox");
                        xamlMember = new XamlMember(this, "FocusedForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_434_PhonePasswordBox_FocusedForeground;
                        xamlMember.Setter = set_434_PhonePasswordBox_FocusedForeground;
                    }
                    break;

                case "Renvaren.Controls.PhonePasswordBox.FocusedBorderBrush": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhonePasswordBox");
                        xamlMember = new XamlMember(this, "FocusedBorderBrush", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_435_PhonePasswordBox_FocusedBorderBrush;
                        xamlMember.Setter = set_435_PhonePasswordBox_FocusedBorderBrush;
                    }
                    break;

                case "Renvaren.Controls.PhonePasswordBox.FocusedBorderThickness": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhonePasswordBox");
                        xamlMember = new XamlMember(this, "FocusedBorderThickness", "Microsoft.UI.Xaml.Thickness");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_436_PhonePasswordBox_FocusedBorderThickness;
                        xamlMember.Setter = set_436_PhonePasswordBox_FocusedBorderThickness;
                    }
                    break;

                case "Renvaren.Controls.PhonePasswordBox.DisabledBackground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhonePasswordBox");
                        xamlMember = new XamlMember(this, "DisabledBackground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_437_PhonePasswordBox_DisabledBackground;
                        xamlMember.Setter = set_437_PhonePasswordBox_DisabledBackground;
                    }
                    break;

                case "Renvaren.Controls.PhonePasswordBox.DisabledForeground": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhonePasswordBox");
                        xamlMember = new XamlMember(this, "DisabledForeground", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_438_PhonePasswordBox_DisabledForeground;
                        xamlMember.Setter = set_438_PhonePasswordBox_DisabledForeground;
                    }
                    break;

                case "Renvaren.Controls.PhonePasswordBox.DisabledBorderBrush": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhonePasswordBox");
                        xamlMember = new XamlMember(this, "DisabledBorderBrush", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_439_PhonePasswordBox_DisabledBorderBrush;
                        xamlMember.Setter = set_439_PhonePasswordBox_DisabledBorderBrush;
                    }
                    break;

                case "Renvaren.Controls.PhonePasswordBox.BorderCornerRadius": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.PhonePasswordBox");
                        xamlMember = new XamlMember(this, "BorderCornerRadius", "Microsoft.UI.Xaml.CornerRadius");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_440_PhonePasswordBox_BorderCornerRadius;
                        xamlMember.Setter = set_440_PhonePasswordBox_BorderCornerRadius;
                    }
                    break;

                case "Renvaren.Controls.TimeCombo.Value": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.TimeCombo");
                        xamlMember = new XamlMember(this, "Value", "System.DateTime");
                        xamlMember.Setter = set_441_TimeCombo_Value;
                    }
                    break;

                case "Renvaren.Controls.TimeCombo.NowButtonImage": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.TimeCombo");
                        xamlMember = new XamlMember(this, "NowButtonImage", "Microsoft.UI.Xaml.Media.ImageSource");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_442_TimeCombo_NowButtonImage;
                        xamlMember.Setter = set_442_TimeCombo_NowButtonImage;
                    }
                    break;

                case "Renvaren.Controls.TimeCombo.NoneButtonImage": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.TimeCombo");
                        xamlMember = new XamlMember(this, "NoneButtonImage", "Microsoft.UI.Xaml.Media.ImageSource");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_443_TimeCombo_NoneButtonImage;
                        xamlMember.Setter = set_443_TimeCombo_NoneButtonImage;
                    }
                    break;

                case "Renvaren.Controls.TimeCombo.DoneButtonImage": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.TimeCombo");
                        xamlMember = new XamlMember(this, "DoneButtonImage", "Microsoft.UI.Xaml.Media.ImageSource");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_444_TimeCombo_DoneButtonImage;
                        xamlMember.Setter = set_444_TimeCombo_DoneButtonImage;
                    }
                    break;

                case "Renvaren.Controls.DateCombo.Value": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DateCombo");
                        xamlMember = new XamlMember(this, "Value", "System.DateTime");
                        xamlMember.Setter = set_445_DateCombo_Value;
                    }
                    break;

                case "Renvaren.Controls.DateCombo.TodayButtonImage": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DateCombo");
                        xamlMember = new XamlMember(this, "TodayButtonImage", "Microsoft.UI.Xaml.Media.ImageSource");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_446_DateCombo_TodayButtonImage;
                        xamlMember.Setter = set_446_DateCombo_TodayButtonImage;
                    }
                    break;

                case "Renvaren.Controls.DateCombo.NoneButtonImage": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DateCombo");
                        xamlMember = new XamlMember(this, "NoneButtonImage", "Microsoft.UI.Xaml.Media.ImageSource");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_447_DateCombo_NoneButtonImage;
                        xamlMember.Setter = set_447_DateCombo_NoneButtonImage;
                    }
                    break;

                case "Renvaren.Controls.DateCombo.DoneButtonImage": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.DateCombo");
                        xamlMember = new XamlMember(this, "DoneButtonImage", "Microsoft.UI.Xaml.Media.ImageSource");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_448_DateCombo_DoneButtonImage;
                        xamlMember.Setter = set_448_DateCombo_DoneButtonImage;
                    }
                    break;

                case "Renvaren.Controls.Toolkit.LoopingSelector.DataSource": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.Toolkit.LoopingSelector");
                        xamlMember = new XamlMember(this, "DataSource", "Renvaren.Controls.Toolkit.ILoopingSelectorDataSource");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_449_LoopingSelector_DataSource;
                        xamlMember.Setter = set_449_LoopingSelector_DataSource;
                    }
                    break;

                case "Renvaren.Controls.Toolkit.LoopingSelector.ItemTemplate": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.Toolkit.LoopingSelector");
                        xamlMember = new XamlMember(this, "ItemTemplate", "Microsoft.UI.Xaml.DataTemplate");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_450_LoopingSelector_ItemTemplate;
                        xamlMember.Setter = set_450_LoopingSelector_ItemTemplate;
                    }
                    break;

                case "Renvaren.Controls.Toolkit.LoopingSelector.ItemSize": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.Toolkit.LoopingSelector");
                        xamlMember = new XamlMember(this, "ItemSize", "Windows.Foundation.Size");
                        xamlMember.Getter = get_451_LoopingSelector_ItemSize;
                        xamlMember.Setter = set_451_LoopingSelector_ItemSize;
                    }
                    break;

                case "Renvaren.Controls.Toolkit.LoopingSelector.ItemMargin": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.Toolkit.LoopingSelector");
                        xamlMember = new XamlMember(this, "ItemMargin", "Microsoft.UI.Xaml.Thickness");
                        xamlMember.Getter = get_452_LoopingSelector_ItemMargin;
                        xamlMember.Setter = set_452_LoopingSelector_ItemMargin;
                    }
                    break;

                case "Renvaren.Controls.Toolkit.LoopingSelector.IsExpanded": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Renvaren.Controls.Toolkit.LoopingSelector");
                        xamlMember = new XamlMember(this, "IsExpanded", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_453_LoopingSelector_IsExpanded;
                        xamlMember.Setter = set_453_LoopingSelector_IsExpanded;
                    }
                    break;

                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Children": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                        xamlMember = new XamlMember(this, "Children", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>");
                        xamlMember.Getter = get_454_TreeViewNode_Children;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Content": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                        xamlMember = new XamlMember(this, "Content", "Object");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_455_TreeViewNode_Content;
                        xamlMember.Setter = set_455_TreeViewNode_Content;
                    }
                    break;

                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Depth": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                        xamlMember = new XamlMember(this, "Depth", "Int32");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_456_TreeViewNode_Depth;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasChildren": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                        xamlMember = new XamlMember(this, "HasChildren", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_457_TreeViewNode_HasChildren;
                        xamlMember.SetIsReadOnly();
                    }
                    break;

                case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasUnrealizedChildren": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                        xamlMember = new XamlMember(this, "HasUnrealizedChildren", "Boolean");
                        xamlMember.Getter = get_458_TreeViewNode_HasUnrealizedChildren;
                        xamlMember.Setter = set_458_TreeViewNode_HasUnrealizedChildren;
                    }
                    break;

                case "Microsoft.UI.Xaml.Controls.TreeViewNode.IsExpanded": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                        xamlMember = new XamlMember(this, "IsExpanded", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = get_459_TreeViewNode_IsExpanded;
                        xamlMember.Setter = set_459_TreeViewNode_IsExpanded;
                    }
                    break;

                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Parent": ;
                    {
                        XamlUserType userType = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                        xamlMember = new XamlMember(this, "Parent", "Microsoft.UI.Xaml.Controls.TreeViewNode");
                        xamlMember.Getter = get_460_TreeViewNode_Parent;
                        xamlMember.SetIsReadOnly();
                    }
                    break;
            }
            return xamlMember;
        }
    }
}
