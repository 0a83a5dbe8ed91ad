/*
 * Shows a modal list of localized enum names and hands the integer value the user picks to a
 * callback when the form closes. Show builds the form and registers Close on FormClosed. A row
 * click records the value and closes the form, and Close then disposes the form and invokes the
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Model;
using MobileCrm.UI;
using Renvaren.UI;

namespace MobileCrm.Util
{
    public class WSEnumListController : ListController
    {
        /// <summary>
        /// Static, so the list and the selection are shared by every instance and reset by each
        /// constructor.
        /// </summary>
        static Dictionary<string, int> _dataSource = new Dictionary<string, int>();
        static int _enumPosition;
        Action<int> FormClosed { get; set; }

        public WSEnumListController(Dictionary<string, int> list)
        {
            _dataSource = list;
            // The callback receives -1 when the form closes without a row being picked.
            _enumPosition = -1;
        }

        protected override object LoadDataSource(IFilterListView view)
        {
            // Each key is shown through the localization entry enum.<key>, while its integer value
            // is kept for the selection.
            return _dataSource.Select(keyValue => new EnumEntity
            {
                Name = Localization.Get($"enum.{keyValue.Key}"),
                Value = keyValue.Value
            }).ToList();
        }

        protected override void OnRowClick(object sender, EventArgs args)
        {
            base.OnRowClick(sender, args);
            var selectedTextView = (IFilterListView) sender;
            if (selectedTextView.SelectedIndex < 0)
                return;

            if (selectedTextView.GetItemValue(selectedTextView.SelectedIndex) is EnumEntity enumEntity)
                _enumPosition = enumEntity.Value;

            selectedTextView.Form.Close();
        }

        public void Show(string caption, Action<int> formClosed)
        {
            var form = FormFactory.Create();
            form.Caption = caption;
            var view = form.AddFilterListView();
            view.IsFilterVisible = false;
            SetupView(true, view);
            this.IsLoaded = true;
            this.FormClosed = formClosed;
            form.EndCreate();
            form.FormClosed += Close;
            form.ShowModal();
        }

        void Close(object sender, EventArgs e)
        {
            ((IForm)sender).Dispose();
            if (this.FormClosed != null)
            {
                FormClosed(_enumPosition);
            }
        }
    }
}
