/*
 * Lets a detail item pick a site inventory record through the lookup dialog, storing the chosen
 * reference on the item and showing it as text. The constructor's reference, not the view's
 * record, becomes the lookup target.
 */
using System;
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.UI;
using Renvaren.UI;


namespace MobileCrm.Controllers.DalveRo
{
    public class SiteInventoryHandler : IDetailViewItemDelegate
    {
        private readonly IDetailView _view;
        private readonly IDetailItem _item;
        private readonly IReference _reference;

        public SiteInventoryHandler(IDetailView view, IDetailItem item, IReference reference)
        {
            _view = view;
            _item = item;
            _reference = reference;
        }
        /// <summary>
        /// Only runs when item and view are enabled, and a relationship is built only if the view
        /// shows a record. For a task material the source property carries itemnumber: followed by
        /// its item number, so item number 42 gives itemnumber:42.
        /// </summary>
        public void OnClick(object value, bool textClick)
        {
            var reference = value as IReference;
            if (_item.IsEnabled && _view.IsEnabled)
            {
                Relationship rel = null;
                if (_view.DataSource is IReference)
                {
                   rel = new Relationship(_item.Name)
                    {
                        Target = _reference
                    };
                    if (_reference is taskmaterial)
                    {
                        rel.SourceProperty = "itemnumber:" + ((taskmaterial)_reference).itemnumber;
                    }
                }
                LookupForm.SelectEntityDialog(rel, reference, OnValueSelected, null, !_item.IsNullable, "siteinventory");
            }
        }

        /// <summary>
        /// Null or Guid.Empty references show "Click to Select"; a missing primary name shows
        /// "(Unknown)".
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
        /// A choice equal to the record shown in the view is not stored.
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
