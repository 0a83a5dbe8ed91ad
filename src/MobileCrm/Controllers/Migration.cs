/*
 * Moves the app to a new server URL in steps. It checks the network, asks the user to confirm, and
 * tests the new server with ConnectionTester in the current user mode. For non-CurrentUser modes
 * it then asks for a new password and rewrites the saved settings. The callback gets null when
 * migration is postponed (no network, failed test), false on cancel or an unsupported mode, and
 * true once settings are saved or a CurrentUser confirms.
 */
using MobileCrm.Data;
using MobileCrm.UI;
using Renvaren.UI;
using System;

namespace MobileCrm.Controllers
{
	public class Migration
	{
		public static void TryMigration(string newUrl, IForm parent, Action<bool?> callback)
		{
			Configuration config = Configuration.Instance;
			var settings = config.Settings;
			var userMode = settings.UserMode;

			// The ! applies before ??, so a missing network service yields false and the migration
			// goes ahead; only an explicit IsConnected of false stops it.
			if (!Renvaren.UI.Platform.GetService<INetworkInfo>()?.IsConnected ?? false)
			{
				parent.SayText($"Migration to {newUrl} is pending. However, we cannot attempt it as the network connection is not available at the moment.");
				callback(null);
				return;
			}

			ConnectionTester dlg = new ConnectionTester(parent);
			string msg = @"*** Migration 1/2 ***

You are going to connect to another Server.
Please test the connectivity first.
";
			parent.MessageBox(action =>
			{
				// Action 0 is the first button, Connect.
				if (action != 0)
				{
					callback(false);
					return;
				}
				if (userMode == UserMode.CurrentUser)
				{
					// A clone is tested so the saved settings stay unchanged until the user
					// finishes.
					var tempSettings = settings.Clone();
					tempSettings.Url = newUrl;
					tempSettings.Organization = settings.Organization;
					dlg.TryCurrentUserConnect(tempSettings.OrganizationUrl, MigrationTestResult);

				}
				else if (userMode == UserMode.OAuth2)
					dlg.TryOAuthConnect(newUrl, MigrationTestResult);
				else if (userMode == UserMode.Standard)
					dlg.TryStandardUserConnect(newUrl, settings.UserLogin, settings.Password, MigrationTestResult);
				else
				{
					parent.SayText("Unsupported user mode: " + userMode);
					callback(false);
				}

			}, msg, true, null, Localization.Get("Cmd.Connect"), Localization.Get("Cmd.Cancel"));

			void MigrationTestResult(object error)
			{
				if (error != null)
				{
					// A string comes from a failed OAuth authorization; anything else is the
					// exception from the connect attempt.
					string extendedMessage = error as string ?? ExceptionExt.GetExtendedMessage((Exception)error);
					parent.SayText("Connection to target server failed: " + extendedMessage);
					callback(null);
					return;
				}

				if (settings.UserMode == UserMode.CurrentUser)
				{
					string msg = @"You are ready for migration.

Password used to encrypt your local data is the same as the password you use to log in to your computer.";
					parent.MessageBox(action => callback(action == 0), msg, true, null, Localization.Get("Cmd.Sync"), Localization.Get("Cmd.Cancel"));
					return;
				}

				string oldPwd = settings.Password;
				MigrationPasswordDialog.EditPassword(parent, oldPwd, (newPwd) =>
				{
					if (newPwd == null)
					{
						callback(false);
						return;
					}
					// passwords changed here...
					settings.ClearCachedInfo();
					settings.Url = newUrl;
					settings.ExchangeOAuthToken = null;

					// Runs before Password is overwritten, receiving both the old and new
					// password.
					config.PasswordChanged(oldPwd, newPwd);

					settings.Password = newPwd;
					settings.ProtectedSettings.ServiceToken = dlg.Token;
					// Serialized after the new token is stored, using the new password.
					settings.SerializeProtectedSettings(newPwd);

					config.SaveSettings();
					callback(true);
				});
			}
		}
	}
}
