using System;
using System.Collections.Generic;
using System.Linq;
using Renvaren.UI;
using MobileCrm.Data;
using Renvaren.Common;
#if NETFX_CORE
using Windows.UI.Xaml.Controls;
#elif MonoDroid
using Android.Views;
using Android.Content;
using Android.App;
#elif MonoTouch
using UIKit;
#else
using System.Windows.Forms;
#endif

namespace MobileCrm.UI
{
    public class StringListController : BaseStringListController
    {
        protected readonly MetaProperty MetaProperty;

        public StringListController(IDetailView detailView, IDetailItemInlineLink item, MetaProperty property)
            : base(detailView, item, property.Format)
        {
            this.MetaProperty = property;
        }

        protected override string GetLabelForValue(object value)
        {
            return MetaProperty.GetLabelForStringListOption(value as string);
        }

        protected override KeyValuePair<string, string>[] GetOptions()
        {
            return MetaProperty.GetStringListOptions();
        }
    }

    public class LateBindStringListController : BaseStringListController
    {
        private readonly Func<KeyValuePair<string, string>[]> _getOptionsDelegate;

        public LateBindStringListController(IDetailView detailView, IDetailItemInlineLink item, CrmDisplayFormat displayFormat, Func<KeyValuePair<string ,string>[]> getOptionsDelegate)
            : base(detailView, item, displayFormat)
        {
            _getOptionsDelegate = getOptionsDelegate;
        }

        public LateBindStringListController(IDetailView detailView, IDetailItemInlineLink item, CrmDisplayFormat displayFormat, Func<KeyValuePair<string, string>[]> getOptionsDelegate, bool sortDataSource)
            : this(detailView, item, displayFormat, getOptionsDelegate)
        {
            SortDataSource = sortDataSource;
        }

        protected override KeyValuePair<string, string>[] GetOptions()
        {
            return _getOptionsDelegate();
        }
    }
    public class DependentStringListController : StringListController
    {
        private readonly Func<DynamicEntity> _getEntityDelegate;

        public DependentStringListController(IDetailView detailView, IDetailItemInlineLink item, MetaProperty property, Func<DynamicEntity> getEntityDelegate) 
            : base(detailView, item, property)
        {
            _getEntityDelegate = getEntityDelegate;
        }

        protected override KeyValuePair<string, string>[] GetOptions()
        {
            var entity = _getEntityDelegate != null ? _getEntityDelegate() : null;
            return MetaProperty.GetStringListOptions(entity);
        }

        protected override void SetSingleSelection(string itemValue)
        {
            UpdateDependentPicklists(itemValue, this.m_item.Name);
            base.SetSingleSelection(itemValue);
        }

        private void UpdateDependentPicklists(string itemValue, string fieldName)
        {
        }
    }

    public class BaseStringListController : AbstractStringListController, IDetailViewItemDelegate
    {
        protected IDetailItemInlineLink m_item;
        private IDetailView m_view;

        public BaseStringListController(IDetailView detailView, IDetailItemInlineLink item, CrmDisplayFormat format)
            : base(format)
        {
            this.m_view = detailView;
            this.m_item = item;

            #region OBSOLETE
            item.PopupOpened += this.OnPopupOpened;
            item.TextChanged += this.OnTextChanged;

            #endregion
        }

        public void OnClick(object value, bool textClick)
        {
            if (textClick)
            {
                for (int i = 0; i < this.m_view.Count; i++)
                {
                    // iterate view items to get index of required item 
                    if (object.ReferenceEquals(this.m_view[i], this.m_item))
                    {
                        this.m_view.StartEditItem(i);
                        return;
                    }
                }
            }
        }

        public string FormatValue(object value)
        {
            if (value == null || string.Empty.Equals(value))
            {
                if (this.m_item.IsEnabled && this.m_view.IsEnabled)
                {
                    return Localization.Get("Link.ClickToSelect");
                }
                return "";
            }

            if (IsMultiSelect)
            {
                List<string> items = GetItemValue();
                return string.Join(", ", items.Select(GetLabelForValue));
            }

            return GetLabelForValue(value);
        }

        #region OBSOLETE
        private void OnTextChanged(object sender, LinkItemTextChangedArgs e)
        {
            IListView list = e.ListView;
            if (e.EnterPressed)
            {
                if (list.SelectedIndex < 0 && !string.IsNullOrEmpty(e.Text) && list.GetItemValue(0) != null)
                {
                    list.SelectedIndex = 0;
                }
                if (!this.AddSelectionToItem(list, e))
                {
                    return;
                }
            }

            this.LoadData(list, e.Text);
        }

        private void OnPopupOpened(object sender, LinkItemPopupArgs e)
        {
            this.Load(e.ListView, e.IsOpen);
        }

        public override string SelectedItems
        {
            get
            {
                return string.Concat(this.m_item.Value) ?? "";
            }
            set
            {
                this.m_item.Value = value == string.Empty ? null : value;
            }
        }

        protected override void SetSingleSelection(string itemValue)
        {
            this.m_view.Form.InvokeOnUIThread(z => { this.m_item.ClosePopup(); this.SelectedItems = itemValue; }, null);

        }
        #endregion
    }
}
