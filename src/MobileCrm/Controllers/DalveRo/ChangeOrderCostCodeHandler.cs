/*
 * Lets a detail link item pick a job cost code: OnClick opens an entity lookup, OnValueSelected
 * stores the pick on the item, and FormatValue shows the current value as text.
 */
using System;
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.UI;
using Renvaren.UI;
using MobileCrm.Data.FetchXml;


namespace MobileCrm.Controllers.DalveRo
{
    public class ChangeOrderCostCodeHandler : IDetailViewItemDelegate
    {
        private readonly IDetailItemLink _item;
        private readonly IDetailView _view;

        public ChangeOrderCostCodeHandler(IDetailView view, IDetailItemLink item)
        {
            _view = view;
            _item = item;
        }

        /// <summary>
        /// Only runs while both the item and the view are enabled. When the view's data source is a
        /// reference, the lookup is scoped by a relationship named after the item with that record
        /// as target; otherwise the dialog opens unscoped. No title is passed.
        /// </summary>
        public void OnClick(object value, bool textClick)
        {
            var reference = value as IReference;
            if (_item.IsEnabled && _view.IsEnabled)
            {
                Relationship rel = null;
                var targetValue = _view.DataSource as IReference;
                if (targetValue != null)
                {
                    rel = new Relationship(_item.Name)
                    {
                        Target = targetValue
                    };
                }

                LookupForm.SelectEntityDialog(rel, reference, OnValueSelected, null, !_item.IsNullable, "jobcostcode");
            }
        }

        /// <summary>
        /// Null or Guid.Empty references read "Click to Select", and a reference without a primary
        /// name reads "(Unknown)".
        /// </summary>
        public string FormatValue(object value)
        {
            var reference = value as IReference;
            if (reference == null || reference.Id == Guid.Empty) { return "Click to Select"; }
            var name = reference.PrimaryName;
            if (string.IsNullOrEmpty(name)) { name = "(Unknown)"; }
            return name;
        }

        /// <summary>
        /// Skips the assignment when the chosen reference equals the view's own record.
        /// </summary>
        private void OnValueSelected(IReference value)
        {
            if (_item != null && !Equals(_view.DataSource as IReference, value))
            {
                _item.Value = value;
            }
        }
    }
}
