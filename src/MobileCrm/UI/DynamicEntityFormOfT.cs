/*
 * Drives an entity edit form whose views, commands and rule scripts are read from a versioned text
 * configuration. Initialize parses that file into detail views, an optional process-flow view,
 * command definitions and up to five script slots. Load binds the entity and runs the on-load
 * script. Command state is recomputed through CanExecuteCommand plus a check-command script, and
 * commands run through an optional command script before OnStandardCommand. Saving always goes
 * Validate, then Save, then RaisePostSaveAsync, using continuation callbacks at each step so that
 * any step can wait on a dialog, a server request or an asynchronous script before the chain
 * resumes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ComponentModel;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.UI.Controllers;
using MobileCrm.UI.Workflow;
using IO = System.IO;
using MobileCrm.Data.Online;
using MobileCrm.UI.ProcessFlow;

namespace MobileCrm.UI
{
	public partial class DynamicEntityForm<TEntity> : BaseEntityForm<TEntity> where TEntity : DynamicEntity
	{
        /// <summary>
        /// Pass counter for AsyncCanExecuteCommand: each finished pass decrements it, and while it
        /// stays positive another full pass starts from the first command.
        /// </summary>
        private int m_commandRefreshing = 0;

        /// <summary>
        /// Indexed by the SCRIPT_* constants; a slot stays null when the configuration line for
        /// that script is empty, which makes PrepareScript report that no script exists.
        /// </summary>
        private object[] m_scripts;//0, 1, 2, 3, 4
        /// <summary>
        /// Variables shared by every script run on this form; built lazily by PrepareScript and
        /// reset to null in Clear so the next script sees the current entity.
        /// </summary>
        private Dictionary<string, IVariable> m_vars;

        /// <summary>
        /// Together with the next two fields, throttles LogTooManyScripts to one log line per
        /// entity per second and counts the suppressed ones.
        /// </summary>
        private string lastError_entity;
        private int lastError_when;
        private int lastError_cnt = 0;
        /// <summary>
        /// Incremented for each script context set up and decremented in OnScriptCompleted; any
        /// positive value makes IsWaiting true, which blocks closing.
        /// </summary>
        private int m_runningScripts;

		/// <summary>
		/// Created on first use by GetTimeTrackingController and disposed in Clear.
		/// </summary>
		TimeTrackingController _timeTrackingController = null;

		private const string CmdDelete = "Delete";
		private const string CmdFavorite = "Favorite";
		private const string CmdEmailLink = "EmailLink";
		private const string CmdChangeStatus = "ChangeStatus";
		private const string CmdChangeState = "ChangeState";
		private const string CmdSwitchProcess = "SwitchProcess";
		private const string CmdUpdateGPS = "UpdateGPS";
		private const string CmdUpdateAddress = "UpdateAddress";
		private const string CmdNavigateTo = "NavigateTo";
		private const string CmdLookupAddress = "LookupAddress";
		private const string CmdPrintReport = "PrintReport";
		private const string CmdRunMobileReport = "RunMobileReport";
		protected const string CmdSaveAndClose = "SaveClose";
		protected const string CmdSave = "Save";

		/// <summary>
		/// Script slot indices: 0 to 2 are read from version 3+ files, and 3 and 4 only from
		/// version 5 files.
		/// </summary>
		private const int SCRIPT_ONLOAD = 0;
		private const int SCRIPT_ITEMCHANGED = 1;
		private const int SCRIPT_ONVALIDATE = 2;
		private const int SCRIPT_COMMANDEXECUTED = 3;
		private const int SCRIPT_CHECKCOMMAND = 4;

		/// <summary>
		/// Once the running-script count exceeds this value, every further setup is reported
		/// through LogTooManyScripts; scripts still run.
		/// </summary>
		private const int MaxRunningScripts = 50;

		private const int KeyCtrlS = 0x20053;
		private const int KeyCtrlF4 = 0x20073;
		private const int KeyCtrlN = 0x2004E;

        /// <summary>
        /// Returns the reader that Initialize parses line by line; subclasses can override it to
        /// supply the configuration from another source.
        /// </summary>
        protected virtual IO.TextReader OpenConfiguration()
        {
            return Configuration.Instance.OpenUIConfig(GetType(), ConfigPath);
        }

		/// <summary>
		/// The configuration is read strictly in order, and what each line means depends on the
		/// version in the first line. For version 5 the order is: version, shared variables,
		/// scripts 3 and 4, commands, scripts 0 to 2, first configuration line. For version 3 it
		/// is: version, scripts 0 to 2, configuration line. Versions 1 and 2 have two ignored lines
		/// before the configuration line.
		/// </summary>
		protected override void Initialize()
		{
			this.m_saveCmd = Command.Create<DynamicEntityForm<TEntity>>(this, CmdSave, f => f.ExecuteSaveCommand());
			this.m_statusCommand = new List<FormCommand>();
			this.m_statusCommand.Add(new FormCommand() { Name = CmdSave, Label = Localization.Get("Cmd.Save"), IsSecondary = true });
			this.m_statusCommand.Add(new FormCommand() { Name = CmdSaveAndClose, Label = Localization.Get("Cmd.SaveClose"), IsSecondary = true });

			// This is the first controller this method adds; DetailViews and the address-command
			// code read it back as Controllers[0].
			var detCtl = new DetailViewController(this.Form);
			detCtl.FormCommands = this.m_statusCommand;
			detCtl.ExecuteCommand = this.OnExecuteCommand;
			detCtl.DetailViewItemChanged += InternalDetailViewItemChanged;
			AddController(detCtl);
			using (var r = OpenConfiguration())
			{
				// Accepted versions are 1 to 5; a zero result from TryParseVersion or a higher
				// number stops form creation with an exception.
				int version = ViewParser.TryParseVersion(r.ReadLine());
				if (version == 0 || version > 5)
					throw new InvalidOperationException("Invalid DynamicEntityForm file format " + version);

				if (version >= 5)
				{
					// Literal backslash-n sequences in the stored line become real newlines before
					// the shared variables are parsed.
					string sharedVarsLine = r.ReadLine().Replace("\\n", "\n");
					if (!string.IsNullOrEmpty(sharedVarsLine))
					{
						SharedVariables vars = Engine.ParseSharedVariables(sharedVarsLine);
						m_formSharedVariable = new EntityCustomVariable(vars);
					}
					for (int i = 0; i < 2; i++)
					{
						// Version 5 lines fill slots 3 and 4 (command executed, check command).
						AddScript(i + 3, r.ReadLine());
					}
				}

				string commandsCfg = null;
				if (version >= 4)
				{
					commandsCfg = r.ReadLine();
					// The marker "!defcmd" is treated like an empty command line, so only the
					// default commands from InitializeCommand are added.
					if (commandsCfg == "!defcmd")
						commandsCfg = null;
				}
				if (version >= 3)
				{
					for (int i = 0; i < 3; i++)
					{
						AddScript(i, r.ReadLine());
					}
				}
				else 
				{
					// Version 1 and 2 files still carry two lines here; they are consumed without
					// use so the next read lands on the configuration line.
					r.ReadLine(); // skip
					r.ReadLine(); // skip
				}
				string configurationLine = r.ReadLine();
				// Passed by ref, so InitializeFlexiConfig can consume lines from the reader and
				// replace the line the view loop starts with.
				InitializeFlexiConfig(ref configurationLine, r);

				// The process view is added before any detail view from the loop below, so it
				// comes ahead of them in the form.
				var processController = ProcessController.Initialize(this.Form, EntityName, detCtl.DetailViews);
				if (processController != null)
				{
					var view = processController.CreateView(EntityName);

					AddViewToForm(view, new FlexiViewLayout(view, true, 0));
					processController.DetailViewItemChanged += InternalDetailViewItemChanged;
					// The process controller asks the form to save before it continues; when
					// nothing needs saving, the continuation runs at once.
					processController.TrySaveForm = (willClose, continueWith) =>
					{
						if (this.NeedSave(true))
							this.TrySave(willClose, continueWith);
						else
							continueWith();
					};

					AddController(processController);
				}

				// Must run after the process controller is added, because InitializeCommand finds
				// it through the ProcessController property to add the SwitchProcess command.
				this.InitializeCommand(commandsCfg);

				if (processController != null)
				{
					processController.SwitchProcessCommand = m_statusCommand.FirstOrDefault(c => c.Name == CmdSwitchProcess);
				}

				string[] noProperties = new string[0];
				// Each view block is: view ID line, an optional "@layout" line followed by a
				// layout line, a property list line and a format line. Lines claimed by
				// ParseConfigurationLines are skipped first. A null read ends the loop.
				while (configurationLine != null)
				{
					if (ParseConfigurationLines(this.EntityName, configurationLine, r, version))
					{
						configurationLine = r.ReadLine();
						continue;
					}
					var layout = new FlexiViewLayout(null, true, 0);

					string viewID = configurationLine;
					configurationLine = r.ReadLine();
					if (configurationLine == "@layout")
					{
						layout.Parse(r.ReadLine());
						configurationLine = r.ReadLine();
					}
					if (version == 1)
						configurationLine = configurationLine.ToLowerInvariant();
					char splitChar = ';';//columns are split with semicolon
					string[] usedProperties = noProperties;
					if (!string.IsNullOrEmpty(configurationLine) && configurationLine[0] == '\t')//view with "all attributes property list" can be split with tabs
					{
						splitChar = '\t';
						configurationLine = configurationLine.Substring(1);
					}
					if (!string.IsNullOrEmpty(configurationLine))
						usedProperties = configurationLine.Split(splitChar);

					int[] formatConfig = null;
					string formatLine = r.ReadLine();
					if (!string.IsNullOrEmpty(formatLine))
						formatConfig = formatLine.Split(';').Select(x => int.Parse(x, NumberFormatInfo.InvariantInfo)).ToArray();

					var newView = detCtl.AddDetailView(this.m_repository.MetaEntity, typeof(TEntity), m_formSharedVariable, layout, viewID, usedProperties, formatConfig,
						() => EntityInstance);
					layout.View = newView;

					AddViewToForm(newView, layout);
					newView.ItemValidating += InternalDetailViewItemChanging;

					configurationLine = r.ReadLine();
				}

				this.Form.Caption = Localization.Get(this.EntityName);
			}
		}

		/// <summary>
		/// Relies on the DetailViewController being the first item in Controllers.
		/// </summary>
		[JsonProperty("detailViews", typeof(IDetailView))]
		protected DetailViewCollection DetailViews
		{
			get { return ((DetailViewController)Controllers[0]).DetailViews; }
		}

		/// <summary>
		/// Changes raised before Load completes, or after Clear, are ignored, so setup work does
		/// not trigger item-changed scripts.
		/// </summary>
		private void InternalDetailViewItemChanged(object sender, DetailViewItemArgs e)
		{
            if (IsLoaded)
			    OnDetailViewItemChanged(e.Item);
		}
		/// <summary>
		/// Replays a change for every item of every detail view. Load calls it while IsLoaded is
		/// still false, so the item-changed script runs with IsLoaded false and OnCanExecuteChanged
		/// is skipped.
		/// </summary>
		private void InternalRaiseDetailItemChanged()
		{
			foreach (var detView in DetailViews)
			{
				for (int i = 0, cnt = detView.Count; i < cnt; i++)
				{
					OnDetailViewItemChanged(detView[i]);
				}
			}
		}

		/// <summary>
		/// Validation events are forwarded only while the form is loaded; subclasses react by
		/// overriding OnDetailViewItemChanging.
		/// </summary>
		private void InternalDetailViewItemChanging(object sender, DetailViewItemValidatingArgs e)
		{
            if (IsLoaded)
			    OnDetailViewItemChanging(e);
		}
		protected virtual void OnDetailViewItemChanging(DetailViewItemValidatingArgs e)
		{
		}

        /// <summary>
        /// Creates the five-slot array on the first non-empty script. Null or empty text leaves the
        /// slot unset.
        /// </summary>
        private void AddScript(int index, string script)
        {
            if (!string.IsNullOrEmpty(script))
            {
                if (m_scripts == null)
                    m_scripts = new object[5];
                m_scripts[index] = script;
            }
        }

		/// <summary>
		/// Each appended definition is joined to the existing text with one extra '|'. Example: "X"
		/// with a process controller becomes "X|SwitchProcess||", followed by "|" and the address
		/// commands. A null configuration concatenates as empty, so the joins are skipped.
		/// </summary>
		protected virtual void InitializeCommand(string configuration)
		{
			if (this.ProcessController != null)
			{
				if (!string.IsNullOrEmpty(configuration))
					configuration += '|';
				configuration += CmdSwitchProcess + "||";
			}

			if (!string.IsNullOrEmpty(configuration))
				configuration += '|';
			configuration += CmdUpdateGPS + "|||" + CmdUpdateAddress + "|||" + CmdNavigateTo + "|||" + CmdLookupAddress + "||";
			FormCommand.Parse(m_statusCommand, EntityName, configuration);
		}

		/// <summary>
		/// Only dynamic items run the item-changed script and notify web controllers. The
		/// ChangedItem and IsLoaded values are added as temporary variables for that run only.
		/// </summary>
		protected virtual void OnDetailViewItemChanged(IDetailItem item)
		{
			if (DetailViewController.IsDynamicItem(item))
			{
                // The context is set up and executed separately, instead of through
                // RunPreparedScript, so the temporary variables can be added in between.
                if (PrepareScript(SCRIPT_ITEMCHANGED))
                {
                    var ctx = SetupPreparedScript(SCRIPT_ITEMCHANGED, null);
                    if (ctx != null)
                    {
                        ctx.AddTempVariable("ChangedItem", new SimpleVariable("ChangedItem", item.Name));
                        ctx.AddTempVariable("IsLoaded", new SimpleVariable("IsLoaded", IsLoaded));
                        ctx.Execute();
                    }
                }

                if (Controllers != null)
                {
                    foreach (var wc in Controllers.OfType<WebController>())
                        wc.OnDetailItemChanged(item);
                }
			}

            if (IsLoaded)
			    OnCanExecuteChanged();
		}

		protected virtual void InitializeEntityFromOptions(Dictionary<string, object> options)
		{
			object initOption;
			if (options != null && options.TryGetValue("@initialize", out initOption))
			{
				var initDict = (Dictionary<string, object>)initOption;
                var ent = this.EntityInstance;
				foreach (var kvp in initDict)
				{
                    ent.TrySetValue(kvp.Key, kvp.Value);
				}
			}
		}

        /// <summary>
        /// Order matters here. Shared-variable storage and process fields are set before base.Load.
        /// Dirty flags are then cleared and IsLoaded set before option values and the on-load
        /// script run, so only those later changes count as edits.
        /// </summary>
        protected override void Load(Dictionary<string, object> options)
        {
            if (m_formSharedVariable != null)
                m_formSharedVariable.SetupStorage(EntityInstance);

            bool wasDirty = false;

			var processController = this.ProcessController;
			if (processController != null)
			{
				// Process fields come from the open options when present; null option values are
				// not written.
				this.InitProperty(options, "processid");
				this.InitProperty(options, "stageid");
				this.InitProperty(options, "stepname");

                processController.ProcessInstance = GetOption<DynamicEntity>(options,
                    "ProcessInstance", null);
                processController.Entity = EntityInstance;
                processController.IsLoaded = true;
                // Captured before base.Load and IsDirty = false reset the flags, then restored at
                // the end so a dirty process state survives loading.
                wasDirty = processController.IsDirty;

                var visibleStage = GetOption<Guid?>(options, "VisibleStage", null);
                if (visibleStage.HasValue)
                {
                    processController.ShowStage(visibleStage.Value);
                }
			}

			base.Load(options);
			InternalRaiseDetailItemChanged();
            IsDirty = false;
            IsLoaded = true;
			InitializeEntityFromOptions(options);

            bool wasEditable = this.CanEdit();
            string formName = null;
            // The on-load script can change this variable; comparing it with wasEditable
            // afterwards decides whether every detail view is enabled or disabled.
            var isEditableVar = new SimpleVariable("IsFormEditable", wasEditable);
            if (PrepareScript(SCRIPT_ONLOAD))
            {
                m_vars[isEditableVar.Name] = isEditableVar;
                RunPreparedScript(SCRIPT_ONLOAD, (sender, success) =>
                {
                    // Clear sets m_vars to null, so a script that finishes after the form was
                    // cleared does nothing here.
                    if (m_vars != null)
                    {
                        this.OnCanExecuteChanged();
                        bool isEditable = true.Equals(isEditableVar.Value);
                        if (isEditable != wasEditable)
                        {
                            foreach (var v in DetailViews)
                            {
                                v.IsEnabled = isEditable;
                            }
                        }

                        // A FormName set by the script may switch to another form definition; the
                        // empty initial value leaves the current form in place.
                        formName = (string)((SimpleVariable)m_vars["FormName"]).Value;
                        ReloadFormIfNameChangedAsync(formName, options);
                    }
                });
            }
            else
            {
                // Without an on-load script formName is still null, so this call never reloads.
                ReloadFormIfNameChangedAsync(formName, options);
                OnCanExecuteChanged();
            }

            if (wasDirty)
                ProcessController.IsDirty = true;
		}

        /// <summary>
        /// Reloads only when the requested name maps to a different configuration path. The form is
        /// cleared and the same entity, relationship and options are shown in a new edit dialog.
        /// Handlers subscribed to Cleared move to the new form, so they do not fire for this clear.
        /// </summary>
        protected void ReloadFormIfNameChangedAsync(string formName, Dictionary<string, object> options)
        {
            if (!string.IsNullOrEmpty(formName) && ConfigPath != ControllerFactory.MakeFormPath(EntityName, formName))
            {
                Form.InvokeOnUIThread(_ =>
                {
                    var target = this.Relationship;
                    var entity = this.EntityInstance;
                    var cancelHandler = Cleared;
                    Cleared = null;//unsubscribe from this form
                    Form.Animate = false;
                    this.ClearForm();
                    // Stores the chosen form name on the entity as a custom property before the
                    // new dialog is opened.
                    entity.AddCustomProperty("FormName", formName, CrmType.String);

                    var newForm = FormManager.Instance.ShowEditDialog(entity, target, options, Owner);
                    if (newForm != null && cancelHandler != null)
                        newForm.Cleared += cancelHandler;
                });
            }
        }

		public override void BringToFront(Dictionary<string, object> options)
		{
			this.InitializeEntityFromOptions(options);
			base.BringToFront(options);

            var visibleStage = GetOption<Guid?>(options, "VisibleStage", null);
            if (visibleStage.HasValue)
            {
                var processController = this.ProcessController;
                if (processController != null && processController.IsLoaded)
                    processController.ShowStage(visibleStage.Value);

                for (int i = 0; i < Form.ViewCount; ++i)
                {
                    // Without a process flow there is no process view to select.
                    if (processController != null && Form[i] == processController.DetailViews[0])
                    {
                        Form.SelectedViewIndex = i;
                        return;
                    }
                }
            }
		}

		/// <summary>
		/// The first ProcessController among the controllers, or null when there is none or the
		/// controller list is not set.
		/// </summary>
		protected ProcessController ProcessController
		{
			get { return this.Controllers != null ? this.Controllers.OfType<ProcessController>().FirstOrDefault() : null; }
		}

		/// <summary>
		/// For each command, ForcedEnabled overrides the computed state. The check-command script
		/// then runs with that command in the "Command" variable and may change it. Web controllers
		/// and the primary command bar are updated last.
		/// </summary>
		public override void OnCanExecuteChanged()
		{
			foreach (var c in this.m_statusCommand)
			{
				// The CanExecuteCommand argument is evaluated even when ForcedEnabled has a value.
				c.IsEnabled = c.ForcedEnabled.GetValueOrDefault(this.CanExecuteCommand(c));

                if (PrepareScript(SCRIPT_CHECKCOMMAND))
                {
                    ((CommandVariable)m_vars["Command"]).Command = c;
                    RunPreparedScript(SCRIPT_CHECKCOMMAND, null);
                }
			}

			var ctls = this.Controllers;
			if (ctls != null)
			{
				foreach (var wc in ctls.OfType<WebController>())
					wc.OnCanExecuteChanged(this.m_statusCommand);
			}

            RefreshStatusCommands();
		}

        /// <summary>
        /// Resumable form of the command check. When a script returns null (still running), the
        /// loop stops and the completion callback continues from index i. The callback acts only
        /// for asynchronous contexts; a synchronous run is continued by the loop itself, so no
        /// command is processed twice.
        /// </summary>
        private void AsyncCanExecuteCommand(int i)
        {
            while (i < this.m_statusCommand.Count)
            {
                var c = this.m_statusCommand[i++];
                c.IsEnabled = CanExecuteCommand(c);

                if (PrepareScript(SCRIPT_CHECKCOMMAND))
                {
                    ((CommandVariable)m_vars["Command"]).Command = c;
                    var asyncResult = RunPreparedScript(SCRIPT_CHECKCOMMAND, (sender, success) =>
                    {
                        if (((ExecutionContext)sender).IsAsync)
                        {
                            AsyncCanExecuteCommand(i);
                        }
                    });

                    if (asyncResult == null)
                        return;
                }
            }
            // If more refreshes are pending, the pass restarts from 0; web controllers and the
            // command bar are updated only after the final pass.
            if (--m_commandRefreshing > 0)
            {
                AsyncCanExecuteCommand(0);
                return;
            }

            var ctls = this.Controllers;
            if (ctls != null)
            {
                foreach (var wc in ctls.OfType<WebController>())
                    wc.OnCanExecuteChanged(m_statusCommand);
            }

            RefreshStatusCommands();
        }

		/// <summary>
		/// Primary commands are those that are enabled and not secondary; address commands count
		/// only on flexi forms.
		/// </summary>
		private void RefreshStatusCommands()
		{
			var statusCommands = this.m_statusCommand.Where(c => c.IsEnabled && !c.IsSecondary && (IsFlexiForm || !DetailViewController.IsAddressCommand(c))).ToArray();
			SetupPrimaryCommand(statusCommands);
		}

		public bool CanExecuteCommandByName(string cmdName)
		{
			var cmd = m_statusCommand.FirstOrDefault(cmd1 => cmd1.Name == cmdName);
			return cmd != null && cmd.IsEnabled;
		}

		/// <summary>
		/// The command bar is refreshed only when the enabled state actually changes.
		/// </summary>
		public sealed override void EnableCommandByName(string cmdName, bool enable)
		{
			var cmd = this.ResolveCommandByName(cmdName);

			if (cmd != null)
			{
			    if (cmd.IsEnabled != enable)
			    {
			        cmd.IsEnabled = enable;
			        RefreshStatusCommands();
			    }
			}
		}

		/// <summary>
		/// Disabled or unknown commands are ignored silently.
		/// </summary>
		public sealed override void ExecuteCommandByName(string cmdName)
		{
			var cmd = this.ResolveCommandByName(cmdName);
			if (cmd != null && cmd.IsEnabled)
			{
				this.OnExecuteCommand(cmd);
			}
		}

		/// <summary>
		/// A name such as "ChangeStatus/2" matches the command named ChangeStatus with Param 2. If
		/// the part after '/' is not an integer, the whole string, such as "A/b", is matched as a
		/// plain name.
		/// </summary>
		public FormCommand ResolveCommandByName(string cmdName)
		{
			int iParam;
			var cmdWithIndexParam = cmdName.Split('/');
			if (cmdWithIndexParam.Length == 2 && int.TryParse(cmdWithIndexParam[1], out iParam))
			{
				return m_statusCommand.FirstOrDefault(cmd => cmd.Name == cmdWithIndexParam[0] && cmd.Param == iParam);
			}
			return m_statusCommand.FirstOrDefault(cmd => cmd.Name == cmdName);
		}

		protected virtual bool CanExecuteCommand(FormCommand command)
		{
			// True only for a saved record; new or missing entities disable Delete, Favorite,
			// EmailLink and every command that falls to the default case.
			var hasValidEntity = this.EntityInstance != null && !this.EntityInstance.IsNew;

			switch (command.Name)
			{
				case CmdDelete:
					return hasValidEntity && this.EntityInstance.Meta.CanDelete();
				case CmdFavorite:
				case CmdEmailLink:
					return hasValidEntity;
				case CmdUpdateGPS:
				case CmdUpdateAddress:
				case CmdNavigateTo:
				case CmdLookupAddress:
					return ((DetailViewController)this.Controllers[0]).CanExecuteAddressCommand(command.Name);
				case CmdPrintReport:
					return Configuration.Instance.Settings.ServerVersion != 1000;
				case CmdRunMobileReport:
					return Metadata.IsEntityEnabled("renvaren_mobilereport");
				case CmdSave:
					// Save and SaveClose are mutually limited by the SaveBehavior setting:
					// SaveAndClose hides Save, and SaveOnly hides SaveClose.
					return Configuration.Instance.Settings.SaveBehavior != SaveBehavior.SaveAndClose;
				case CmdSaveAndClose:
					return Configuration.Instance.Settings.SaveBehavior != SaveBehavior.SaveOnly;
				case CmdSwitchProcess:
					return this.CanEdit();
				case "CheckIn":
					return GetTimeTrackingController(command.ParamString).CanExecuteCommand(command);
				default:
					// Commands without their own rule need an existing record and an editable
					// form.
					return hasValidEntity && this.CanEdit();
			}
		}

        /// <summary>
        /// Returns false when the slot has no script. The variable set is built only on first use,
        /// so forms without scripts never create it.
        /// </summary>
        private bool PrepareScript(int index)
        {
            if (m_scripts != null && m_scripts[index] != null)
            {
                if (m_vars == null)
                {
                    m_vars = new Dictionary<string, IVariable>();
                    InitializeScriptVariables(m_vars);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called once each time m_vars is rebuilt; Add throws if a key is added twice. Caption and
        /// CommandsVisibleForNew read and write this form's properties directly when a script uses
        /// them.
        /// </summary>
        protected virtual void InitializeScriptVariables(Dictionary<string, IVariable> vars)
        {
            vars.Add("Relationship", new RelationshipVariable(Relationship));
            vars.Add("Entity", new EntityVariable(EntityInstance));
            vars.Add("Form", new FormVariable(this.DetailViews, EntityName, EntityInstance.Meta));
            var conf = Configuration.Instance.Settings;
            vars.Add("Configuration", new ConfigurationVariable(conf));
            vars.Add("Shared", m_formSharedVariable);
            vars.Add("Command", new CommandVariable());
            vars.Add("FormName", new SimpleVariable("FormName", string.Empty));

			vars.Add("Caption", new WrappedVariable("Caption", CrmType.String, this, a => ((BaseEntityForm)a).Caption, (a, b) => ((BaseEntityForm)a).Caption = (string)b));
            vars.Add("CommandsVisibleForNew", new WrappedVariable("CommandsVisibleForNew", CrmType.Boolean,
                this, a => ((BaseEntityForm)a).CommandsVisibleForNew, (a, b) => ((BaseEntityForm)a).SetCommandsVisibleForNew((bool)b)));
            vars.Add("Tabs", new TabVariable(m_viewNameCache) { Form = this });
            vars.Add("Commands", new FormCommandsVariable(m_statusCommand));
        }

        /// <summary>
        /// The user's continuation always runs after OnScriptCompleted, so the running-script count
        /// is already decremented when it runs. A setup failure shows a message and returns null
        /// without counting.
        /// </summary>
        private ExecutionContext SetupPreparedScript(int index, Action<object, bool> continueWith)
        {
            var external = new Workflow.ExternalActions(this.Form);
            var handler = new Action<object, bool>(OnScriptCompleted);
            if (continueWith != null)
                handler = (sender, success) =>
                {
                    OnScriptCompleted(sender, success);
                    continueWith(sender, success);
                };
            // The slot is passed by ref, so Engine.Setup can replace the stored text;
            // OnScriptCompleted later looks for Workflow.Workflow objects in this array.
            var ctx = Engine.Setup(ref m_scripts[index], EntityName, m_vars, external, handler);
            if (ctx == null)
            {
                Form.SayText("Error applying Form Rule. See About Log.");
                return null;
            }
            ++m_runningScripts;
            if (m_runningScripts > MaxRunningScripts)
                LogTooManyScripts(EntityName);

            return ctx;
        }
        /// <summary>
        /// False means setup failed. Otherwise the result is whatever Execute returns;
        /// AsyncCanExecuteCommand treats null as still running.
        /// </summary>
        private bool? RunPreparedScript(int index, Action<object, bool> continueWith)
        {
            var ctx = SetupPreparedScript(index, continueWith);
            if (ctx == null)
                return false;
            return ctx.Execute();
        }

        /// <summary>
        /// Example: three overflows for one entity within the same second log once and count two.
        /// The next overflow in a later second logs "(2 similar errors not logged in the past)" and
        /// resets the count.
        /// </summary>
        private void LogTooManyScripts(string entityName)
        {
            int now = Environment.TickCount / 1000;
            if (entityName == lastError_entity && now == lastError_when)
            {
                ++lastError_cnt;
                return;
            }
            // The logged figure is MaxRunningScripts + 1, which is 51.
            var message = string.Concat("Too many running scripts (", MaxRunningScripts + 1, "):", entityName);
            if (lastError_cnt > 0)
                message += " (" + lastError_cnt + " similar errors not logged in the past)";
            FormExtensions.Log(message);
            this.lastError_entity = entityName;
            this.lastError_when = now;
            this.lastError_cnt = 0;
        }

        /// <summary>
        /// Decrements the running count for every completion. A failure logs the script's slot
        /// index, found by matching the context's program, or -1 if no slot matches, and shows an
        /// error line on the form if it is still present.
        /// </summary>
        private void OnScriptCompleted(object sender, bool success)
        {
            --m_runningScripts;
            if (!success)
            {
                int index = -1;
                var ctx = sender as ExecutionContext;
                if (ctx != null && m_scripts != null)
                {
                    index = m_scripts.IndexOf(r => r is Workflow.Workflow
                        && ((Workflow.Workflow)r).Program == ctx.Program);
                }
                Engine.Log(null, "Form:" + EntityName + "|Rule:" + index, null);

                var f = Form;
                if (f != null)
                    FormExtensions.SayText(f, "Error applying Form Rule. See About Log.");
            }
        }

		/// <summary>
		/// Handled is reset before the command script runs. The standard action follows only when
		/// the script succeeded and did not set Handled, so a failed script also blocks the
		/// command.
		/// </summary>
		protected override void OnExecuteCommand(FormCommand command)
		{
			const int index = SCRIPT_COMMANDEXECUTED;
			command.Handled = false;

            if (PrepareScript(index))
            {
               ((CommandVariable)m_vars["Command"]).Command = command;

                RunPreparedScript(index, (sender, success) =>
                {
                    if (success && !command.Handled)
                        OnStandardCommand(command);
                });
                return;
            }
            OnStandardCommand(command);
        }

        /// <summary>
        /// Web controllers get the first chance. The first one that handles the command ends
        /// processing, and in that case the UI command is not logged.
        /// </summary>
        private void OnStandardCommand(FormCommand command)
        {
			string commandName = command.Name;
			foreach (var wc in this.Controllers.OfType<WebController>())
			{
				if (wc.ExecuteCommand(commandName, command.Param))
				{
					command.Handled = true;
					return;
				}
			}

			if (commandName == CmdChangeStatus)
			{
				this.ValidateStatusAndClose(command.Param);//ChangeStatus
			}
			else if (commandName == CmdDelete)
			{
			    // The background sync check runs here and again in DeleteCallback, because a sync
			    // may start while the confirmation is open.
			    if (CheckBackgroundSync("CantDeleteWhileSync"))
				    this.Form.MessageBox(this.DeleteCallback, Localization.Get("Cmd.Delete"), true, Localization.Get("Cmd.Cancel"), Localization.Get("Cmd.Delete"));
			}
			else if (commandName == CmdFavorite)
			{
				Communication.AddToFavorites(this.EntityInstance, id =>
					{
						// When the callback receives a non-null value, the user is offered to
						// remove that favorites item instead.
						if (id != null)
							this.Form.MessageBox(x => FavoritesItem.Remove(MobileCrm.Configuration.Instance, (DynamicEntity)id), Localization.Get("Cmd.Remove") + " " + Localization.Get("Cmd.Favorite"), false, Localization.Get("Cmd.Cancel"), Localization.Get("Cmd.Remove"));
					}, this.Form);
			}
			else if (commandName == CmdEmailLink)
			{
                // An offline entity that the server does not have needs confirmation before the
                // link is sent.
                if (!this.EntityInstance.IsOnline && !EntityInstance.ExistsOnServer())
                {
                    this.Form.MessageBox(
                        _ => Communication.SendEmailLink(this.EntityInstance),
                        "Entity not synced, send anyway?",
                        false, Localization.Get("Cmd.Cancel"), Localization.Get("Cmd.Send"));
                }
                else
				    Communication.SendEmailLink(this.EntityInstance);
			}
			else if (commandName == CmdSwitchProcess)
			{
				this.ProcessController.SwitchProcess();
			}
			else if (commandName == CmdUpdateGPS || commandName == CmdUpdateAddress ||
					 commandName == CmdNavigateTo || commandName == CmdLookupAddress)
			{
				((DetailViewController)this.Controllers[0]).ExecuteAddressCommand(commandName, command.Param);
			}
			else if (commandName == CmdPrintReport)
			{
				ReportController.RunReport(this.EntityInstance, this.Form);
			}
			else if (commandName == CmdRunMobileReport)
			{
                // The report runs on saved data: unsaved changes or a new record first prompt to
                // save, and the report starts after the save chain completes.
                if (NeedSave(true))
                {
                    Form.MessageBox(f =>
                    {
                        TrySave(false, () =>
                        {
                            RunMobileReport(command);
                        });
                    }, command.Label, false, Localization.Get("Cmd.Cancel"),
                        Localization.Get("Cmd.SaveAndRunReport"));
                }
                else
                {
                    RunMobileReport(command);
                }
			}
			else if (commandName == "CheckIn")
			{
				GetTimeTrackingController(command.ParamString).ExecuteCommand(command);
			}
			else
			{
                FormExtensions.Log("Command not handled:" + commandName);
			}
            Platform.LogUiCommand(commandName, this);
		}

		/// <summary>
		/// A single controller per form: the parameter from the first call is used, and later
		/// parameters are ignored until Clear disposes it.
		/// </summary>
		private TimeTrackingController GetTimeTrackingController(string cmdParam)
		{
			if (_timeTrackingController == null)
				_timeTrackingController = new TimeTrackingController(this, cmdParam);
			return _timeTrackingController;
		}

		protected virtual void RunMobileReport(FormCommand command, Func<DynamicEntity> attachmentCreator = null, string reportFileName = null)
		{
			var controller = new Report.MobileReportController(EntityName, new List<IReference> { EntityInstance }, null, true, attachmentCreator, reportFileName);
			controller.SetupFromCommand(command);
            controller.ShowModal(Form);
		}

		/// <summary>
		/// The dialog's button result is not checked here.
		/// </summary>
		private void DeleteCallback(int action)
		{
			if (!CheckBackgroundSync("CantDeleteWhileSync"))
				return;
			Delete();
		}

		/// <summary>
		/// A local offline entity is deleted synchronously. Otherwise a DeleteRequest is queued and
		/// kept in m_saveRequest so IsWaiting blocks closing. On error the message is shown and the
		/// form stays open.
		/// </summary>
		protected virtual void Delete()
        {
            if (!MobileCrm.Configuration.AsyncOffline && !this.EntityInstance.IsOnline)
            {
                EntityInstance.Delete();
                OnDeleteCompleted();
            }
            else
            {
                var request = new DeleteRequest();
                request.Entity = EntityInstance;
                request.WaitWindow = Form.ShowPleaseWait(Localization.Get("Cmd.Delete"));
                request.Callback = _r =>
                {
                    m_saveRequest = null;
                    var r = (DeleteRequest)_r;
                    if (r.Exception != null)
                    {
                        Form.SayError(r.Exception);
                        return;
                    }
                    OnDeleteCompleted();
                };
                m_saveRequest = request;
                OnlineRepository.AddRequest(request, EntityInstance.IsOnline);
            }
		}

        protected virtual void OnDeleteCompleted()
        {
            SaveAndClose(false);
        }

		/// <summary>
		/// The old status value is put back if validation fails, so a rejected status change leaves
		/// the entity as it was.
		/// </summary>
		protected void SetStatusAndSave(int statusCode, Action continueWith)
		{
			var fldName = this.EntityInstance.Meta.StatusField.Name;
			var statusValue = this.EntityInstance[fldName];
			this.EntityInstance[fldName] = statusCode;
			this.Validate(r =>
				{
					if (r)
						this.Save(continueWith);
					else
						this.EntityInstance[fldName] = statusValue;
				});
		}

		/// <summary>
		/// Convenience overload that continues only on success; a failure ends the chain without a
		/// callback.
		/// </summary>
		protected virtual void Validate(Action continueWith)
		{
			this.Validate(r =>
			{
				if (r)
					continueWith();
			});
		}

		/// <summary>
		/// Three stages: synchronous Validate on each controller, where anything but exactly "OK"
		/// fails; then the on-validate script; then the asynchronous checks in
		/// ValidateControllersAsync. Every path calls continueWith exactly once with the result.
		/// </summary>
		protected virtual void Validate(Action<bool> continueWith)
		{
			if (!CheckBackgroundSync("CantSaveWhileSync"))
			{
				continueWith(false);
				return;
			}
			foreach (var ctl in this.Controllers)
			{
				string msg = ctl.Validate(this.EntityInstance);
				if (msg != "OK")
				{
					SayErrorText(msg);
					continueWith(false);
					return;
				}
			}
            if (PrepareScript(SCRIPT_ONVALIDATE))
            {
                // Fresh variables are used on every run, so a message from an earlier validation
                // cannot carry over.
                var errMsg = new SimpleVariable("ErrorMessage", null);
                var warningMsg = new SimpleVariable("WarningMessage", null);
                m_vars[errMsg.Name] = errMsg;
                m_vars[warningMsg.Name] = warningMsg;
                this.RunPreparedScript(SCRIPT_ONVALIDATE, (sender, success) =>
                    {
                        if (!success)
                        {
                            continueWith(false);
                            return;
                        }
                        string msg = errMsg.Value as string;
                        if (!string.IsNullOrEmpty(msg))
                        {
                            SayErrorText(msg);
                            continueWith(false);
                            return;
                        }
                        msg = warningMsg.Value as string;
                        if (!string.IsNullOrEmpty(msg))
                        {
                            msg = Engine.GetRuleLocalizedText(msg);
                            Form.MessageBox(r =>
                            {
                                // Button 0 is "Yes", which continues validation; any other answer
                                // fails it.
                                if (r == 0)
                                    ValidateControllersAsync(0, continueWith);
                                else
                                    continueWith(false);
                            }, msg, false, null, Localization.Get("Cmd.Yes"), Localization.Get("Cmd.No"));
                            return;
                        }
                        ValidateControllersAsync(0, continueWith);
                    });
                return;
            }

            ValidateControllersAsync(0, continueWith);
        }

        /// <summary>
        /// One index covers all checks. Example: with 2 associated views and 3 controllers, indices
        /// 0 and 1 are views, 2 to 4 are controllers (ctls[index - 2]), and 5 is duplicate
        /// detection. A validator returns "OK" to continue, an error text to fail, or null to
        /// finish later through the callback.
        /// </summary>
        private void ValidateControllersAsync(int startIndex, Action<bool> continueWith)
        {
            var assoc = this.AssociatedViews;
            var ctls = this.Controllers;

            int assocCount = assoc.Count;
            int totalCount = assocCount + ctls.Count;
            while (startIndex <= totalCount)
            {
                Func<DynamicEntity, Action<string>, string> validate;

                if (startIndex < assocCount)
                    validate = assoc[startIndex].ValidateAsync;
                else if (startIndex < totalCount)
                    validate = ctls[startIndex - assocCount].ValidateAsync;
                else if (startIndex == totalCount)
                    validate = DetectDuplicatesAsync;
                else
                    break;

                var imm = validate(this.EntityInstance, err =>
                    {
                        if (err == null)
                        {
                            ValidateControllersAsync(startIndex + 1, continueWith);
                            return;
                        }
                        // Duplicate detection has already shown its own dialog, so its "Failed"
                        // result is not shown again.
                        if (startIndex != totalCount)
                            SayErrorText(err);
                        continueWith(false);
                    });

                if (imm == null)
                    return;//we are waiting

                if (imm != "OK")
                {
                    SayErrorText(imm);
                    continueWith(false);
                    return;
                }
                ++startIndex;
            }
            continueWith(true);
        }

		/// <summary>
		/// A controller that returns true from PostSaveAsync calls the continuation itself, which
		/// resumes at the next index. After the last controller, the dirty flags are cleared and
		/// continueWith runs.
		/// </summary>
		protected internal virtual void RaisePostSaveAsync(int startIndex, Action continueWith)
		{
            var ctls = this.Controllers;

			while (startIndex < ctls.Count)
			{
				if (ctls[startIndex].PostSaveAsync(() => RaisePostSaveAsync(startIndex + 1, continueWith)))
					return;//we are waiting
				startIndex++;
			}
            OnSaveCompleted();
            if (continueWith != null)
                continueWith();
		}
        /// <summary>
        /// Runs only when detection is enabled and both rule entities exist in metadata. It always
        /// answers later through continueWith: null to go on, or "Failed" when the user cancels
        /// after a duplicate or error is reported.
        /// </summary>
        private string DetectDuplicatesAsync(DynamicEntity entity, Action<string> continueWith)
        {
            var opts = MobileCrm.Configuration.Instance.Settings.DuplicateDetection;
            if (opts != DuplicateDetectionOptions.Disabled && Metadata.IsEntityEnabled("duplicaterule") &&
                Metadata.IsEntityEnabled("duplicaterulecondition"))
            {
                // These are static settings on the validator type and are set before each detector
                // is created.
                DuplicateRulesValidator.ValidateAgainstServer = entity.IsOnline || opts == DuplicateDetectionOptions.AlwaysOnline;
                DuplicateRulesValidator.UseServerRules = entity.IsOnline;
                var detector = new DuplicateRulesValidator();
                detector.Execute(entity, ok =>
                {
                    if (!ok)
                    {
                        // Error may be an exception, which gets a localized prefix, or a ready
                        // message string.
                        var msg = detector.Error is Exception
                            ? Localization.Get("Msg.DuplicateDetectionFailed") + ":\n" + detector.Error
                            : (string)detector.Error;

                        Form.MessageBox(r =>
                        {
                            if (r == 0)
                                continueWith(null);
                            else
                                continueWith("Failed");
                        }, msg, true, null, Localization.Get("Cmd.SaveAnyway"), Localization.Get("Cmd.Cancel"));
                    }
                    else
                    {
                        continueWith(null);
                    }
                }, () => FormExtensions.ShowLocalizedWait(Form, "Msg.DuplicateDetection"));
                return null;
            }
            return "OK";
        }

        /// <summary>
        /// Empty messages are dropped; others pass through the rule-text localization before
        /// display.
        /// </summary>
        private void SayErrorText(string errorMessage)
        {
            if (!string.IsNullOrEmpty(errorMessage))
            {
                errorMessage = Engine.GetRuleLocalizedText(errorMessage);
                Form.SayText(errorMessage);
            }
        }

		/// <summary>
		/// Associated views and dirty controllers are saved first. An exception there shows the
		/// error and ends the chain without calling continueWith. The entity is then saved
		/// synchronously when offline without async mode, or through a queued SaveRequest.
		/// </summary>
		protected virtual void Save(Action continueWith)
        {
            try
            {
                foreach (var l in AssociatedViews)
                {
                    if (l.IsDirty) l.Save();
                }
                foreach (var ac in Controllers)
                {
                    if (ac.IsDirty) ac.Save();
                }
            }
            catch (Exception ex)
            {
                Form.SayError(ex);
                return;
            }

            if (!MobileCrm.Configuration.AsyncOffline &&!this.EntityInstance.IsOnline)
            {
                this.EntityInstance.Save();
                this.RaisePostSaveAsync(0, continueWith);
            }
            else
            {
                this.m_saveRequest = new SaveRequest
                {
                    Callback = SaveAsyncCompleted,
                    Entity = EntityInstance,
                    WaitWindow = Form.ShowLocalizedWait("Msg.Saving"),
                    ContinueWith = continueWith
                };
                OnlineRepository.AddRequest(m_saveRequest, this.EntityInstance.IsOnline);
            }
		}

		/// <summary>
		/// On failure the form stays open and the continuation is dropped. One specific server
		/// message about non-emailable recipients is replaced by a localized alert.
		/// </summary>
		private void SaveAsyncCompleted(object r)
		{
			var request = (SaveRequest)r;
			this.m_saveRequest = null;
			if (request.Exception != null)
			{
				var msg = request.Exception.Message;
                if (msg != null && msg.IndexOf("Object address not found on party or party is marked as non-emailable") >= 0)
					this.Form.SayText(Localization.GetTextOrDefault("Alert.NoEmailAddress", "One or more recipients do not have an email address or are marked non-emailable."));
				else
                    this.Form.SayError(request.Exception);
			}
			else
			{
			    // A new record opened from a many-to-many relationship is linked to the
			    // relationship target before post-save processing runs.
			    if (request.Operation == EntityOperation.Created
			        && Relationship != null && !string.IsNullOrEmpty(Relationship.IntersectEntity))
			    {
			        var addRequest = new UpdateManyToManyReferenceRequest
			        {
			            IntersectEntity = Relationship.IntersectEntity,
			            Entity = EntityInstance
			        };
			        addRequest.Added = new IReference[] {Relationship.Target};

			        addRequest.WaitWindow = Form.ShowLocalizedWait("Msg.Saving");
			        addRequest.Callback = ctx => RaisePostSaveAsync(0, request.ContinueWith);
			        OnlineRepository.AddRequest(addRequest, EntityInstance.IsOnline);
			    }
			    else
			    {
                    RaisePostSaveAsync(0, request.ContinueWith);
			    }
			}
		}

		/// <summary>
		/// Null option values are ignored unless overrideIfNull is set, so they do not overwrite
		/// existing field values.
		/// </summary>
		protected void InitProperty(Dictionary<string, object> options, string propertyName, bool overrideIfNull = false)
		{
			object propertyValue;
			if (options != null && options.TryGetValue(propertyName, out propertyValue) && (propertyValue != null || overrideIfNull))
			{
				this.EntityInstance.TrySetValue(propertyName, propertyValue);
			}
		}

		/// <summary>
		/// IsLoaded is cleared first, so changes raised while clearing do not run scripts. Forced
		/// command states and script variables are reset, and any pending request and the
		/// time-tracking controller are disposed.
		/// </summary>
		protected override void Clear()
		{
            IsLoaded = false;

            base.Clear();

            if (m_formSharedVariable != null)
                m_formSharedVariable.SetupStorage(null);

            if (m_statusCommand != null)
            {
                foreach (var c in m_statusCommand)
                    c.ForcedEnabled = null;
            }
            m_vars = null;

			if (this.m_saveRequest != null)
			{
				this.m_saveRequest.Dispose();
				this.m_saveRequest = null;
			}
			if (_timeTrackingController != null)
			{
				_timeTrackingController.Dispose();
				_timeTrackingController = null;
			}
		}

		protected List<FormCommand> m_statusCommand;
		private EntityCustomVariable m_formSharedVariable;

		/// <summary>
		/// Dirty if any associated view or controller is dirty; setting the value pushes it to all
		/// of them.
		/// </summary>
		[JsonProperty("isDirty")]
		protected virtual bool IsDirty
		{
			get
			{
				if (AssociatedViews.Any(a => a.IsDirty))
					return true;
				return Controllers.Any(d => d.IsDirty);
			}
			set
			{
				AssociatedViews.ForEach(a => a.IsDirty = value);
				Controllers.ForEach(d => d.IsDirty = value);
			}
		}

		protected Renvaren.UI.ICommand m_saveCmd;
		protected SaveRequest m_saveRequest;
		protected override void OnSelectedViewChanged()
		{
			base.OnSelectedViewChanged();
			// The save command becomes the secondary command only when none is set, the form is
			// editable, and at least one secondary status command (Save or SaveClose) is enabled.
			if (this.Form.SecondaryCommand == null && CanEdit() && m_statusCommand.Any(c => c.IsSecondary && c.IsEnabled))
			{
				this.Form.SecondaryCommand = m_saveCmd;
			}
		}
		/// <summary>
		/// A null reference creates a new record. With entity mapping and a relationship target,
		/// values are copied either by a server request or locally. The asynchronous path returns
		/// null and finishes loading in InitializeEntityAsyncCompleted.
		/// </summary>
		protected override DynamicEntity GetEntity(IReference entity, Relationship relationship, Dictionary<string, object> options)
		{
			DynamicEntity result = null;
			var forceNew = entity == null;
			if (forceNew)
			{
				var online = MobileCrm.Configuration.Instance.IsOnline;
				result = m_repository.CreateNewInstance();
                result.IsOnline = online;
				this.InitializeEmail(result, options);

				if (relationship != null && relationship.Target != null)
				{
					this.InitializeRelationshipProperty(result, relationship);
					if (MobileCrm.Configuration.Instance.Settings.UseEntityMapping)
					{
						if (MobileCrm.Configuration.AsyncOffline || online)
						{
							InitializeEntityAsync(result, relationship.Target, options);
							return null;
						}
						else
						{
							// Local mapping copies from the target only when it is a
							// DynamicEntity; the as-cast yields null for other reference types.
							DynamicRepository.InitializeFrom(result, relationship.Target as DynamicEntity);
						}
					}
				}
			}
			else
			{
				result = base.GetEntity(entity, relationship, options);
			}
			return result;
		}

		protected virtual void InitializeRelationshipProperty(DynamicEntity result, Relationship relationship)
		{
			result.TrySetValue(relationship.SourceProperty, relationship.Target);
		}

		/// <summary>
		/// Fills a new record from an ActivityParty in "InitializeEmail". The display name goes to
		/// "lastname" when the entity has it, or else to the primary field, unless it equals the
		/// address. The address goes to the first email-format property only.
		/// </summary>
		private void InitializeEmail(DynamicEntity entity, Dictionary<string, object> options)
		{
			var ap = GetOption<MobileCrm.Data.ActivityParty>(options, "InitializeEmail", null);
			if (ap != null)
			{
				var meta = entity.Meta;
				var lastName = ap.EmailName;

				if (ap.AddressUsed != lastName)
				{
					const string NameField = "lastname";
					string nameField = meta[NameField] != null ? NameField : meta.PrimaryFieldName;
					if (!string.IsNullOrEmpty(nameField))
						entity.TrySetValue(nameField, lastName);
				}

				foreach (var p in meta.Properties)
				{
					//find the property for the type of email
					if (p.Format == CrmDisplayFormat.Email)
					{
						entity.TrySetValue(p.Name, ap.AddressUsed);
						return;
					}
				}
			}
		}
        private void InitializeEntityAsync(DynamicEntity target, IReference source, Dictionary<string, object> options)
        {
            var request = new InitializeFromRequest();
            request.Entity = target;
            request.SourceEntity = source;
            request.Callback = InitializeEntityAsyncCompleted;
            request.Options = options;
            request.WaitWindow = Form.ShowLocalizedWait("Msg.Loading");
            // Stored as the pending load request until the callback clears it.
            this.m_loadRequest = request;
            OnlineRepository.AddRequest(request, target.IsOnline);
        }

        /// <summary>
        /// On success, the mapped entity becomes the form's entity and loading continues with the
        /// original options. On failure, the message is shown and the form closes once it is
        /// dismissed.
        /// </summary>
        private void InitializeEntityAsyncCompleted(object x)
        {
            var r = (InitializeFromRequest)x;
            this.m_loadRequest = null;
            if (r.Exception == null)
            {
                this.EntityInstance = (DynamicEntity)r.Entity;
                this.PrvLoad(r.Options);
            }
            else
            {
                string text = r.Exception.GetExtendedMessage(false) ?? "Exception";
                this.Form.MessageBox(_ => Form.Close(), text, true, null, Localization.Get("Cmd.Ok"));
            }
        }

		/// <summary>
		/// Closing is refused while work is pending. With unsaved changes, closing is cancelled and
		/// the user is asked instead; button 0 saves and then closes, and any other button closes
		/// without saving.
		/// </summary>
		protected override void OnFormClosing(object sender, CancelEventArgs args)
		{
            if (IsWaiting)
            {
                args.Cancel = true;
                return;
            }

			if (this.NeedSave(false))
			{
				this.Form.AskSave(r => this.SaveAndClose(r == 0));
				args.Cancel = true;
			}
		}

		protected virtual void OnSaveCompleted()
		{
			IsDirty = false;
		}

		/// <summary>
		/// &amp;&amp; binds before ||, so this is editable AND (dirty OR (new AND user action)).
		/// Example: an unchanged new record needs saving for a Save command but not when the form
		/// is closed.
		/// </summary>
		protected virtual bool NeedSave(bool onUserAction)
		{
			return this.CanEdit() && 
			(IsDirty || this.EntityInstance.IsNew && onUserAction);
        }

        protected virtual void TrySave(bool willClose, Action continueWith)
		{
			try
			{
				// Save runs only when validation succeeds. The catch covers only exceptions thrown
				// before the chain waits asynchronously.
				this.Validate(r => { if (r) this.Save(continueWith); });

			}
			catch (Exception exp)
			{
				this.Form.SayError(exp, true);
			}
		}

        /// <summary>
        /// Example: Save and SaveClose both enabled on a new record gives a plain save, so the form
        /// stays open. On an existing record it gives save-and-close. With neither enabled, nothing
        /// happens.
        /// </summary>
        protected virtual void ExecuteSaveCommand()
        {
            bool canSave = m_statusCommand.Any(c => c.IsEnabled && c.Name == CmdSave);
            bool canSaveAndClose = m_statusCommand.Any(c => c.IsEnabled && c.Name == CmdSaveAndClose);
            int sac = -1;
            if (canSave)
            {
                sac = 0;
                if (EntityInstance.IsNew)
                    canSaveAndClose = false;
            }
            if (canSaveAndClose)
                sac = 1;

            if (sac >= 0)
                InternalSave(sac > 0);
        }

        /// <summary>
        /// Saves (when asked) and closes the form; without saving the changes are dropped.
        /// </summary>
        protected void SaveAndClose(bool save)
        {
            if (save)
            {
                // After a successful save, the recursive call closes the form; IsDirty is cleared
                // first, so OnFormClosing does not prompt again.
                TrySave(true, () => SaveAndClose(false));
                return;
            }
            IsDirty = false;
            this.Form.Close();
        }

        /// <summary>
        /// Sets the status, and when the record then validates, saves it and closes the form.
        /// </summary>
        protected void ValidateStatusAndClose(int statusCode)
        {
            SetStatusAndSave(statusCode, () => SaveAndClose(false));
        }

        private void InternalSave(bool close)
        {
            if (close)
            {
                SaveAndClose(true);
                return;
            }
            // Captured before saving because the reload decision depends on whether the record was
            // new when the save started.
            bool wasNew = EntityInstance.IsNew;
            TrySave(false, () => OnSaveCommandCompleted(wasNew));
        }

        /// <summary>
        /// Reloads the whole form when AfterSaveReload is Always, or when it is New and the record
        /// was new; otherwise only the entity-state change is raised.
        /// </summary>
        private void OnSaveCommandCompleted(bool wasNew)
        {
            var action = Configuration.Instance.Settings.AfterSaveReload;
            if (action == AfterSaveReload.Always ||
                (wasNew && action == AfterSaveReload.New))
            {
                this.ReloadForm();
            }
            else
            {
                OnEntityStateChanged();
            }
        }

        protected override void OnFormKeyDown(object sender, Renvaren.UI.FormKeyEventArgs e)
        {
            if (e.KeyData == KeyCtrlS)
            {
                // Uses the same condition as OnSelectedViewChanged for offering the save command.
                if (this.CanEdit() && m_statusCommand.Any(c => c.IsSecondary && c.IsEnabled))
                {
                    ExecuteSaveCommand();
                }
            }
            else if (e.KeyData == KeyCtrlF4)
            {
                this.Form.Close();
            }
            else if (e.KeyData == KeyCtrlN)
            {
                var cmd = this.Form.PrimaryCommand;
                // Only a primary command named "New" is run by this shortcut.
                if (cmd != null && cmd.Name == "New")
                {
                    cmd.Execute();
                }
            }
        }

        /// <summary>
        /// A hidden form can close even with unsaved changes; pending work always blocks closing.
        /// </summary>
        public override bool CanClose()
        {
            return !IsWaiting && (!this.Visible || !NeedSave(false));
        }

        /// <summary>
        /// True while a modal dialog is open, a save or delete request is pending, or any form
        /// script is still running.
        /// </summary>
        private bool IsWaiting
        {
            get { return this.HasModalDialog || m_saveRequest != null || m_runningScripts > 0; }
        }
		/// <summary>
		/// Set true in Load after the base load and dirty reset, and false at the start of Clear;
		/// item-change handling depends on it.
		/// </summary>
		protected bool IsLoaded { get; private set; }
	}
}
