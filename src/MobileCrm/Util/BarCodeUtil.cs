/*
 * Turns a scanned barcode into navigation to a matching service call, appointment or equipment
 * record, but only while barcode navigation mode is active. The hook dispatches on the entity name
 * to a search that fetches ids joined through task and equipment. That search matches either the
 * equipment's own barcode or, when the code belongs to a sublocation, the sublocation's barcode. A
 * search navigates only when exactly one record matches. Navigate then finds the related service
 * call and opens either the appointment completion form or the service call form on its task or
 * equipment view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.UI;
using Renvaren.UI;
using MobileCrm.Model;
using MobileCrm.Controllers.DalveRo;

namespace MobileCrm.Util
{
    public static class BarCodeUtil
    {
        public static void BarcodeNavigationHook(string entityName, string barcode)
        {
            BarcodeNavigationHook(entityName, barcode, null);
        }

        public static void BarcodeNavigationHook(string entityName, string barcode, DynamicEntity entity)
        {
            // Nothing happens unless barcode navigation mode is active. Entity names other than
            // the three handled cases are ignored.
            if (!NavigationUtil.Instance.BarcodeNavMode.IsActive)
                return;

            //Check if the entity is Equipment, and we are having a SubLocation barcode
            //Bail out in such a case
            if (entityName.Equals("equipment") && IsSublocationBarcode(barcode))
                return;

            switch (entityName)
            {
                case "servicecall":
                    SearchByServiceCall(barcode, entity);
                    break;
                case "appointment":
                    SearchByAppointment(barcode, entity);
                    break;
                case "equipment":
                    SearchByEquipment(barcode, entity);
                    break;
            }
        }

        public static IEnumerable<DynamicEntity> SearchByItemNumber(string barcode)
        {
            Fetch fetch = new Fetch("siteinventory");
            fetch.Entity.AddAttribute("id");
            // Returns the ids of siteinventory rows whose itemnumber equals the barcode; this
            // method does not navigate.
            fetch.Entity.Filter.Where("itemnumber", barcode);

            return DynamicRepository.ExecuteFetch(fetch);
        }
        public static void SearchByServiceCall(string barcode, DynamicEntity entity)
        {
            Fetch fetch = new Fetch("servicecall");
            fetch.Entity.AddAttribute("id");

            // Joins each service call to its tasks and then to each task's equipment. Both joins
            // are inner, so calls without a task on matching equipment are excluded.
            var link = fetch.Entity.AddLink("task", "servicecallid", "id", "INNER").AddLink("equipment", "id", "equipmentid", "INNER");

            if (IsSublocationBarcode(barcode))
                link.AddLink("sublocation", "id", "sublocationid", "INNER").Filter.Where("barcode", barcode);
            else
                link.Filter.Where("barcode", barcode);

            // When an entity is given, the search is narrowed to that record, so it only confirms
            // that the barcode belongs to it.
            if (entity != null)
                fetch.Entity.Filter.Where("id", entity.Id);

            var result = DynamicRepository.ExecuteFetch(fetch).ToList();

            // Zero or several matches navigate nowhere; only a unique hit is opened.
            if (result.Count == 1)
            {
                var resultEntity = result.First();

                Navigate("servicecall", resultEntity, barcode);
            }
        }

        public static void SearchByAppointment(string barcode, DynamicEntity entity)
        {
            Fetch fetch = new Fetch("appointment");
            fetch.Entity.AddAttribute("id");

            // An appointment joins its service call, that call's tasks and their equipment, so the
            // barcode must match equipment on a task of the appointment's call.
            var link = ((fetch.Entity.AddLink("servicecall", "id", "servicecallid", "INNER")
                        .AddLink("task", "servicecallid", "id", "INNER")))
                        .AddLink("equipment", "id", "equipmentid", "INNER");

            if (IsSublocationBarcode(barcode))
                link.AddLink("sublocation", "id", "sublocationid", "INNER").Filter.Where("barcode", barcode);
            else
                link.Filter.Where("barcode", barcode);

            if (entity != null)
                fetch.Entity.Filter.Where("id", entity.Id);

            var result = DynamicRepository.ExecuteFetch(fetch).ToList();

            if (result.Count == 1)
            {
                var resultEntity = result.First();

                Navigate("appointment", resultEntity, barcode);
            }
        }

        public static void SearchByEquipment(string barcode, DynamicEntity entity)
        {
            Fetch fetch = new Fetch("equipment");
            fetch.Entity.AddAttribute("id");
            // Equipment is matched through its sublocation's barcode when the code is a
            // sublocation barcode, and by its own barcode otherwise.
            if (IsSublocationBarcode(barcode))
                fetch.Entity.AddLink("sublocation", "id", "sublocationid", "INNER").Filter.Where("barcode", barcode);
            else
                fetch.Entity.Filter.Where("barcode", barcode);

            if (entity != null)
                fetch.Entity.Filter.Where("id", entity.Id);

            var result = DynamicRepository.ExecuteFetch(fetch).ToList();

            if (result.Count == 1)
            {
                var resultEntity = result.First();

                Navigate("equipment", resultEntity, barcode);
            }
        }

        /// <summary>
        /// Returns true when any sublocation has this barcode. Each call runs a fetch, and one scan
        /// can trigger several calls through the hook, the searches and Navigate.
        /// </summary>
        public static bool IsSublocationBarcode(string barcode)
        {
            Fetch fetch = new Fetch("sublocation");
            fetch.Entity.AddAttribute("id");
            fetch.Entity.Filter.Where("barcode", barcode);

            return DynamicRepository.ExecuteFetch(fetch).Any();
        }

        public static void Navigate(string entityName, DynamicEntity entity, string barcode)
        {
            servicecall srvcall = null;
            appointment aptmnt = null;
            // For equipment, the service call comes from a cached servicecall form if one exists.
            // Unknown entity names return without navigating.
            switch (entityName)
            {
                case "servicecall":
                    srvcall = DynamicEntity.LoadByPK<servicecall>("servicecall", entity.Id);
                    break;
                case "appointment":
                    aptmnt = DynamicEntity.LoadByPK<appointment>("appointment", entity.Id);
                    // The appointment's servicecallid reference supplies the service call to load.
                    srvcall = DynamicEntity.LoadByPK<servicecall>("servicecall", aptmnt.servicecallid.Id);
                    break;
                case "equipment":
                    BaseEntityForm srvform;
                    FormManager.Instance.TryGetCachedForm("servicecall", false, out srvform);
                    if (srvform != null)
                        srvcall = (servicecall)srvform.EntityInstance;
                    break;
                default:
                    return;
            }

            // An appointment opens the completion form on its task view when the
            // ShowTasksForAppointments setup option is true and the barcode isn't a sublocation's.
            // Navigation mode is then activated again with the same barcode.
            if (entityName.Equals("appointment") && SetupOptionLookup.GetSetupOptionValue<bool>("ShowTasksForAppointments", false) && !IsSublocationBarcode(barcode))
            {
                var f = BaseEntityForm.CreateInstance("appointment", typeof(AppointmentCompletionForm), @"Controllers\appointmentcompletion.form", true);
                FormManager.Instance.RegisterRunningEditor(f, null); 
                f.ShowEditDialog(aptmnt, null, null); 
                NavigationUtil.Instance.BarcodeNavMode.Activate(barcode);
                if (!f.IsFlexiForm)
                {
                    f.Form.FindAndSetViewIndex("task");
                }
            }
            else
            {
                BaseEntityForm frm;
                FormManager.Instance.TryGetCachedForm("servicecall", false, out frm);
                // With no cached service call form, the detail dialog is shown and the cache is
                // read again to pick up that form.
                if (frm == null && srvcall != null)
                {
                    FormManager.Instance.ShowDetailDialog(srvcall);
                    FormManager.Instance.TryGetCachedForm("servicecall", false, out frm);
                }
                if (frm != null)
                {
                    frm.BringToFront(null);
                    // A non-flexi form switches to the equipment view for a sublocation barcode,
                    // and to the task view otherwise.
                    if (!frm.IsFlexiForm)
                        frm.Form.FindAndSetViewIndex(IsSublocationBarcode(barcode) ? "equipment" : "task");
                }
            }
        }

    }
}
