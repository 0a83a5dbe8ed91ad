/*
 * Drives a detail item that picks an appointment through the lookup dialog: OnClick opens the
 * dialog, OnValueSelected writes the chosen reference back to the item, and FormatValue renders
 * the current value as text. The view, item and reference given to the constructor are kept for
 * the life of the handler and are used by each of these.
 */
using System;
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.UI;
using Renvaren.UI;
using MobileCrm.Data.FetchXml;


namespace MobileCrm.Controllers.DalveRo
{
    public class AppointmentHandler : IDetailViewItemDelegate
    {
        private readonly IDetailView _view;
        private readonly IDetailItem _item;
        private readonly IReference _reference;

        public AppointmentHandler(IDetailView view, IDetailItem item, IReference relationship)
        {
            _view = view;
            _item = item;
            _reference = relationship;
        }

        /// <summary>
        /// Does nothing while the item or the view is disabled. A relationship is built only when
        /// the view shows a record, and its target is the appointment loaded by the constructor's
        /// reference Id, not the view's own record. The current value and the fixed title are
        /// passed to the dialog.
        /// </summary>
        public void OnClick(object value, bool textClick)
        {
            var reference = value as IReference;
            if (_item.IsEnabled && _view.IsEnabled)
            {
                Relationship rel = null;
                if (_view.DataSource is IReference)
                {
                    var appt = DynamicEntity.LoadByPK<MobileCrm.Model.appointment>("appointment", _reference.Id);
                    rel = new Relationship(_item.Name)
                    {
                        Target = appt
                    };
                }
                var title = "appointment.@Appointment for Service Call";
                LookupForm.SelectEntityDialog(rel, reference, OnValueSelected, title, !_item.IsNullable, "appointment");
            }
        }

        /// <summary>
        /// A selection equal to the record shown in the view is not assigned, so the item is never
        /// pointed at that record.
        /// </summary>
        private void OnValueSelected(IReference value)
        {
            if (_item != null && !Equals(_view.DataSource as IReference, value))
            {
                _item.Value = value;
            }
        }

        /// <summary>
        /// A null value or one whose Id is Guid.Empty shows "Click to Select"; a reference with no
        /// primary name shows "(Unknown)".
        /// </summary>
        public string FormatValue(object value)
        {
            var reference = value as IReference;
            if (reference == null || reference.Id == Guid.Empty) { return "Click to Select"; }
            var name = reference.PrimaryName;
            if (string.IsNullOrEmpty(name)) { name = "(Unknown)"; }
            return name;
        }
    }

}
