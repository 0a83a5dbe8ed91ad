/*
 * Runs a registration form whose fields come from a text configuration fetched per alias. Register
 * loads that configuration on a background thread behind a wait indicator, then opens the modal
 * form on the UI thread, or reports that registration is unavailable or the error. Initialize
 * parses the configuration into detail items, and each edit re-runs the empty-field check. Save
 * validates, collects values and submits them on another thread. RegisterUserCompleted then maps
 * the server's reply to either closing the form and invoking the callback, or showing a message.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Renvaren.UI;
using MobileCrm.UI;
using MobileCrm.Data.Customization;
using System.IO;

namespace MobileCrm.Controllers
{
	/// <summary>
	/// User registration for external users.
	/// </summary>
	class CustomerRegistration : FormController
	{
		#region Static Functions

		public static void Register(IForm parent, string alias, Action<string, string, bool> onRegistrationCompleted)
		{
			var wait = parent.ShowLocalizedWait("Msg.Loading");

			var thr = new Thread(() =>
			{
				try
				{
					var configuration = ExternalUser.GetExternalUserRegistrationForm(alias);

					if (!string.IsNullOrEmpty(configuration))
					{
						parent.InvokeOnUIThread(cfg =>
						{
							new CustomerRegistration((string)cfg, alias, onRegistrationCompleted).ShowModal(parent);
						},
						configuration);
					}
					else
					{
						parent.InvokeOnUIThread(_ => parent.SayText("Registration not supported"), null);
					}
				}
				catch (Exception ex)
				{
					parent.InvokeOnUIThread(_ex => parent.SayError((Exception)_ex), ex);
				}

				// Runs after both the success and failure paths, so the wait indicator is always
				// disposed, queued behind any form or message invocation.
				parent.InvokeOnUIThread(_d => ((IDisposable)_d).Dispose(), wait);
			});

			thr.Start();
		}

		#endregion

		#region Initialization

		private CustomerRegistration(string configuration, string alias, Action<string, string, bool> onRegistrationCompleted)
		{
			m_configuration = configuration;
			m_alias = alias;
			m_onRegistrationCompleted = onRegistrationCompleted;
		}

		protected override void Initialize()
		{
			base.Initialize();

			m_detailView = m_form.AddDetailView("General", "General");
			var groups = new List<int>();
			var itemStyle = ControllerFactory.Instance.DefaultDetailItemStyle;
			m_fields = new List<string>();
			using (var reader = new StringReader(m_configuration))
			{
				string line = reader.ReadLine();
				// The first line must be exactly "V1"; anything else aborts initialization.
				if (line != "V1")
				{
					throw new InvalidOperationException("Unsupported Customer Registration File:" + line);
				}
				line = reader.ReadLine();
				// The second line is "entity;count", where count is the number of following lines
				// to read, blank separators included.
				string[] fparts = line.Split(';');
				m_entityName = fparts[0];
				int fc = int.Parse(fparts[1]);
				int i, n = 0;
				for (i = 0; i < fc; i++)
				{
					line = reader.ReadLine();
					// A blank line closes a group, recording how many items it held (confirmation
					// items included) for SetupGroups.
					if (string.IsNullOrEmpty(line))
					{
						groups.Add(n);
						n = 0;
						continue;
					}
					n++;
					fparts = line.Split(';');
					string name = fparts[0];
					// Each field line is "name;option;label".
					int option = int.Parse(fparts[1]);
					string desc = fparts[2];
					m_fields.Add(name);
					var item = m_detailView.AddItem(typeof(string), name, desc, false, null, itemStyle, false) as IDetailItemTextBox;
					// Option bit 1 marks a password, bit 4 the username field, and any of the low
					// three bits makes the field required. For example, option 5 is a required
					// password that is also the user field. Calling OnItemChanged here gives
					// required fields their initial error.
					if ((option & 7) != 0)
					{
						item.Validate = true;
						OnItemChanged(item);
					}
					if ((option & 1) != 0)
					{
						item.IsPassword = true;
						m_passwordField = name;
						// Each password gets a prefixed confirmation item directly after it, which
						// Validate matches back by stripping the prefix.
						item = m_detailView.AddItem(typeof(string), PasswordConfirmFieldPrefix + name, desc, false, null, itemStyle, false) as IDetailItemTextBox;
						item.IsPassword = true;
						n++;
					}
					if ((option & 4) != 0)
					{
						m_userField = name;
					}
				}

				// The remaining lines form blocks, each a language id followed by one label line
				// per field in m_fields order. Non-matching blocks are read through and skipped,
				// and an empty label keeps the default.
				line = reader.ReadLine();
				while (line != null)
				{
					bool canLocalize = line == Localization.LoadedLangId;
					for (i = 0; i < m_fields.Count; i++)
					{
						line = reader.ReadLine();
						if (canLocalize && !string.IsNullOrEmpty(line))
						{
							var field = m_fields[i];
							var detailItem = m_detailView[field];
							detailItem.Label = line;
							if (detailItem is IDetailItemTextBox { IsPassword: true })
							{
								m_detailView[PasswordConfirmFieldPrefix + field].Label = line + " (2)";
							}
						}
					}
					if (canLocalize)
					{
						break;
					}
					line = reader.ReadLine();
				}
			}
			m_detailView.SetupGroups(groups.ToArray());
			m_detailView.DataSource = new object();
			m_detailView.ItemChanged += m_detailView_ItemChanged;
			m_form.Caption = Localization.Get("RegisterUser");

			m_form.PrimaryCommand = Command.Create(this, "Save", (CustomerRegistration f) => f.RegisterUser());
		}

		void m_detailView_ItemChanged(object sender, DetailViewItemArgs e)
		{
			OnItemChanged(e.Item);
		}

		private void OnItemChanged(IDetailItem item)
		{
			// Only required items are checked; an empty string counts the same as null.
			if (item.Validate)
			{
				if (item.Value != null && !string.Empty.Equals(item.Value))
				{
					item.ErrorMessage = null;
				}
				else
				{
					item.ErrorMessage = Localization.Format("Alert.FmtFieldNotEmpty", item.Label);
				}
			}
		}

		private bool Validate()
		{
			// Items are checked in view order and only the first problem is reported.
			for (int i = 0; i < m_detailView.Count; i++)
			{
				var item = m_detailView[i];
				string name = item.Name;
				var eror = item.ErrorMessage;
				if (!string.IsNullOrEmpty(eror))
				{
					m_form.SayText(eror);
					return false;
				}

				if (!string.IsNullOrEmpty(name) && name.StartsWith(PasswordConfirmFieldPrefix))
				{
					string password = (string)m_detailView[name.Substring(PasswordConfirmFieldPrefix.Length)].Value;
					string confirmation = (string)item.Value;
					if (password != confirmation)
					{
						m_form.SayLocalizedText("RegisterPasswordNoMatch");
						return false;
					}
				}
			}

			return true;
		}

		private void RegisterUser()
		{
			if (!Validate())
			{
				return;
			}
			// Only configured fields are sent, so confirmation values never leave the form.
			var dict = new Dictionary<string, string>();
			foreach (var field in m_fields)
			{
				dict[field] = GetFieldValue(field);
			}
			var wait = m_form.ShowLocalizedWait("Msg.Saving");
			var parent = m_form;
			var thr = new Thread(() =>
				{
					try
					{
						var result = ExternalUser.RegisterExternalUser(m_alias, m_entityName, dict);
						// The wait is disposed before the result is handled, and in the catch
						// branch before the error is shown.
						parent.InvokeOnUIThread(_d => ((IDisposable)_d).Dispose(), wait);
						parent.InvokeOnUIThread(RegisterUserCompleted, result);
					}
					catch (Exception ex)
					{
						parent.InvokeOnUIThread(_d => ((IDisposable)_d).Dispose(), wait);
						parent.InvokeOnUIThread(_ex => parent.SayError((Exception)_ex), ex);
					}
				});

			thr.Start();
		}

		string GetFieldValue(string fieldName)
		{
			if (!string.IsNullOrEmpty(fieldName))
			{
				var detailItem = m_detailView[fieldName];
				if (detailItem != null)
				{
					// A missing item or a non-string value yields an empty string.
					return detailItem.Value as string ?? string.Empty;
				}
			}
			return string.Empty;
		}

		private void RegisterUserCompleted(object context)
		{
			// If the configuration names no user or password field, the empty name makes these
			// values empty strings.
			string username = GetFieldValue(m_userField);
			string passwd = GetFieldValue(m_passwordField);

			string result = (string)context;
			// "OK" and "INACTIVE" both complete the registration, and the callback's flag is true
			// only for "OK". Unknown replies are shown verbatim.
			switch (result)
			{
				case "OK":
				case "INACTIVE":
					m_form.Close();
					m_onRegistrationCompleted(username, passwd, (result == "OK"));
					break;

				case "EXISTS":
					m_form.SayLocalizedText("RegisterUserExists");
					break;
				case "ERROR":
					m_form.SayLocalizedText("RegisterServerError");
					break;
				default:
					m_form.SayText(result ?? string.Empty);
					break;
			}
		}

		#endregion

		#region Private Members

		private const string PasswordConfirmFieldPrefix = "ConfirmPassword_";

		private Action<string, string, bool> m_onRegistrationCompleted;
		private IDetailView m_detailView;
		private List<string> m_fields;
		private string m_entityName;
		private string m_alias;
		private string m_configuration;
		private string m_userField;
		private string m_passwordField;

		#endregion
	}
}
