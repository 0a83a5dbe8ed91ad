/*
 * Drives the business process flow panel inside an entity form. The static factory creates a
 * controller only when the workflow entity is enabled and the form's entity has both process and
 * stage attributes. The controller keeps the loaded process record, its deserialized workflow, the
 * active and visible stages and the traversed stage path; the other partial file fills this state
 * and Clear resets it. Dirtiness is delegated to the process instance record, and Save attaches
 * that record to the form entity's children so it is saved with the entity. Stage header links
 * render through a delegate that marks the active stage and the stages before it.
 */
using System;
using System.Collections.Generic;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.UI.Controllers;

namespace MobileCrm.UI.ProcessFlow
{
	public partial class ProcessController : DetailViewController
	{
		public const string VisibleStageOption = "VisibleStage";
		public const string ProcessInstanceOption = "ProcessInstance";
		/// <summary>
		/// Static, so every controller shares the language id last captured by Initialize;
		/// GetStepLabel only matches labels by language when it is above zero.
		/// </summary>
		static int m_lcid;
		bool m_isCrm2015;
		private List<Guid> m_traversedPath;	//stage ids
		private WorkflowStep m_workflow;
		private StageStep m_activeStage;
		private StageStep m_visibleStage;
		/// <summary>
		/// Stage requested through ShowStage before the workflow was loaded; LoadFields applies it
		/// once and then resets it to Guid.Empty.
		/// </summary>
		private Guid m_initVisibleStageId;

		private DynamicEntity m_process;

		private IDisposable m_loadProcessRequest;
		private IDisposable m_loadProcessInstanceRequest;

		public static ProcessController Initialize(IForm form, string entityName, DetailViewCollection formDetailViews)
		{
			if (!IsWorkflowProcessEnabled)
				return null;
			var meta = Metadata.Entities[entityName];
			if (meta[Schema.ProcessId] != null && meta[Schema.StageId] != null)
			{
				m_lcid = Localization.CurrentLCID;
				return new ProcessController(form, entityName) { m_formDetailViews = formDetailViews };
			}
			return null;
		}

		public Action<bool, Action> TrySaveForm { get; set; }

		private DetailViewCollection m_formDetailViews { get; set; }

		private List<DynamicEntity> m_entities = new List<DynamicEntity>();

		private ProcessController(IForm form, string entityName)
			: base(form)
		{
		}

		public DynamicEntity ProcessInstance { get; set; }

		public override ICommand PrimaryCommand
		{
			get
			{
				// Switching process is only offered while the entity is new and the view is
				// enabled; otherwise the base command is used.
				if (View.IsEnabled && Entity != null && Entity.IsNew)
				{
					var switchCommand = SwitchProcessCommand;
					if (switchCommand != null && switchCommand.IsEnabled)
						return Command.Create<ProcessController>(this, switchCommand.Name, c => c.SwitchProcess());
				}
				return base.PrimaryCommand;
			}
			protected set
			{
				base.PrimaryCommand = value;
			}
		}

		public FormCommand SwitchProcessCommand { get; set; }

		public override void OnEntityStateChanged(bool canEdit)
		{
			m_entities.Add(Entity);
			base.OnEntityStateChanged(canEdit);
			if (m_workflow != null && m_workflow.StageSteps != null)
				UpdateVisibleItems();
		}

		protected override bool CheckItemError(IDetailItem item)
		{
			// An item fails when it is empty or when its value is boolean false, so a required
			// two-option field must be set to true to pass.
			bool error = IsItemEmpty(item);
			if (!error && false.Equals(item.Value))
				error = true;
			return error;
		}

		public override string Validate(DynamicEntity entity)
		{
			return ValidateResultOK;
		}

		public override void Save()
		{
			var processInstance = ProcessInstance;
			if (processInstance != null && processInstance.IsDirty)
			{
				processInstance.IsDirty = true;
				// The collection name comes from the runtime type, so every controller of this
				// class uses the same key; the Contains check keeps repeated saves from adding the
				// instance twice.
				string collectionName = "Private-" + GetType();
				var children = Entity.GetChildrenCollection(collectionName);
				if (children == null)
				{
					children = new DynamicEntityCollection();
					Entity.SetChildrenCollection(children, collectionName, processInstance.EntityName);
				}
				if (!children.Contains(processInstance))
					children.Add(processInstance);
			}
		}

		public override bool IsDirty
		{
			get { return ProcessInstance != null && ProcessInstance.IsDirty; }
			set
			{
				if (ProcessInstance != null)
					ProcessInstance.IsDirty = value;
			}
		}

		protected override void Clear()
		{
			base.Clear();
			// Items are removed from the end so the remaining indices stay valid during the loop.
			for (int i = View.Count - 1; i >= 0; i--)
				View.RemoveItem(i);
			DisposeAndClear(ref m_loadProcessRequest);
			DisposeAndClear(ref m_loadProcessInstanceRequest);
			m_visibleStage = null;
			m_activeStage = null;
			m_process = null;
			m_workflow = null;
			m_traversedPath = null;
		}

		/// <summary>
		/// The field is cleared before Dispose runs, so anything that checks it during disposal
		/// already finds it null.
		/// </summary>
		private void DisposeAndClear(ref IDisposable disposable)
		{
			if (disposable != null)
			{
				var d = disposable;
				disposable = null;
				d.Dispose();
			}
		}

		private static class Schema
		{
			public const string ProcessId = "processid";
			public const string StageId = "stageid";

			public const string Process = "workflow";
			public const string ClientData = "clientdata";

			public const string StepName = "stepname";
		}

		class StageLinkHandler : IDetailViewItemDelegate
		{
			public ProcessController Controller;

			#region IDetailViewItemDelegate Members

			public void OnClick(object value, bool textClick)
			{
				Controller.HandleLinkClick(value);
			}

			public string FormatValue(object value)
			{
				var step = (StageStep)value;
				if (step == null)
					return string.Empty;

				string label = GetStepLabel(step, true);               
				if (step == Controller.m_activeStage)
				{
					label = "► " + label;
				}
				else
				{
					// Every stage listed before the active stage gets a check mark; with stages A,
					// B, C and B active, the labels become "✓ A", "► B" and "C".
					foreach (var stageStep in Controller.m_workflow.StageSteps)
					{
						if (stageStep == Controller.m_activeStage) break;
						if (stageStep == step)
							label = "✓ " + label;
					}
				}
				return label;
			}

			#endregion
		}

		private static bool IsWorkflowProcessEnabled 
		{
			get
			{
				return Metadata.IsEntityEnabled("workflow");
			}
		}
	}
}
