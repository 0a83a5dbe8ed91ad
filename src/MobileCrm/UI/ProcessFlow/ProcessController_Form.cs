/*
 * Builds and drives the process panel's content. Load picks where the process comes from: the
 * entity's process id, an already known process instance, the most recently modified
 * businessprocessflowinstance referencing the entity, or, for a new entity, the first active
 * process for its type. When the workflow record arrives, its clientdata JSON becomes a flat list
 * of stage steps, and LoadFields creates a header link, field items and a separator for each
 * stage. It then binds the process instance, which gives each stage a target record and a
 * traversed path. UpdateVisibleItems recomputes which stages, fields and navigation links show
 * after every change. Moving forward inside one entity rewrites the entity's process fields and
 * the instance path. Moving to another entity saves the forms and opens the next record's form
 * with a copied instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.UI.Controllers;

namespace MobileCrm.UI.ProcessFlow
{
	public partial class ProcessController : DetailViewController
	{
		public IDetailView CreateView(string entityName)
		{
			var label = Localization.GetComponentLabel(entityName, "DetailView", "Process");
			IDetailView view = (IDetailView)Form.CreateView(typeof(IDetailView), "process", label);
			AddDetailView(view);
			return view;
		}

		[JsonProperty]
		private IDetailView View
		{
			// The panel is always the first detail view, the one added by CreateView, so
			// CreateView must run before anything that touches View.
			get { return DetailViews[0]; }
		}

		protected override void Load(DynamicEntity entity)
		{
			// A known process instance overrides the entity's own process id.
			var processId = (Guid?)entity[Schema.ProcessId];
			if (this.ProcessInstance != null)
				processId = ((IReference)this.ProcessInstance[Schema.ProcessId]).Id;
			// When the instance entity is enabled, a process id alone is not enough: the instance
			// must already be known, otherwise an existing entity is resolved through its
			// instances instead.
			if (processId.HasValue && processId.Value != Guid.Empty &&
				(!Metadata.IsEntityEnabled("businessprocessflowinstance") || this.ProcessInstance != null))
			{
				m_loadProcessRequest = DynamicRepository.LoadInstanceById(entity.IsOnline, Schema.Process, null, processId.Value, LoadProcessCompleted, () => View.Form.ShowLocalizedWait("Msg.Loading"));

			}
			else if (Entity.IsNew)
			{
				InitProcess();
			}
			else if (Metadata.IsEntityEnabled("businessprocessflowinstance"))
			{
				LoadProcessFromInstance(entity);
			}
			else
			{
				View.IsVisible = false;
			}
		}

		private void LoadProcessFromInstance(DynamicEntity entity)
		{
			var fetch = new Fetch("businessprocessflowinstance");
			var filter = fetch.Entity.Filter;
			// The entity can occupy any of the five slots of a multi-entity flow, so entity1id
			// through entity5id are each compared with the entity id and joined with "or".
			filter.Operator = "or";
			for (int i = 1; i <= 5; i++)
			{
				filter.Where("entity" + i + "id", Entity.Id);
			}
			fetch.Entity.AddAttributes();
            
			var rep = new DynamicRepository(fetch);
			m_loadProcessInstanceRequest =  rep.LoadList(Entity.IsOnline, delegate(List<DynamicEntity> list, Exception ex, bool completed)
			{
				if (ex != null)
					Form.SayError(ex);
				else if (completed)
				{
					DynamicEntity pi = null;
					foreach (var e in list)
					{
						// Keeps the instance with the latest modifiedon; an empty result hides the
						// panel.
						if (pi == null || (DateTime)e["modifiedon"] > (DateTime)pi["modifiedon"])
						{
							pi = e;
						}
					}
					if (pi == null)
					{
						HideController();
					}
					else
					{
						ProcessInstance = pi;
                        // Offline instances get their extended status from the local database by
                        // id; SetProcessInstanceActiveStage later reads and extends it.
                        if (!pi.IsOnline)
                            pi.ExtendedStatusInfo = StatusInfo.Deserialize(Renvaren.Data.Database.Instance, pi.Id);

						var processReference = (IReference)pi[Schema.ProcessId];
						m_loadProcessRequest = DynamicRepository.LoadInstanceById(entity.IsOnline, Schema.Process, null, processReference.Id, 
							LoadProcessCompleted, () => View.Form.ShowLocalizedWait("Msg.Loading")); 
					}
				}
				return false;
			}, () => View.Form.ShowLocalizedWait("Msg.Loading"));
		}

		private void HideController()
		{
			View.SetVisible(false);
		}
       
		private void LoadProcessCompleted(DynamicEntity process, Exception ex)
		{
			// The request has finished, so its handle is dropped before Clear could dispose it.
			m_loadProcessRequest = null;
			if (ex != null)
			{
				Form.SayError(ex);
				return;
			}
			if (process == null)
			{
                if (Configuration.Instance.Settings.IgnoreMissingBpwf)
                    HideController();
                else
				    Form.SayText("Process not found");
				return;
			}
			var json = (string)process[Schema.ClientData];
			m_workflow = DeserializeWorkflow(json);
			// A single-entity workflow that is not in the CRM 2015 format, with no stage id on the
			// entity, has nothing to show, so the panel is hidden.
			if (m_workflow.TotalEntities <= 1 && !m_isCrm2015 && Entity[Schema.StageId] == null)
			{
				m_workflow = null;
				HideController();
				return;
			}

			this.m_process = process;
			LoadFields();
		}

		private Guid? GetActiveStageId()
		{
			Guid? stageId = null;
			if (ProcessInstance != null)
				stageId = (Guid?)ProcessInstance["processstageid"];
			if (!stageId.HasValue)
				stageId = (Guid?)Entity[Schema.StageId];
			// Falls back in order: the instance's processstageid, the entity's stage id, then the
			// first stage of the workflow.
			return (stageId.HasValue) ? stageId.Value : m_workflow.StageSteps.FirstOrDefault().StageId;
		}

		private void LoadFields()
		{
			if (m_process == null || m_workflow == null)
				return;

			View.SetVisible(true);
			var stageId = GetActiveStageId();

			View.SetRedraw(false);
			DetailViewItemStyle stageStyle;
			// A style registered as "ProcessFlowStageStyle" wins; otherwise a clone of the default
			// style is used with labels on the left.
			if (!ControllerFactory.Instance.DetailStyles.TryGetValue("ProcessFlowStageStyle", out stageStyle))
			{
				stageStyle = ControllerFactory.Instance.DefaultDetailItemStyle.Clone();
				stageStyle.LabelPosition = LabelPosition.Left;//for compatibility reasons
			}

			if (m_visibleStage == null && m_initVisibleStageId != Guid.Empty)
			{
				m_visibleStage = m_workflow.StageSteps.FirstOrDefault(s => s.StageId == m_initVisibleStageId);
			}
			m_initVisibleStageId = Guid.Empty;

			bool prevNextFirst = Configuration.Instance.Settings.ProcessFlowNavBefore;
			if (prevNextFirst)
				AddPrevNextLinks(stageStyle);

			m_activeStage = null;
			// The active stage is the one whose id matches; the visible stage defaults to it
			// unless a requested stage was already applied. The loop stops at the first stage
			// whose entity is missing from metadata, so later stages get no items.
			foreach (var stageStep in m_workflow.StageSteps)
			{
				if (stageId == stageStep.StageId)
				{
					m_activeStage = stageStep;
					if (m_visibleStage == null)
						m_visibleStage = stageStep;
				}

				if (Metadata.TryGetEntity(stageStep.EntityName) == null)
				{
					Form.SayText("Entity " + stageStep.EntityName + " is not enabled");
					break;
				}

				var header = (IDetailItemLink)View.CreateItem(typeof(IDetailItemLink));
				header.Handler = new StageLinkHandler() { Controller = this };
				// Header and separator names carry the stage id so they cannot collide with
				// attribute names or with each other.
				header.Name = "@@@_" + stageStep.StageId;
				header.Value = stageStep;
				header.IsEnabled = false;
				View.InsertItem(-1, header, stageStyle);
				stageStep.HeaderControl = header;
				LoadFieldsForStage(stageStep);

				var separator = View.CreateItem(typeof(IDetailItemSeparator));
				separator.Name = "-@@@_" + stageStep.StageId;
				View.InsertItem(-1, separator, stageStyle);
				stageStep.FooterControl = separator;
			}

			if (!prevNextFirst)
				AddPrevNextLinks(stageStyle);

			View.SetRedraw(true);
			// The base load runs after all items exist so their values are bound. The path is
			// reset here and rebuilt by whichever of the three branches below runs.
			base.Load(Entity);
			m_traversedPath = null;

			if (ProcessInstance != null)
			{
				OnProcessInstanceLoaded(ProcessInstance);
			}
			else if (m_workflow.TotalEntities > 1 || m_isCrm2015)
			{
				LoadProcessInstance();
			}
			else
			{
				LoadFieldsForSimpleWorkflow();
			}
		}

		private void AddPrevNextLinks(DetailViewItemStyle noLabelStyle)
		{
			AddLinkItem("@@@_NextStage", "processflow.NextStage", GoToNextStage, noLabelStyle);
			AddLinkItem("@@@_PrevStage", "processflow.PrevStage", GoToPreviousStage, noLabelStyle);
		}

		private void LoadFieldsForSimpleWorkflow()
		{
			// Simple workflows have no instance: the stage id defaults to the first stage, and
			// every stage targets the form's own entity.
			if (Entity[Schema.StageId] == null)
			{
				Entity[Schema.StageId] = m_workflow.StageSteps.FirstOrDefault().StageId;
			}
			foreach (var stageStep in m_workflow.StageSteps)
				stageStep.Target = Entity;
			m_traversedPath = LoadTraversedPath(ProcessInstance, m_activeStage, m_workflow);
			UpdateVisibleItems();
		}

		private void LoadProcessInstance()
		{
			// Slot 0 maps to entity1id. If the entity has a stage id, that stage's entity index
			// picks the slot instead; for example, index 1 filters on entity2id. An unknown stage
			// id stops the load.
			var entityIndex = 0;  // SIMPLE, classic workflows
			var entityStageId = (Guid?)Entity[Schema.StageId];
			if (entityStageId != null)
			{
				var step = m_workflow.StageSteps.FirstOrDefault(s => s.StageId == entityStageId.Value);
				if (step == null)
					return;
				entityIndex = step.EntityIndex;
			}

			var fetch = new Fetch("businessprocessflowinstance");
			var entity = fetch.Entity;
			entity.Filter.Where(Schema.ProcessId, m_process.Id);
			entity.Filter.Where("entity" + (entityIndex + 1) + "id", Entity.Id);
			entity.AddAttributes();
            
            var rep = new DynamicRepository(fetch);
			m_loadProcessInstanceRequest = rep.LoadSingle(Entity.IsOnline, LoadProcessInstanceCompleted, () => View.Form.ShowLocalizedWait("Msg.Loading"));
		}

		private void LoadProcessInstanceCompleted(DynamicEntity entity, Exception ex)
		{
			m_loadProcessInstanceRequest = null;
			if (ex != null)
			{
				View.Form.SayError(ex);
				return;
			}
			if (entity == null)
			{
				// A CRM 2015 single-entity workflow has no instance, so it falls back to the
				// simple layout.
				if (m_isCrm2015 && m_workflow.TotalEntities == 1)
				{
					// stageid is missing in CRM 2015 => no process instance
					LoadFieldsForSimpleWorkflow();
					return;
				}
				View.Form.SayText("Error: Could not find the current process stage");
				return;
			}
            if(!entity.IsOnline)
                entity.ExtendedStatusInfo = StatusInfo.Deserialize(Renvaren.Data.Database.Instance, entity.Id);
			OnProcessInstanceLoaded(entity);
		}

		private void OnProcessInstanceLoaded(DynamicEntity entity)
		{
			this.ProcessInstance = entity;

			// ProcessInstance is assigned first, so GetActiveStageId already prefers the
			// instance's processstageid and both lookups resolve to the same id. An id outside the
			// workflow leaves the stage state unchanged.
			var entityActiveStageId = GetActiveStageId();
			var currentStep = m_workflow.StageSteps.FirstOrDefault(x => x.StageId == entityActiveStageId);

			var activeStageId = (Guid?)entity["processstageid"] ?? entityActiveStageId;
			StageStep activeStage = m_workflow.StageSteps.FirstOrDefault(x => x.StageId == activeStageId);
			if (activeStage == null)
				return;
			m_activeStage = activeStage;
			int activeStageEntityIndex = activeStage.EntityIndex;

			foreach (var stageStep in m_workflow.StageSteps)
			{
				int stepIndex = stageStep.EntityIndex;
				stageStep.Target = GetProcessInstanceTarget(entity, stepIndex);

				// For the slot of the current stage, when it is this form's entity type and also
				// the active slot but points at another record, the slot is rebound to this
				// record, and later slots and stage targets are cleared. For example, with the
				// active stage in slot 1 holding another opportunity, opening this opportunity
				// writes it to entity2 and empties entity3 to entity5.
				if (stepIndex == currentStep.EntityIndex && currentStep.EntityName == Entity.EntityName)
				{
					if (stepIndex == activeStageEntityIndex &&
						!object.Equals(stageStep.Target, Entity))
					{
						SetProcessInstanceTarget(entity, stepIndex, Entity);
						for (int i = activeStageEntityIndex + 1; i < 5; i++)
							SetProcessInstanceTarget(entity, i, null);
						foreach (var s in m_workflow.StageSteps)
							if (s.EntityIndex > stepIndex)
								s.Target = null;
					}

					stageStep.Target = Entity;
				}
				else if (object.Equals(stageStep.Target, Entity))  // workflow has two consecutive steps for the same entity type
					stageStep.Target = Entity;
			}
			m_traversedPath = LoadTraversedPath(entity, m_activeStage, m_workflow);

			UpdateStageLabels();
			UpdateVisibleItems();
		}

		/// <summary>
		/// Index i maps to the instance's entity(i+1)id and entity(i+1)objecttypecode; the method
		/// returns null unless both are set.
		/// </summary>
		private static IReference GetProcessInstanceTarget(DynamicEntity processInstance, int i)
		{
			var id = (Guid?)processInstance["entity" + (i + 1) + "id"];
			string entityName = (string)(processInstance["entity" + (i + 1) + "objecttypecode"]);
			if (id.HasValue && entityName != null)
			{
				return new Reference(id.Value, entityName);
			}
			else
				return null;
		}

		private void SetProcessInstanceTarget(DynamicEntity processInstance, int i, IReference r)
		{
			Guid? id = r == null ? null : (Guid?)r.Id;
			string entityName = r != null ? r.EntityName : null;
			processInstance["entity" + (i + 1) + "id"] = id;
			processInstance["entity" + (i + 1) + "objecttypecode"] = entityName;
		}

		/// <summary>
		/// The traversed path is stored as comma-separated stage ids. If it lacks the active stage,
		/// it is rebuilt in workflow order up to and including that stage; with stages A, B, C and
		/// B active, this gives [A, B].
		/// </summary>
		private static List<Guid> LoadTraversedPath(DynamicEntity processInstance, StageStep activeStage, WorkflowStep workflow)
		{
			var traversedPath = new List<Guid>();
			if (processInstance != null)
			{
				string val = processInstance.TryGetValue<string>("traversedpath");
				if (!string.IsNullOrEmpty(val))
				{
					foreach (var gs in val.Split(new[] { ',' }, StringSplitOptions.None))
						traversedPath.Add(new Guid(gs));
				}
			}
			if (!traversedPath.Any(sid => sid == activeStage.StageId))
			{
				//process instance is missing or is invalid: try to make an estimation
				traversedPath.Clear();
				foreach (var stageStep in workflow.StageSteps)
				{
					traversedPath.Add(stageStep.StageId);
					if (stageStep == activeStage)
						break;
				}
			}
			return traversedPath;
		}

		private static void SetProcessInstancePath(DynamicEntity processInstance, List<Guid> traversedPath)
		{
			if (traversedPath != null)
			{
				var val = SerializeTraversedPath(traversedPath);
				processInstance.TrySetValue("traversedpath", val);
			}
		}

		private static string SerializeTraversedPath(List<Guid> traversedPath)
		{
			var path = new StringBuilder();
			foreach (var stageId in traversedPath)
			{
				if (path.Length > 0)
					path.Append(",");
				// The "D" format writes hyphenated digits without braces, which the Guid parsing
				// in LoadTraversedPath reads back.
				path.Append(stageId.ToString("D"));
			}
			return path.ToString();
		}

		/// <summary>
		/// The stage{n}id and primarykey{n} status entries are written only for a stage entering a
		/// new entity or for a slot already present; for entity index 1 these are "stage2id" and
		/// "primarykey2". processstageid is updated in every case.
		/// </summary>
		private static void SetProcessInstanceActiveStage(DynamicEntity processInstance, int entityStepIndex, string entityName, bool newEntity, Guid stageId)
		{
			var statusInfo = processInstance.ExtendedStatusInfo;
			string sid = "stage" + (entityStepIndex + 1) + "id";
			if (newEntity || statusInfo != null && statusInfo.ContainsKey(sid))
			{
				if (statusInfo == null)
					statusInfo = processInstance.ExtendedStatusInfo = new Dictionary<string, object>();
				statusInfo[sid] = stageId;
				statusInfo["primarykey" + (entityStepIndex + 1)] = Metadata.Entities[entityName].PrimaryKeyName;
			}
			processInstance["processstageid"] = stageId;
		}

		/// <summary>
		/// A label in the current language wins. Otherwise the first label's description is looked
		/// up as a "processflow." text key, with that description, or null when useFallback is
		/// false, as the default. LoadFieldsForStage passes false so fields keep their metadata
		/// labels.
		/// </summary>
		private static string GetStepLabel(BaseStep step, bool useFallback = true)
		{
			var labels = step.StepLabels;
			if (labels == null || labels.Count == 0)
				return null;
			if (m_lcid > 0)
			{
				foreach (var sl in labels)
				{
					if (sl.LanguageCode == m_lcid)
						return sl.Description;
				}
			}

			string text = labels[0].Description;
			if (!useFallback)
				text = null;
			return Localization.GetTextOrDefault("processflow." + labels[0].Description, text);
		}

		void GoToPreviousStage(object unused1, bool unused2)
		{
			GoToStage(-1);
		}

		void GoToNextStage(object unused1, bool unused2)
		{
			GoToStage(+1);
		}

		void GoToStage(int dx)
		{
			// Navigation is disabled for unsaved entities.
			if (Entity.IsNew)
				return;
			// Moving forward first validates the required fields of the current stage, then takes
			// the next visible stage. A stage in the same entity slot changes in place; any other
			// slot goes through the cross-entity flow.
			if (dx > 0)
			{
				var entityActiveStageId = GetActiveStageId();
				var prevStage = m_workflow.StageSteps.FirstOrDefault(s => s.StageId == entityActiveStageId);
				if (prevStage == null)
					return;

				if (!ValidateStage(prevStage))
					return;

				var nextStage = GetNextStage(prevStage, true);
				if (nextStage == null)
					return;
				if (nextStage.EntityIndex == prevStage.EntityIndex)
				{
					m_traversedPath = MakeNextTraversedPath(prevStage, nextStage);
					InternalGoToStage(nextStage, m_traversedPath);
				}
				else
					GoToNextEntityStage(prevStage, nextStage);
			}
			else
			{
				// stage references inside of m_traversedPath are vital for removing steps in Dynamics 365
				if (m_traversedPath.Count < 2 || m_traversedPath.LastOrDefault() != m_activeStage.StageId)
					return;
				// Going back drops the last path entry; for example, path [A, B, C] with C active
				// moves to B and leaves [A, B]. The step is refused when the previous stage
				// belongs to another entity slot.
				var prevStageId = m_traversedPath[m_traversedPath.Count - 2];
				var nextStep = m_workflow.StageSteps.FirstOrDefault(s => s.StageId == prevStageId);
				if (nextStep == null || nextStep.EntityIndex != m_activeStage.EntityIndex)
					return;
				m_traversedPath.RemoveAt(m_traversedPath.Count - 1);
	
				InternalGoToStage(nextStep, m_traversedPath);
			}
		}

		/// <summary>
		/// The target stage becomes both active and visible. The CRM 2015 flag is passed as the
		/// new-entity switch, so status entries are always written in that format.
		/// </summary>
		private void InternalGoToStage(StageStep nextStage, List<Guid> path)
		{
			m_visibleStage = nextStage;
			m_activeStage = nextStage;
			UpdateEntityProcessFields(Entity, nextStage);

			if (ProcessInstance != null)
			{
				SetProcessInstancePath(ProcessInstance, path);
				SetProcessInstanceActiveStage(ProcessInstance, m_activeStage.EntityIndex, m_activeStage.EntityName, m_isCrm2015, m_activeStage.StageId);
			}

			UpdateStageLabels();
			UpdateVisibleItems();
		}

		/// <summary>
		/// Any field change can alter branch conditions, so stage visibility is recomputed.
		/// </summary>
		protected override void OnItemChanged(IDetailItem item)
		{
			base.OnItemChanged(item);
			UpdateVisibleItems();
		}

		/// <summary>
		/// Hides all stages, shows those on the traversed path, then walks forward from the active
		/// stage. In the older format the next stage is simply the following one in the list, so
		/// all later stages show. In the CRM 2015 format a condition on a stage of this form's
		/// entity picks the first branch that evaluates true; evaluation errors are thrown.
		/// </summary>
		private void UpdateVisibleStages()
		{
			var stageById = new Dictionary<Guid, StageStep>();
			foreach (var stageStep in m_workflow.StageSteps)
			{
				stageById[stageStep.StageId] = stageStep;
				stageStep.IsVisible = false;
			}
			if (m_traversedPath != null)
			{
				foreach (var stageId in m_traversedPath)
				{
					StageStep step;
					if (stageById.TryGetValue(stageId, out step))
						step.IsVisible = true;
				}
			}
			StageStep currentStep = m_activeStage;
			while (currentStep != null)
			{
				currentStep.IsVisible = true;

				var nextStageId = currentStep.NextStageId;
				if (!m_isCrm2015)
				{
					int i = m_workflow.StageSteps.IndexOf(currentStep) + 1;
					if (i < m_workflow.StageSteps.Count)
						nextStageId = m_workflow.StageSteps[i].StageId;
				}
				else
				{
					var condition = currentStep.Steps.OfType<ConditionStep>().FirstOrDefault();
					if (condition != null  && currentStep.EntityName == Entity.EntityName)
					{
						foreach (var c in condition.Steps)
						{
							bool? ok = c.ExecuteCondition(Entity);
							if (c.Error != null)
								throw c.Error;
							if (!ok.HasValue)
								throw new Exception("Unknown error in business process flow condition.");
							if (ok.Value == true)
							{
								nextStageId = c.Steps[0].StageId;
								break;
							}
						}
					}
				}

				// TryGetValue sets currentStep to null for an unknown id, which ends the walk.
				stageById.TryGetValue(nextStageId, out currentStep);
			}
		}

		private void GoToNextEntityStage(StageStep prevStage, StageStep nextStage)
		{
			// A stage that already has a target record opens that record directly without asking.
			if (nextStage.Target != null)
			{
				GoToNextEntityStage_OpenForm(nextStage.Target, prevStage, nextStage, null);
				return;
			}

			if (m_workflow.Relationships == null) throw new ArgumentException("Relationships are not defined");

			// find source relationship step
			var relationship = m_workflow.Relationships.Steps.FirstOrDefault(rel => rel.SourceStageId == prevStage.StageId && rel.TargetStageId == nextStage.StageId);
			if (relationship == null)
			{
				GoToNextEntityStage_ListCompleted(new List<DynamicEntity>(), null, true, prevStage, nextStage, relationship);
				return;
			}

			Exception error = null;
			var meta = Metadata.Entities[nextStage.EntityName];
			if (!meta.IsEnabled)
				error = new Exception("Entity " + nextStage.EntityName + " is not enabled");
			if (meta.FindProperty(relationship.AttributeName) == null)
				error = new Exception("Property " + relationship.AttributeName + " is not enabled");
			if (error != null)
			{
				View.Form.SayError(error);
				return;
			}

			// load entities from relationship
			var fetch = new Fetch(meta);
			// Only the key and name of records whose relationship attribute references this entity
			// are fetched, enough to list them as choices.
			fetch.Entity.AddAttribute(meta.PrimaryKeyName, false);
			fetch.Entity.AddAttribute(meta.PrimaryFieldName, false);
			fetch.Entity.Filter.Where(relationship.AttributeName, Entity.Id);
			var rep = new DynamicRepository(fetch);
			rep.LoadList(Entity.IsOnline, (list, e, completed) => GoToNextEntityStage_ListCompleted(list, e, completed, prevStage, nextStage, relationship), () => View.Form.ShowLocalizedWait("Msg.Loading"));
		}

		private bool GoToNextEntityStage_ListCompleted(List<DynamicEntity> entities, Exception loadException, bool completed, StageStep prevStage, StageStep nextStage, RelationshipStep relationship)
		{
			if (loadException != null)
				View.Form.SayError(loadException);
			else if (completed)
			{
				bool allowNewEntity = true;
				var options = entities.Select(x => x.PrimaryName).ToList();
				var nextEntityName = nextStage.EntityName;
				// Moving from a lead to an opportunity never offers creating one; with no related
				// opportunity, the user is told to qualify the lead.
				if (Entity.EntityName == "lead" && nextEntityName == "opportunity")
				{
					if (options.Count == 0)
					{
						View.Form.SayLocalizedText("QualifyLead");
						return false;
					}
					allowNewEntity = false;
				}

				if (allowNewEntity)
					options.Add(Localization.FormatParameters("Cmd.FmtNew", nextEntityName));
				// The appended "new" option has an index equal to the entity count, so
				// ElementAtOrDefault gives null and the form opens for a new record.
				View.Form.MessageBox(x => GoToNextEntityStage_OpenForm(entities.ElementAtOrDefault(x), prevStage, nextStage, relationship), Localization.Get("processflow.NextStage"), false, Localization.Get("Cmd.Cancel"), options.ToArray());
			}
			return false;
		}

		private void GoToNextEntityStage_OpenForm(IReference targetEntity, StageStep prevStage, StageStep nextStage, RelationshipStep relationship)
		{
			if (ProcessInstance == null)
			{
				View.Form.SayText("Error: Process Instance not loaded.");
				return;
			}
			string entityName = nextStage.EntityName;
			Guid stageId = nextStage.StageId;
			string stepName = GetStepName(nextStage);

			// process instance save task
			var rep = ProcessInstance.Repository;
			// The changes go to a copy, so this form's instance keeps its state; the copy travels
			// to the next form as an option.
			var processInstanceCopy = rep.CreateNewInstance();
			processInstanceCopy.Copy(ProcessInstance);
			processInstanceCopy.ExtendedStatusInfo = ProcessInstance.ExtendedStatusInfo;
			// make traversed path
			var path = MakeNextTraversedPath(prevStage, nextStage);
			SetProcessInstancePath(processInstanceCopy, path);
			SetProcessInstanceActiveStage(processInstanceCopy, nextStage.EntityIndex, nextStage.EntityName, true, nextStage.StageId);

			// save all forms
			TrySaveForm(true, new Action(() => 
			{
				// The copy takes its IsNew and IsLoaded flags from the live instance as they are
				// when the callback runs.
				processInstanceCopy.IsNew = ProcessInstance.IsNew;
				processInstanceCopy.IsLoaded = ProcessInstance.IsLoaded;
				// open next process step
				var options = new Dictionary<string, object>
				{
					{Schema.StageId, stageId},
					{Schema.ProcessId, m_process.Id},
					{Schema.StepName, stepName},
					{ProcessInstanceOption, processInstanceCopy},
				};
                var manager = FormManager.Instance;
				// Opens an existing record, a new record linked to the previous stage's target
				// through the relationship attribute, or a plain new record, then closes this
				// form.
				if (targetEntity != null)
				{
					manager.ShowEditDialog(targetEntity, null, options);
				}
				else if (relationship != null)
				{
					var r = new Relationship(relationship.AttributeName);
					r.Target = prevStage.Target;
					manager.ShowNewDialog(entityName, r, options);
				}
				else
				{
					manager.ShowNewDialog(entityName, null, options);
				}
				View.Form.Close();
			}));
		}

		/// <summary>
		/// Moves the flow to a given record when the next visible stage has that record's entity
		/// type. It rebinds the slot, clears later slots and updates path and stage. It then saves
		/// the supplied entity or updates the stored record before calling continueWith(true). In
		/// every other case it calls continueWith(false).
		/// </summary>
		public void TryMoveToNextEntityStage(IReference moveToTarget, DynamicEntity moveToEntity, Action<bool> continueWith)
		{
			if (m_workflow != null && m_process != null && Entity != null && ProcessInstance != null)
			{
				var activeStageId = GetActiveStageId();
				var prevStage = m_workflow.StageSteps.FirstOrDefault(s => s.StageId == activeStageId);
				var nextStep = GetNextStage(prevStage, true);
				if (nextStep != null && nextStep.EntityName == moveToTarget.EntityName)
				{
					SetProcessInstanceTarget(ProcessInstance, nextStep.EntityIndex, moveToTarget);
					for (int i = nextStep.EntityIndex + 1; i < 5; i++)
					{
						SetProcessInstanceTarget(ProcessInstance, i, null);
					}
					var path = MakeNextTraversedPath(prevStage, nextStep);
					SetProcessInstancePath(ProcessInstance, path);
					SetProcessInstanceActiveStage(ProcessInstance, nextStep.EntityIndex, nextStep.EntityName, true, nextStep.StageId);

					if (moveToEntity != null)
					{
						UpdateEntityProcessFields(moveToEntity, nextStep);
						moveToEntity.Save(true);
						continueWith(true);
						return;
					}

					// update moveToTarget with last process entity
					DynamicRepository.GetInstance(moveToTarget.EntityName, null).UpdateEntity(Entity.IsOnline, moveToTarget.Id, me =>
					{
						UpdateEntityProcessFields(me, nextStep);
					}, exp =>
					{
						if (exp != null)
							Form.SayError(exp);
						continueWith(true);
					}, () => Form.ShowLocalizedWait("Msg.Saving"));
					return;
				}
			}
			continueWith(false);
		}

		private void UpdateEntityProcessFields(DynamicEntity entity, StageStep nextStage)
		{
			// TrySetValue is used so entities lacking any of these attributes are still updated
			// where possible.
			entity.TrySetValue(Schema.ProcessId, m_process.Id);
			entity.TrySetValue(Schema.StageId, nextStage.StageId);
			entity.TrySetValue(Schema.StepName, GetStepName(nextStage));
		}

		private List<Guid> MakeNextTraversedPath(StageStep prevStage, StageStep nextStage)
		{
			// Keeps the path up to the previous stage, then appends it and the next stage; path
			// [A, B, C] with previous B and next D gives [A, B, D].
			var path = m_traversedPath.TakeWhile((sid) => sid != prevStage.StageId).ToList();
			path.Add(prevStage.StageId);
			path.Add(nextStage.StageId);
			return path;
		}

		private void UpdateStageLabels()
		{
			var view = View;
			for (int i = 0; i < view.Count; i++)
			{
				var link = view[i] as IDetailItemLink;
				if (link != null)
					link.Value = link.Value;    //update value
			}
		}

		private bool ValidateStage(StageStep stage)
		{
			var view = View;
			// Only required steps are checked, and the first failing field stops the move. Fields
			// are found by attribute name, so display-only items renamed with the prefix are
			// skipped.
			foreach (var substep in stage.Steps)
			{
				var step = substep as StepStep;
				if (step != null && step.IsProcessRequired)
				{
					foreach (var s in step.Steps)
					{
						if (!string.IsNullOrEmpty(s.DataFieldName))
						{
							var item = view[s.DataFieldName];
							if (item != null && CheckItemError(item))
							{
								string msg = Localization.Format("Alert.FmtFieldNotEmpty", new object[] { item.Label });
								view.Form.SayText(msg);
								return false;
							}
						}
					}
				}
			}
			return true;
		}

		private void AddLinkItem(string name, string value, Action<object, bool> clickHandler, DetailViewItemStyle style)
		{
			string text = Localization.Get(value);
			var item = (IDetailItemLink)View.AddItem(typeof(IDetailItemLink), name, name, false, text, style, false);
			item.IsEnabled = false;
			item.Handler = new SimpleLinkItemHandler { ClickCallback = clickHandler };
		}

		public void ShowStage(Guid stageId)
		{
			if (m_workflow != null && m_workflow.StageSteps != null)
			{
				var step = m_workflow.StageSteps.FirstOrDefault(x => x.StageId == stageId);
				if (step != null)
				{
					ShowStage(step);
				}
			}
			else
			{
				// The workflow is not loaded yet, so the id is kept for LoadFields to apply.
				m_initVisibleStageId = stageId;
			}
		}

		private void ShowStage(StageStep stageStep)
		{
			// A stage bound to another record saves the forms and opens that record's form on the
			// stage; otherwise only the visible stage changes.
			if (!Entity.IsNew)
			{
				var targetEntity = stageStep.Target;
				if (targetEntity != null && targetEntity != Entity)
				{
					TrySaveForm(true, () =>
					{
						var options = new Dictionary<string, object> { { VisibleStageOption, stageStep.StageId } };
						FormManager.Instance.ShowEditDialog(targetEntity, null, options);
						View.Form.Close();
					});
					return;
				}
			}
			m_visibleStage = stageStep;
			UpdateVisibleItems();
		}

		void HandleLinkClick(object linkValue)
		{
			// The stage change is marshalled to the UI thread with the clicked stage as context.
			View.Form.InvokeOnUIThread(ctx => ShowStage((StageStep)ctx), linkValue);
		}

		/// <summary>
		/// Only visible stages other than fromStep count. next returns the first visible stage
		/// after fromStep; otherwise the last visible stage before it. If fromStep is not in the
		/// list, the result is null.
		/// </summary>
		StageStep GetNextStage(StageStep fromStep, bool next)
		{
			StageStep prevStage = null;
			bool foundStep = false;
			foreach (var step in m_workflow.StageSteps)
			{
				if (fromStep == step)
				{
					if (!next)
						return prevStage;
					foundStep = true;
				}
				else if (step.IsVisible)
				{
					if (foundStep)
						return step;
					else
						prevStage = step;
				}
			}
			return null;
		}

		private string GetStepName(StageStep step)
		{
			// The name is the 1-based stage position, a dash and the label; the third stage
			// labelled Propose gives "3-Propose".
			return m_workflow.StageSteps.TakeWhile(z => z != step).Count() + 1 + "-" + GetStepLabel(step);
		}

		void UpdateVisibleItems()
		{
			UpdateVisibleStages();

			var view = View;
			view.SetRedraw(false);

			var entityActiveStageId = GetActiveStageId();
			foreach (var stageStep in m_workflow.StageSteps)
			{
				if (stageStep.HeaderControl != null)
					stageStep.HeaderControl.IsVisible = stageStep.IsVisible;
				if (stageStep.FooterControl != null)
					stageStep.FooterControl.IsVisible = stageStep.IsVisible;

				if (stageStep.Controls != null)
				{
					// Field items show only for the stage that is both visible and currently
					// viewed; those shown also refresh their error marks.
					bool visible = stageStep.IsVisible && stageStep == m_visibleStage;
					foreach (var item in stageStep.Controls)
					{
						item.IsVisible = visible;
						if (visible)
							UpdateItemError(item);
					}
				}
			}

			bool newEntity = Entity.IsNew;
			var nextStage = GetNextStage(m_activeStage, false);
			// Previous needs a saved entity, the active stage in view and a preceding visible
			// stage of the same entity type. Next needs a later visible stage. Both also need the
			// view to be enabled.
			bool showPrev = !newEntity && m_visibleStage != null && m_visibleStage.StageId == entityActiveStageId && m_activeStage.StageId == entityActiveStageId && nextStage != null && nextStage.EntityName == m_activeStage.EntityName;
			bool showNext = !newEntity && m_visibleStage != null && m_visibleStage.StageId == entityActiveStageId && GetNextStage(m_visibleStage, true) != null;
			view["@@@_NextStage"].IsVisible = showNext && view.IsEnabled;
			view["@@@_PrevStage"].IsVisible = showPrev && view.IsEnabled;
			view.SetRedraw(true);
		}

		private void LoadFieldsForStage(StageStep stageStep)
		{
			var entityName = stageStep.EntityName;
			// Fields are editable only in stages of the form's own entity type, and only with
			// create permission on a new entity or update permission on an existing one.
			bool stageEditable = entityName == Entity.EntityName;
			var permission = Entity.IsNew ? PropertyPermission.Create : PropertyPermission.Update;

			var entityMeta = Metadata.TryGetEntity(entityName);
			if (entityMeta == null)
				return;

			var view = View;
			var form = view.Form;
			if (stageStep.Controls == null)
				stageStep.Controls = new List<IDetailItem>();
			foreach (var substep in stageStep.Steps)
			{
				var step = substep as StepStep;
				if (step == null)
					continue;

				foreach (var controlStep in step.Steps)
				{
					var attribute = controlStep.DataFieldName;
					if (string.IsNullOrEmpty(attribute))
						continue;
					var field = entityMeta[attribute];
					if (field == null)
						continue;
					var nativeType = field.NativeType;
					bool isNullable = field.IsNullable;
					var item = DetailViewBuilder.CreateDetailItem(view, entityName + "." + attribute, nativeType, field, isNullable, false, null);
					var label = GetStepLabel(substep, false);
					if (!string.IsNullOrEmpty(label))
						item.Label = label;
					item.Name = attribute;
					item.IsEnabled = stageEditable && (field.Permission & permission) != 0;
					item.IsVisible = false;

					var link = item as IDetailItemLink;
					if (link != null && m_formDetailViews != null)
					{
						foreach (var v in m_formDetailViews)
						{
							if (v == view)
								continue;
							// A reference link borrows the Views and InlineViews of the same
							// attribute's link from the first other form view that has one.
							var otherLink = v[attribute] as IDetailItemLink;   //HACK: get related views
							if (otherLink != null)
							{
								((ItemReferenceLink)link.Handler).Views = ((ItemReferenceLink)otherLink.Handler).Views;
								((ItemReferenceLink)link.Handler).InlineViews = ((ItemReferenceLink)otherLink.Handler).InlineViews;
								break;
							}
						}
					}

					if (!stageEditable)
						item.Name = "@@@_" + attribute; //this is display only

					view.AddItem(item, ControllerFactory.Instance.DefaultDetailItemStyle);
					stageStep.Controls.Add(item);
					// Required fields are validated only where the user can edit them.
					if (step.IsProcessRequired && stageEditable)
						item.Validate = true;
				}
			}
		}

		/// <summary>
		/// The first attempt adds the process-type filters; if that query fails, it retries once
		/// without them. The first process by processorder is taken.
		/// </summary>
		private void InitProcess(bool isCrm2016 = true)
		{
			var fetch = CreateProcessFetch(isCrm2016);
			fetch.Entity.OrderBy("processorder", false);
			var rep = new DynamicRepository(fetch);
			rep.LoadSingle(Entity.IsOnline, (p, e) =>
			{
				if(e != null && isCrm2016)
				{
					InitProcess(false);
					return;
				}
				InitProcessCompleted(p, e);
			}, () => Form.ShowLocalizedWait("Cmd.Loading"));
		}

		private void InitProcessCompleted(DynamicEntity process, Exception loadException)
		{
			if (loadException != null)
			{
				Form.SayError(loadException);
				return;
			}
			if (process != null)
			{
				ChangeProcess(process);
			}
			else
				HideController();
		}

		public void SwitchProcess()
		{
			InternalSwitchProcess(true);
		}

		void InternalSwitchProcess(bool isCrm2016)
		{
			var fetch = CreateProcessFetch(isCrm2016);
			fetch.Entity.OrderBy("name", false);
			var rep = new DynamicRepository(fetch);
			// Same fallback as InitProcess: a failed query with the extra filters is retried once
			// without them.
			rep.LoadList(Entity.IsOnline, (p, e, c) =>
			{
				if(e != null && isCrm2016)
				{
					InternalSwitchProcess(false);
					return false;
				}
				return SwitchProcessCompleted(p, e, c);
			}, () => Form.ShowLocalizedWait("Cmd.Loading"));
		}

		private bool SwitchProcessCompleted(List<DynamicEntity> entities, Exception loadException, bool completed)
		{
			if (loadException != null)
				Form.SayError(loadException);
			else if (completed)
				Form.MessageBox(x => ChangeProcess(entities[x]),
					Localization.Get("Cmd.SwitchProcess"), false, Localization.Get("Cmd.Cancel"),
					entities.Select(x => x.PrimaryName).ToArray());
			return false;
		}

		private Fetch CreateProcessFetch(bool isCrm2016)
		{
			var fetch = new Fetch(Schema.Process);
			fetch.Entity.AddAttributes();
			var filter = fetch.Entity.Filter;
			// Filters on the entity's type code together with fixed category and status values.
			filter.Where("primaryentity", Entity.Meta.ObjectTypeCode);
			filter.Where("category", 4);
			filter.Where("statuscode", 2);

			if (isCrm2016)
			{
				// The process-type filters are added only online, or offline when the local
				// metadata has the businessprocesstype attribute.
				if (Entity.IsOnline || fetch.Entity.Meta["businessprocesstype"] != null)
				{
					Filter removeInternal = fetch.Entity.Filter;
					removeInternal.Where("businessprocesstype", "ne", 1);
					removeInternal.Where("rendererobjecttypecode", "null", null);
				}
			}

			return fetch;
		}

		private WorkflowStep DeserializeWorkflow(string processJson)
		{
			WorkflowStep step = (WorkflowStep)JsonFactory.Deserialize(typeof(WorkflowStep), null, processJson, WorkflowTranslator.ConvertType);
			// A leading step without a description is taken as the relationship collection, which
			// marks the CRM 2015 format for the whole controller.
			if (step.Steps.Count > 0 && string.IsNullOrEmpty(step.Steps[0].Description))
			{
				step.Relationships = (RelationshipCollectionStep)step.Steps[0];
				step.Steps.RemoveAt(0);
				m_isCrm2015 = true;
			}

			var entityByName = new Dictionary<string, int>();
			step.StageSteps = new List<StageStep>();
			// Flattens the entity steps into one stage list. Entity indexes follow first
			// appearance, so lead, opportunity, lead gives indexes 0, 1, 0 and two total entities.
			// Only the last stage of each entity step carries its relationship attribute.
			foreach (EntityStep entityStep in step.Steps)
			{
				for (int j = 0; j < entityStep.Steps.Count; j++)
				{
					var stageStep = entityStep.Steps[j];
					var entityName = entityStep.Description;
					int entityIndex;
					if (!entityByName.TryGetValue(entityName, out entityIndex))
						entityByName[entityName] = entityIndex = entityByName.Count;
					stageStep.EntityName = entityName;
					stageStep.EntityIndex = entityIndex;
					if (j + 1 == entityStep.Steps.Count)
					{
						stageStep.AttributeName = entityStep.AttributeName;
					}
					step.StageSteps.Add(stageStep);
				}
			}
			step.TotalEntities = entityByName.Count;

			// Without a stored collection, each stage with a relationship attribute is linked to
			// the stage that follows it.
			if (step.Relationships == null)
			{
				step.Relationships = new RelationshipCollectionStep();
				for (int i = 0; i < step.StageSteps.Count; i++)
				{
					var stageStep = step.StageSteps[i];
					if (stageStep.AttributeName != null)
					{
						var r = new RelationshipStep();
						r.AttributeName = stageStep.AttributeName;
						r.SourceStageId = stageStep.StageId;
						if (i + 1 < step.StageSteps.Count)
						{
							r.TargetStageId = step.StageSteps[i + 1].StageId;
							step.Relationships.Steps.Add(r);
						}
					}
				}
			}
			return step;
		}

		private void ChangeProcess(DynamicEntity process)
		{
			// Reselecting the loaded process does nothing; otherwise Clear resets all state, and
			// the entity starts at the first stage.
			if (m_process != null && m_process.Id == process.Id)
				return;

			Clear();

			var json = (string)process[Schema.ClientData];
			m_workflow = DeserializeWorkflow(json);
			m_process = process;

			// init first step
			var firstStage = m_workflow.StageSteps[0];
			var path = new List<Guid>();
			path.Add(firstStage.StageId);
			UpdateEntityProcessFields(Entity, firstStage);

			// process instance initialization
			if (m_workflow.TotalEntities > 1 || m_isCrm2015)
			{
				var processInstance = DynamicRepository.GetInstance("businessprocessflowinstance", null).CreateNewInstance();
				processInstance[Schema.ProcessId] = process;
				SetProcessInstancePath(processInstance, path);
				SetProcessInstanceTarget(processInstance, 0, Entity);
				SetProcessInstanceActiveStage(processInstance, firstStage.EntityIndex, firstStage.EntityName, true, firstStage.StageId);
				this.ProcessInstance = processInstance;
			}
			LoadFields();
		}

		[JsonProperty]
		public Dictionary<string, string> CurrentStateInfo
		{
			// Reports the active and visible stage ids and names and the process id; a key is
			// added only when its value is known.
			get
			{
				var optionsState = new Dictionary<string, string>();
				if (m_activeStage != null)
				{
					optionsState["ActiveStage"] = m_activeStage.StageId.ToString();
					optionsState["ActiveStageName"] = GetStepName(m_activeStage);
				}
				if (m_visibleStage != null)
				{
					optionsState[VisibleStageOption] = m_visibleStage.StageId.ToString();
					optionsState["VisibleStageName"] = GetStepName(m_visibleStage);
				}
				if (m_process != null)
					optionsState["ProcessId"] = m_process.Id.ToString();
				return optionsState;
			}
		}

		public void ChangeProcessTo(IReference processId)
		{
			// A missing or empty process detaches the entity: process fields are cleared, the
			// instance is marked clean and the panel is hidden.
			if (processId == null || processId.Id.Equals(Guid.Empty))
			{
				Entity.TrySetValue(Schema.ProcessId, null);
				Entity.TrySetValue(Schema.StageId, null);
				Entity.TrySetValue(Schema.StepName, null);
				var processInstance = this.ProcessInstance;
				if (processInstance != null)
					processInstance.IsDirty = false;
				HideController();
				return;
			}
			// Loads the chosen process without the process-type filters and applies it through
			// InitProcessCompleted and ChangeProcess.
			var fetch = CreateProcessFetch(false);
			fetch.Entity.Filter.Where("workflowid", processId.Id);
			var rep = new DynamicRepository(fetch);
			rep.LoadSingle(Entity.IsOnline, InitProcessCompleted, () => Form.ShowLocalizedWait("Cmd.Loading"));
		}
	}
}
