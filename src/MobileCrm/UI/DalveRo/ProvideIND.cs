/*
 * Provides a multi-select lookup form and a helper that attaches a related-records list view to an
 * entity form. In the form, the selection is the DataSource list of the selected controller:
 * picking an entry adds it, and picking it again removes it. ShowDialog builds the choices from
 * entity names and opens the form modally. Submitting marks the form dirty only when something is
 * selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MobileCrm.Data;
using MobileCrm.UI.Controllers;
using Renvaren.UI;

namespace MobileCrm.UI.DalveRo

{
    public class WSMultiLookupForm : MultiLookupForm
    {
        protected override void CreateSelectedController(IList<IReference> source)
        {
            // The selection lives in this controller's DataSource, which AddEntity and OnSubmit
            // both read; the title is refreshed to match it.
            m_selectedController = new LookupListController();
            m_selectedController.DataSource = source;
            UpdateTitle();
        }

        protected override void OnSubmit()
        {
            // Dirty reflects only whether the selection is non-empty at submit, e.g. one picked
            // record sets it and an emptied list clears it, before the base submit runs.
            if (m_selectedController.DataSource.Count > 0)
            {
                m_isDirty = true;
            }
            else
            {
                m_isDirty = false;
            }
            base.OnSubmit();
        }

        protected override void ClearSelectedController()
        {

        }

        
        protected override void AddEntity(MobileCrm.Data.IReference entity)
        {
            // Toggles membership by the list's equality: an entity not yet selected is added, and
            // a second pick of the same entity removes it; the title is updated either way.
            var list = m_selectedController.DataSource;
            if (!list.Contains(entity))
            {
                list.Add(entity);
            }
            else
            {
                int index = list.IndexOf(entity);
                list.RemoveAt(index);
            }

            UpdateTitle();

        }

        

        public new static void ShowDialog(Relationship source, string property, IList<IReference> entityList, Action<bool> closeCallback, string allowedViews, params string[] names)
        {
            // Without names there is nothing to offer, so no form opens.
            if (names == null)
                return;

            // Enabled entity names are shown with their localized label and keep the raw name as
            // the value.
            var list = names
                .Where(Metadata.IsEntityEnabled)
                .Select(n => new KeyValuePair<string, object>(Localization.Get(n), n))
                .ToList();

            // Names containing "PARAM-" are appended with the name as both label and value,
            // whether or not they pass the enabled check.
            list = list.Concat(names
                .Where(n => n.Contains("PARAM-"))
                .Select(n => new KeyValuePair<string, object>(n, n))
                .ToList())
                .ToList();

            // If neither group yields an entry, the dialog is not shown and closeCallback is not
            // called.
            if (list.Count <= 0)
                return;

            var form = new WSMultiLookupForm();
            form.m_baseCaption = Localization.Format("FmtLookup", property);           
            form.CloseCallback = closeCallback;
            form.ShowModal(entityList, list, source, allowedViews);
        }

        
    }

    public static class BaseFormHelper
    {
        /// <summary>
        /// Gets a list controller by name, ties it to the named relationship and binds it in
        /// relationship mode to a new filter list view, then places the view according to the
        /// form's layout style.
        /// </summary>
        public static void AddAssociateView(this BaseEntityForm form, string controllerName, string relationshipName, string viewName, string viewLabel, int position = -1)
        {
            var controller = ControllerFactory.Instance.GetListController(controllerName);

            controller.Relationship = new Relationship(relationshipName);

            var view = (IFilterListView)form.Form.CreateView(typeof(IFilterListView), viewName, Localization.Get(viewLabel));
            controller.SetView(ViewMode.Relationship, view);

            if (!form.IsFlexiForm)
            {
                // Classic forms insert the view at position (default -1), and the controller is
                // appended to the end of AssociatedViews.
                form.Form.InsertView(position, view);

                form.AssociatedViews.Insert(form.AssociatedViews.Count, controller);
            }
            else
            {
                // Flexi forms take the layout from a FlexiViewLayout. The filter is hidden, the
                // list shrinks to fit and follows the layout's orientation, and a horizontal list
                // is capped at the layout height as a row count, e.g. height 3 gives at most 3
                // rows.
                var lv = new FlexiViewLayout(view);
			
                if (form.IsFlexiForm)
                {
                    view.IsFilterVisible = false;
                    IListView lst = view;
                    if (lst != null)
                    {
                        lst.ShrinkToFit = true;
                        lst.IsVertical = lv.IsVertical;
                        if (!lst.IsVertical)
                        {
                            lst.MaxRows = Convert.ToInt32(lv.Height);
                        }
                    }
                }
			
                form.AddViewToForm(view, lv);
                form.AssociatedViews.Insert(form.AssociatedViews.Count, controller);
            }
        }

        public static void TryRemoveCachedForm(string formName)
        {

        }
    }
}
