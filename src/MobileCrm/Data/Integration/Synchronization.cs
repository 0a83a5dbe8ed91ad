using System;
using System.Collections.Generic;
using Renvaren.Data;

namespace MobileCrm.Data.Integration
{
	/// <summary>
	/// Email integration (Exchange, Google) switches and helpers shared by the synchronization.
	/// </summary>
	public static class Synchronization
	{
		/// <summary>
		/// The project has the email entity and the local email state entity (renvaren_email).
		/// </summary>
		public static bool IsEmailEnabled
		{
			get { return EmailModel.IsEmailEntityEnabled && Metadata.IsEntityEnabled("renvaren_email"); }
		}

		/// <summary>
		/// The email entity has the fields the integration stores its data in.
		/// </summary>
		public static bool IsEmailMetadataEnabled
		{
			get
			{
				var schema = EmailModel.Schema;
				return EmailModel.IsEmailPropertyEnabled(schema.renvaren_emailid) && EmailModel.IsEmailPropertyEnabled(schema.renvaren_source);
			}
		}

		/// <summary>
		/// The entity can be shown: the email entity only with the email integration.
		/// </summary>
		public static bool IsEntityEnabled(string entityName)
		{
			if (entityName == EmailModel.Schema.EntityName)
				return IsEmailEnabled;
			return Metadata.IsEntityEnabled(entityName);
		}

		/// <summary>
		/// The methods emails can be sent with: the device's mail client always, the CRM server with the email
		/// entity, Exchange and Google when their email synchronization is on.
		/// </summary>
		public static OutgoingEmailMethodType QueryOutgoingEmailMethods()
		{
			var config = Configuration.Instance;
			var methods = OutgoingEmailMethodType.Native;
			if (EmailModel.IsEmailEntityEnabled)
				methods |= OutgoingEmailMethodType.Crm;
			if (IsEmailEnabled && IsEmailMetadataEnabled)
			{
				if (config.Exchange.Email)
					methods |= OutgoingEmailMethodType.Exchange;
				if (config.Google.Email)
					methods |= OutgoingEmailMethodType.Google;
			}
			return methods;
		}

		/// <summary>
		/// Keeps the chosen outgoing method when it is still supported, else picks Exchange, Google, the CRM server or
		/// the device's mail client, in this order; stores and returns it.
		/// </summary>
		public static OutgoingEmailMethodType SetupOutgoingEmailMethod()
		{
			var settings = Configuration.Instance.Settings;
			var supported = QueryOutgoingEmailMethods();
			var method = settings.OutgoingEmailMethod;
			if (method == OutgoingEmailMethodType.None || (supported & method) != method)
			{
				if ((supported & OutgoingEmailMethodType.Exchange) != 0)
					method = OutgoingEmailMethodType.Exchange;
				else if ((supported & OutgoingEmailMethodType.Google) != 0)
					method = OutgoingEmailMethodType.Google;
				else if ((supported & OutgoingEmailMethodType.Crm) != 0)
					method = OutgoingEmailMethodType.Crm;
				else
					method = OutgoingEmailMethodType.Native;
				settings.OutgoingEmailMethod = method;
			}
			return method;
		}

		public static void LogException(Exception exception)
		{
			Logger.LogException(exception);
		}

		/// <summary>
		/// After tables were wiped: drops the email state, the folder links and the stored content of their records.
		/// </summary>
		public static void OnDataDeleted(IDatabase db, List<string> wipedTables)
		{
			foreach (var table in wipedTables)
			{
				if (table == EmailModel.Schema.EntityName && db.TableExists("renvaren_email"))
					db.ExecuteSingleNonQuery("DELETE FROM [renvaren_email]");
				if (db.TableExists("renvaren_folderitem"))
					db.ExecuteSingleNonQuery("DELETE FROM [renvaren_folderitem] WHERE [renvaren_entityname] = ?", table);
				BlobStore.DeleteAll(Configuration.Instance, table);
			}
		}
	}
}
