/*
 * Adds incidents to a work order from an incident template that the user picks. The command first
 * makes sure the work order has a price level, then opens a template lookup. The chosen template
 * is loaded asynchronously together with whichever of its product, task and skill child
 * collections are enabled. The callback then builds a new work order incident, copies the template
 * tasks into work order tasks linked to it, prices and adds the template products, and passes the
 * skills to the work order.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Renvaren.UI;
using MobileCrm.UI;
using MobileCrm.Data;
using MobileCrm.Data.Online;
using MobileCrm.Controllers;
using MobileCrm.Model;
using MobileCrm.Controllers.Sales;

namespace MobileCrm.Controllers.Field
{
  /// <summary>
  /// List of work order's incidents.
  /// This incident list is extended version of basic sales entity list
  /// because it needs custom AddFromTemplate implementation.
  /// This list is provided with work order form.
  /// </summary>
  public class WorkOrderIncidentList : MobileCrm.Controllers.Sales.ChildEntityList<WorkOrderIncident>
  {
    public WorkOrder Entity
    {
      get
      {
        return (WorkOrder)base.Entity;
      }
    }

    public WorkOrderForm ParentForm { get; set; }

    protected override void OnCommand()
    {
      // Without a price level, products cannot be priced, so the parent form asks for one and the
      // command stops; the user has to run it again afterwards.
      if (Entity.TryGetValue<IReference>("pricelevelid") == null)
      {
        ParentForm.SelectPriceLevel();
        return;
      }

      // The template the user picks is passed to AddFromIncidentTemplate.
      LookupForm.SelectEntityDialog(null, AddFromIncidentTemplate, false, "fs_incidenttemplate");
    }

    private IForm Form
    {
      get
      {
        return ListView.Form;
      }
    }

    public void AddFromIncidentTemplate(IReference incidentTemplate)
    {
      LoadRequest asynRequest = new LoadRequest();

      DynamicRepository rep = DynamicRepository.GetInstance(incidentTemplate.EntityName);

      asynRequest.Repository = rep;

      asynRequest.Fetch = rep.MakePrimaryKeyFetch(incidentTemplate.Id);
      asynRequest.MaxCount = 1;

      // The template is read from the same source, online or local, as the work order.
      asynRequest.IsOnline = Entity.IsOnline;
      asynRequest.Callback = AsyncLoadIncidentCompleted;
      asynRequest.WaitWindow = this.Form.ShowLocalizedWait("Msg.Loading");

      asynRequest.Children = new Dictionary<string, DynamicRepository>();

      // Child collections are requested under "entity.foreignKey" keys, which the callback reads
      // back with GetChildrenCollection.
      AddChildRepository(asynRequest.Children, "fs_incidenttemplateproduct", "incidenttemplateid");
      AddChildRepository(asynRequest.Children, "fs_incidenttemplatetask", "incidenttemplateid");
      AddChildRepository(asynRequest.Children, "fs_incidenttemplateskill", "incidenttemplateid");

      OnlineRepository.AddRequest(asynRequest, asynRequest.IsOnline);
    }

    private static void AddChildRepository(Dictionary<string, DynamicRepository> children, string entityName, string foreignKey)
    {
      // Disabled entities are left out, so their child collections come back null and the callback
      // skips that step.
      string key = entityName + "." + foreignKey;
      if (Metadata.IsEntityEnabled(entityName))
      {
        children[key] = DynamicRepository.GetInstance(entityName);
      }
    }

    private void AsyncLoadIncidentCompleted(object req)
    {
      // If the list is no longer attached to a form, the loaded template is dropped.
      if (Form == null)
      {
        return;
      }
      LoadRequest req2 = (LoadRequest)req;
      if (req2.Exception != null)
      {
        Form.SayError(req2.Exception);
      }
      // An empty result, such as a template that was not found, ends the callback without changes.
      DynamicEntity entity = req2.Result.FirstOrDefault<DynamicEntity>();
      if (entity == null)
      {
        return;
      }
      object arg;
      // A missing or false ispriceoverridden on the template flags the work order amount as system
      // calculated.
      if (!entity.TryGetValue("ispriceoverridden", out arg) || false.Equals(arg))
      {
        Entity.TrySetValue("isamountsystemcalculated", true);
      }
      DynamicEntity workOrderIncident = null;
      // workOrderIncident stays null when the work order has no incident collection, and the tasks
      // and products below are then linked to null.
      DynamicEntityCollection childrenCollection = this.Entity.GetChildrenCollection("fs_workorderincident.workorderid");
      if (childrenCollection != null)
      {
        workOrderIncident = childrenCollection.CreateNew();
        workOrderIncident.TrySetValue("name", entity.PrimaryName);
        workOrderIncident.TrySetValue("incidenttemplateid", entity);
        childrenCollection.Add(workOrderIncident);
      }
      DynamicEntityCollection childrenCollection2 = entity.GetChildrenCollection("fs_incidenttemplatetask.incidenttemplateid");
      if (childrenCollection2 != null)
      {
        DynamicEntityCollection childrenCollection3 = this.Entity.GetChildrenCollection("fs_workordertask.workorderid");
        // Tasks are copied only when the work order also has a task collection; the duration goes
        // into estimatedduration and the questionnaire template becomes the task questionnaire.
        if (childrenCollection3 != null)
        foreach (DynamicEntity dynamicEntity in childrenCollection2)
        {
          DynamicEntity dynamicEntity2 = childrenCollection3.CreateNew();
          dynamicEntity2.TrySetValue("name", dynamicEntity.TryGetValue<string>("name"));
          dynamicEntity2.TrySetValue("estimatedduration", dynamicEntity.TryGetValue<object>("duration"));
          dynamicEntity2.TrySetValue("workorderincidentid", workOrderIncident);
          dynamicEntity2.TrySetValue("questionnaireid", dynamicEntity.TryGetValue<IReference>("questionnairetemplateid"));
          dynamicEntity2.TrySetValue("fs_taskorder", dynamicEntity.TryGetValue<object>("fs_taskorder"));
          childrenCollection3.Add(dynamicEntity2);
        }
      }
      DynamicEntityCollection templateProducts = entity.GetChildrenCollection("fs_incidenttemplateproduct.incidenttemplateid");
      // With no price level or no template products the products step is skipped.
      if (this.Entity.PriceLevelId != null && templateProducts != null)
      {
        // Collects the non-null product references of the template products; their price level
        // entries are loaded below.
        List<IReference> list = (from p in templateProducts.Select(p => p.TryGetValue<IReference>("productid")) where p != null select p).ToList<IReference>();
        if (list.Count > 0)
        {
          // Pricing runs asynchronously: on success the products are added with the loaded prices,
          // and on failure the error is shown and no products are added.
          ProductPriceLevel.Load(this.Entity.IsOnline, this.Entity.PriceLevelId, list, () => this.Form.ShowLocalizedWait("Msg.Loading"), delegate(List<ProductPriceLevel> results, Exception exception)
          {
            if (exception == null)
            {
              this.Entity.AddProductsFromTemplate(workOrderIncident, templateProducts, results);
              return;
            }
            this.Form.SayError(exception);
          });
        }
        else
        {
          // When no template product references a product, the products are added with no price
          // level data.
          this.Entity.AddProductsFromTemplate(workOrderIncident, templateProducts, null);
        }
      }
      // Skills are handed to the work order together with the template entity.
      DynamicEntityCollection childrenCollection4 = entity.GetChildrenCollection("fs_incidenttemplateskill.incidenttemplateid");
      if (childrenCollection4 != null)
      {
        Entity.AddSkillsFromTemplate(entity, childrenCollection4);
      }
    }
  }
}
