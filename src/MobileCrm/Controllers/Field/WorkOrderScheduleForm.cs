/*
 * Edit form for a work order schedule. It runs either alone or inside the work order form through
 * the second constructor, which passes each view to the parent and keeps track of it. When the
 * status changes to 2 it reads the GPS position into the schedule. When the entity state changes
 * it loads the work order, if needed, to show its address as the map target. A schedule whose work
 * order is only a lookup reference is redirected to the work order editor. Pending location and
 * map requests are kept as handles and disposed when the form is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.Online;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using System.IO;
using MobileCrm.Model;
using MobileCrm.Controllers.Sales;

namespace MobileCrm.Controllers.Field
{
  /// <summary>
  /// Custom form for work order schedule entity.
  /// </summary>
  public class WorkOrderScheduleForm : ChildEntityForm<WorkOrderSchedule>
  {
    /// <summary>
    /// A non-null handle marks a load that is still running; the handle is cleared by the callback
    /// and disposed in Clear.
    /// </summary>
    private IDisposable m_mapRequest;
    private IDisposable m_locationRequest;
    /// <summary>
    /// Set only by the embedding constructor; it turns off the flexi layout.
    /// </summary>
    private WorkOrderForm m_parentForm;
    private Action<IView, FlexiViewLayout> m_addView;

    protected override void OnDetailViewItemChanged(IDetailItem item)
    {
      base.OnDetailViewItemChanged(item);

      // Changes raised during loading do not start a GPS read.
      if (IsLoaded && item.Name == "statuscode")
      {
        // set actual location if work order has been in travel mode
        if (2.Equals(item.Value))
        {
          MetaEntity meta = Entity.Meta;
          // The position is read only when the entity defines both latitude and longitude.
          if (meta["latitude"] != null && meta["longitude"] != null)
          {
            // update position
            m_locationRequest = Renvaren.UI.Platform.GetLocationAsync(() =>
              this.Form.ShowLocalizedWait("Cmd.UpdateGPS"), GetLocationAsync_Completed);
          }
        }
      }
    }

    private void GetLocationAsync_Completed(IDisposable handle, double latitude, double longitude, string error)
    {
      m_locationRequest = null;
      if (string.IsNullOrEmpty(error))
      {
        Entity["latitude"] = latitude;
        Entity["longitude"] = longitude;
      }
      else
      {
        Form.SayText(Localization.Format("Alert.FmtErrorGpsRead", error));
      }
    }

    protected override void OnEntityStateChanged()
    {
      SimpleMapController mc = Controllers.OfType<SimpleMapController>().FirstOrDefault();
      if (mc != null)
      {
        // The pin image is set before the base handler runs.
        mc.ImageName = "Controls.pinRed-Car.png";
      }
      base.OnEntityStateChanged();

      IReference workOrderRef = Entity.TryGetValue<IReference>("workorderid");
      // The null check on m_mapRequest keeps a second load from starting while one is pending.
      if (mc != null && workOrderRef != null && m_mapRequest == null)
      {
        DynamicEntity workOrder = workOrderRef as DynamicEntity;
        if (workOrder != null) // not lookup
        {
          LoadMapNavigation(workOrder, null);
        }
        else
        {
          // A lookup reference has no address, so the full work order is loaded and passed to
          // LoadMapNavigation.
          m_mapRequest = DynamicRepository.LoadInstanceById(Entity.IsOnline, workOrderRef.EntityName, null, workOrderRef.Id, LoadMapNavigation, null);
        }
      }
    }

    private void LoadMapNavigation(DynamicEntity target, Exception ex)
    {
      m_mapRequest = null;

      if (target == null)
        return;

      double destLatitude = SimpleMapController.GetEntityGpsValue(target, "address1_latitude");
      double destLongitude = SimpleMapController.GetEntityGpsValue(target, "address1_longitude");
      SimpleMapController mc = Controllers.OfType<SimpleMapController>().FirstOrDefault();
      // The target is set only when both coordinates are numbers and a map is present.
      if (!double.IsNaN(destLatitude) && !double.IsNaN(destLongitude) && mc != null)
      {
        MapAnnotation targetAnnotation = new MapAnnotation(destLatitude, destLongitude, target.PrimaryName);
        mc.Target = targetAnnotation;
        mc.Reload();
      }
    }

    // clear resources used by form when the form is closed
    protected override void Clear()
    {
      if (m_mapRequest != null)
      {
        m_mapRequest.Dispose();
        m_mapRequest = null;
      }
      if (m_locationRequest != null)
      {
        m_locationRequest.Dispose();
        m_locationRequest = null;
      }
      base.Clear();
    }

    protected override DynamicEntity GetEntity(IReference entity, Relationship relationship, Dictionary<string, object> options)
    {
      DynamicEntity dynamicEntity = entity as DynamicEntity;
      // Applies when the schedule's work order is a reference and not a loaded entity.
      if (dynamicEntity != null && !(dynamicEntity.TryGetValue<IReference>("workorderid") is DynamicEntity))
      {
        // ensure that the appointment was loaded with a complete record
        // in case we get here with a lookup entity, we need to try to edit the parent entity in the editor so that we have the complete record.
        IReference workOrder = dynamicEntity.TryGetValue<IReference>("workorderid");
        if (workOrder != null && ControllerFactory.Instance.HasEditor(workOrder.EntityName))
        {
          Dictionary<string, object> options2 = new Dictionary<string, object>()
          {
            { "scheduleid", entity }
          };

          // An open editor for the work order is reused if it can close; otherwise the user is
          // asked to save first.
          BaseEntityForm form = FormManager.Instance.FindEditDialog(workOrder);
          if (form != null)
          {
            if (form.CanClose())
            {
              form.ClearForm();
              form.ShowEditDialog(workOrder, null, options2);
            }
            else
            {
              form.Form.SayLocalizedText("PleaseSaveData");
            }
          }
          else
          {
            form = FormManager.Instance.ShowEditDialog(workOrder, null, options2);
          }
          
          // Throwing stops this form from loading once the work order editor has been handled,
          // with the schedule passed under the scheduleid option.
          throw new InvalidEntityException(); // InvalidEntityException is just a workaround, so we don't open any other entity form
        }
      }

      return base.GetEntity(entity, relationship, options);
    }

    protected override void InitializeFlexiConfig(ref string line, TextReader reader)
    {
      base.InitializeFlexiConfig(ref line, reader);
      if (m_parentForm != null)
      {
        IsFlexiForm = false;
      }
    }

    public void LoadForm(DynamicEntity entity)
    {
      base.LoadForm(entity, new Relationship("workorderid") { Target = entity.TryGetValue<IReference>("workorderid") }, null);
    }

    protected override LoadRequest CreateAsyncLoadRequest(bool online)
    {
      LoadRequest asyncLoadRequest = base.CreateAsyncLoadRequest(online);
      // Time-sheet entries are loaded under the same key that WorkOrderSchedule uses on status
      // changes, so that it can close and add entries.
      DynamicRepository rep = new DynamicRepository("fs_workordertimesheetentry", typeof(DynamicEntity));
      if (asyncLoadRequest.Children == null)
      {
        asyncLoadRequest.Children = new Dictionary<string, DynamicRepository>();
      }
      asyncLoadRequest.Children["fs_workordertimesheetentry.fs_workorderid"] = rep;

      return asyncLoadRequest;
    }

    /// <summary>
    /// Lets the parent form validate this embedded form.
    /// </summary>
    public void ValidateForm(Action<bool> continueWith)
    {
      Validate(continueWith);
    }

    public bool IsFormDirty
    {
      get { return IsDirty; }
      set { IsDirty = value; }
    }

    /// <summary>
    /// Only views added through the parent delegate are in the cache, so this toggles just the
    /// embedded views.
    /// </summary>
    public void ShowForm(bool show)
    {
      foreach (IView item in m_viewNameCache.Values)
      {
        item.IsVisible = show;
      }
    }

    public WorkOrderScheduleForm() : base()
    {
    }

    /// <summary>
    /// Shares the parent's form and does not dispose on close. The delegate and view cache are set
    /// before Create, so views built there go to the parent.
    /// </summary>
    public WorkOrderScheduleForm(WorkOrderForm parent, Action<IView, FlexiViewLayout> addViewToForm) : base()
    {
      Dispose();
      DisposeOnClose = false;

      Form = parent.Form;
      m_parentForm = parent;
      m_addView = addViewToForm;

      DirectEdit = true;

      string entityName = "fs_workorderschedule";
      
      Type controllerType = null;
      string xml = ControllerFactory.Instance.GetEntityFormConfiguration(entityName, ref controllerType, false);
      m_viewNameCache = new Dictionary<string, IView>();
      Create(entityName, xml, false);
    }

    public override void AddViewToForm(IView view, FlexiViewLayout layout)
    {
      // Views are added to the parent and remembered by name for ShowForm; without a delegate the
      // base layout is used.
      if (m_addView != null)
      {
        m_addView(view, layout);
        m_viewNameCache[view.Name] = view;
      }
      else
        base.AddViewToForm(view, layout);
    }
  }
}
