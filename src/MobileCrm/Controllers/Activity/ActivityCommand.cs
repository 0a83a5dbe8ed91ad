/*
 * Offers a "New" command that creates an activity of a chosen entity type by calling the supplied
 * callback. The choices come from Entities when it is set. Otherwise they are the active entities
 * for the filter that may be created. A private-event entry is added when CanCreatePrivate is
 * true. With several choices and no preset selection, the user picks one from a message box; a
 * single choice is used directly. Each creation is logged before the callback runs.
 */
using Renvaren.UI;
using MobileCrm.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MobileCrm.Controllers.Activity
{
	public class ActivityCommand : IMultiCommand
	{
		FilterItem m_entityFilter;
		IForm m_form;

		public ActivityCommand(FilterItem entityFilter, IForm form, Action<string, object[]> createActivity)
		{
			m_entityFilter = entityFilter;
			m_form = form;
			CreateActivity = createActivity;
		}

		public List<KeyValuePair<string, object>> Entities { get; set; }

		public bool CanCreatePrivate
		{
			get; set;
		}

		void DoCreateActivity(string activityName, object[] args)
		{
			MobileCrm.Data.Logging.Usage.UsageLogger.LogUiCommand(Name, CreateActivity?.Target?.ToString(), activityName);
			CreateActivity(activityName, args);
		}

		readonly Action<string, object[]> CreateActivity;

		public void Execute(object[] range)
		{
			ExecuteNewCommand(null, range);
		}

		List<KeyValuePair<string, object>> GetActivities()
		{
			// A non-null Entities list skips both the filter lookup and the CanCreateEntity check.
			var list = (Entities ?? ActivityList.GetActiveEntities(m_entityFilter).Where(kv => ActivityList.CanCreateEntity((string)kv.Value)))
				.ToList();
			if (CanCreatePrivate)
			{
				list.Add(new KeyValuePair<string, object>(Localization.Get("PrivateEvent"), "@@PrivateEvent"));
			}
			return list;
		}

		void ExecuteNewCommand(int? selection, object[] range)
		{
			List<KeyValuePair<string, object>> names = GetActivities();

			if (!selection.HasValue)
			{
				if (names.Count > 1)
				{
					var options = names.Select(n => n.Key).ToList();
					options.Add(Localization.Get("Cmd.Cancel"));

					m_form.MessageBox(x =>
					{
						// Cancel is appended after the entity names, so picking it gives an index
						// one past the end. ElementAtOrDefault then returns null instead of
						// throwing.
						DoCreateActivity((string)names.Select(kv => kv.Value).ElementAtOrDefault(x), range);
					}, Localization.Get("Cmd.New"), false, null, options.ToArray());
					return;
				}
				else if (names.Count == 1)
				{
					selection = 0;
				}
				else
				{
					// Selection stays null here, so the final step creates nothing.
					m_form.SayText("No permission to Create an Activity");
				}
			}

			if (selection.HasValue)
			{
				DoCreateActivity((string)names[selection.Value].Value, range);
			}
		}

		public bool CanExecute()
		{
			return GetActivities().Count > 0;
		}

		public string[] Labels
		{
			get
			{
				List<KeyValuePair<string, object>> names = GetActivities();
				if (names.Count > 1)
				{
					return names.Select(kv => kv.Key).ToArray();
				}
				// Labels exist only for two or more choices; zero or one gives null.
				return null;
			}
		}

		string IMultiCommand.DefaultText => Localization.Get("Cmd.Cancel");

		int? IMultiCommand.Selection { get; set; }

		void ICommand.Execute()
		{
			var selection = ((IMultiCommand)this).Selection;
			// The selection comes from IMultiCommand.Selection, and range is null on this path.
			ExecuteNewCommand(selection, null);
		}

		string ICommand.Label => Localization.Get("Cmd", "New");
		public string Name => "New";
	}
}
