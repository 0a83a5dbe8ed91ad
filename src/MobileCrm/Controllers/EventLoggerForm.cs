/*
 * Builds a screen that turns an event logger on or off and reads or sends its output.
 * LoadFormContent clears the detail view and rebuilds it for the logger's current state. When the
 * logger is open, it shows an "active" label and a Stop command. Otherwise it shows the setup
 * fields (close-after seconds, verbose, and one checkbox per category) and a Start command. Every
 * command goes through one adapter into OnExecuteCommand. Start and Stop change the logger's state
 * and then call LoadFormContent again, so the view and the command list always match that state.
 */
using System;
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.UI;
using Renvaren.UI;

namespace MobileCrm.Controllers
{
    public class EventLoggerForm : FormController
    {

        /// <summary>
        /// These names are the keys that OnExecuteCommand switches on, so a name changed here must
        /// match the case labels.
        /// </summary>
        private const string CMD_RUN = "StartCapturing";
        private const string CMD_EMAIL = "SendEmail";
        private const string CMD_DETAIL = "ViewDetail";
        private const string CMD_STOP = "StopCapturing";
        private const string CMD_CLEAR = "ClearLog";

        private IDetailView m_detailView;
        /// <summary>
        /// Filled by LoadSetupDetailView and read by Run to find each category's checkbox by name.
        /// Run is offered only alongside the setup view, so the array is set whenever Run can be
        /// chosen.
        /// </summary>
        private EventLogger.Category[] m_eventCategories;

        protected override void Initialize()
        {
            m_form.Caption = Localization.GetTextOrDefault("EventLogger.FormLabel", "Event Logger Form");
            m_detailView = m_form.AddDetailView("EventLoggerSetupView", "Event Logger Setup");

            // Content is built before base.Initialize runs, so the form starts with its items and
            // commands in place.
            LoadFormContent();

            base.Initialize();
        }

        private void LoadFormContent()
        {
            // Removing from the last index down keeps the indices of the items not yet removed
            // unchanged as the loop runs.
            for (int i = m_detailView.Count - 1; i >= 0; i--)
            {
                m_detailView.RemoveItem(i);
            }

            var commands = new List<FormCommand>();

            // Only this flag decides between the active view with Stop and the setup view with
            // Start.
            if (EventLogger.IsOpened)
            {
                commands.Add(new FormCommand { Name = CMD_STOP, Label = Localization.GetTextOrDefault("EventLogger.Stop", "Stop Event capturing"), IsSecondary = true });
                LoadLoggerActiveView();
            }
            else
            {
                commands.Add(new FormCommand { Name = CMD_RUN, Label = Localization.GetTextOrDefault("EventLogger.Start", "Start Event capturing"), IsSecondary = true });
                LoadSetupDetailView();
            }

            // Show, Email and Clear are added in both states, so the log can be read or cleared
            // whether or not capture is running.
            commands.Add(new FormCommand { Name = CMD_DETAIL, Label = Localization.GetTextOrDefault("EventLogger.ShowLog", "Show Event Log"), IsSecondary = true });
            commands.Add(new FormCommand { Name = CMD_EMAIL, Label = Localization.GetTextOrDefault("EventLogger.Email", "Email Event Log"), IsSecondary = true });
            commands.Add(new FormCommand { Name = CMD_CLEAR, Label = Localization.GetTextOrDefault("EventLogger.Clear", "Clear Event Log"), IsSecondary = true });

            // All commands are grouped under the "Action" label, and a chosen command comes back
            // as a FormCommand to OnExecuteCommand.
            var adapter = new FormCommandAdapter(m_form, OnExecuteCommand, commands.ToArray(), "Action");

            m_form.SecondaryCommand = adapter;
        }

        private void LoadLoggerActiveView()
        {
            var activeLabel = m_detailView.CreateItem<IDetailItemSeparator>();
            activeLabel.Label = Localization.GetTextOrDefault("EventLogger.LoggerActive", "Logger is active!");
            activeLabel.Name = "actionsLabelItem";

            m_detailView.AddItem(activeLabel, ControllerFactory.Instance.DefaultDetailItemStyle);
        }

        private void LoadSetupDetailView()
        {
            IDetailItemTextBox intervalItem = m_detailView.CreateItem<IDetailItemTextBox>();
            intervalItem.Name = "closeAfter";
            intervalItem.Label = Localization.GetTextOrDefault("EventLogger.CloseAfterLabel", "Close after x seconds");
            // The default is held as text; Run converts it with Convert.ToInt32, so "600" becomes
            // 600 seconds.
            intervalItem.Value = "600";
            m_detailView.AddItem(intervalItem, ControllerFactory.Instance.DefaultDetailItemStyle);

            IDetailItemCheckBox verboseItem = m_detailView.CreateItem<IDetailItemCheckBox>();
            verboseItem.Name = "verbose";
            verboseItem.Label = Localization.GetTextOrDefault("EventLogger.VerboseLabel", "Verbose Log");
            verboseItem.Value = false;
            m_detailView.AddItem(verboseItem, ControllerFactory.Instance.DefaultDetailItemStyle);

            var actionsLabel = m_detailView.CreateItem<IDetailItemSeparator>();
            actionsLabel.Label = Localization.GetTextOrDefault("EventLogger.SelectCategoryLabel", "Select which actions should be logged");
            actionsLabel.Name = "actionsLabelItem";

            m_detailView.AddItem(actionsLabel, ControllerFactory.Instance.DefaultDetailItemStyle);

            // Enum.GetValues returns every defined Category, so one checkbox is made for each
            // member of the enum.
            m_eventCategories = (EventLogger.Category[])Enum.GetValues(typeof(EventLogger.Category));
            foreach (var cat in m_eventCategories)
            {
                IDetailItemCheckBox item = m_detailView.CreateItem<IDetailItemCheckBox>();
                // Each category starts checked, and its item name is the enum name so Run can look
                // it up with cat.ToString().
                item.Value = true;
                item.Name = cat.ToString();
                item.Label = cat.ToString();
                m_detailView.AddItem(item, ControllerFactory.Instance.DefaultDetailItemStyle);
            }
        }

        /// <summary>
        /// Any exception from a command is caught and spoken with the command name, so a failure
        /// never leaves this handler.
        /// </summary>
        private void OnExecuteCommand(FormCommand cmd)
        {
            try
            {
                switch (cmd.Name)
                {
                    case CMD_EMAIL:
                        SendEmail();
                        break;
                    case CMD_DETAIL:
                        ViewDetail();
                        break;
                    case CMD_CLEAR:
                        EventLogger.Clear();
                        m_form.SayText(Localization.GetTextOrDefault("EventLogger.LogCleared", "Event Log was cleared."));
                        break;
                    case CMD_RUN:
                        Run();
                        break;
                    case CMD_STOP:
                        // After closing, the form is rebuilt so the setup fields and the Start
                        // command come back.
                        EventLogger.Close(true);
                        LoadFormContent();
                        m_form.SayText(Localization.GetTextOrDefault("EventLogger.CapturingStopped", "Event capturing stopped."));
                        break;
                }
            }
            catch (Exception ex)
            {
                m_form.SayText("Error on " + cmd.Name + ": " + ex.ExceptionToString());
            }
        }

        private void ViewDetail()
        {
            // TryGetContent has already told the user why it returned null, so this returns
            // without a further message.
            string content = TryGetContent();
            if (content == null) return;

            TextWindow.ShowText(m_form, content);
        }

        private void SendEmail()
        {
            string content = TryGetContent();
            if (content == null) return;

            AboutForm.SendEmail(content, "Vendor Event Log", false, null);
        }

        /// <summary>
        /// Returns null in two cases: the logger returned no content ("Log is empty." is shown), or
        /// it threw (the exception text is shown).
        /// </summary>
        private string TryGetContent()
        {
            try
            {
                string content = EventLogger.GetContent();
                if (content == null)
                {
                    m_form.SayText(Localization.GetTextOrDefault("EventLogger.LogEmpty", "Log is empty."));
                    return null;
                }
                return content;
            }
            catch (Exception ex)
            {
                m_form.SayText(ex.ExceptionToString());
            }
            return null;
        }

        private void Run()
        {
            // Starts from None and ORs in each checked category. For example, with two categories
            // checked it ends as None combined with both flags.
            var categories = EventLogger.Category.None;
            try
            {
                // A non-numeric entry such as "abc" throws here, the catch below reports it, and
                // the logger is not opened.
                int closeAfter = Convert.ToInt32(m_detailView["closeAfter"].Value);
                bool verbose = (bool)m_detailView["verbose"].Value;

                foreach (var cat in m_eventCategories)
                {
                    // A missing item (null through ?.) or a non-bool value fails the pattern, so
                    // that category is left out.
                    if (m_detailView[cat.ToString()]?.Value is bool val && val)
                    {
                        categories |= cat;
                    }
                }

                EventLogger.Open(closeAfter, 1000, categories, verbose);
                // Rebuilding after Open moves the form to the active view with the Stop command.
                LoadFormContent();
                m_form.SayText(Localization.Format("EventLogger.ActiveForXSeconds", closeAfter));
            }
            catch (Exception ex)
            {
                m_form.SayText("Error while setting configuration: " + ex.ExceptionToString());
            }
        }

    }
}
