using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;

namespace MobileCrm.Controllers
{
	/// <summary>
	/// Application setup helpers: entities switched off in the settings and application names.
	/// </summary>
	public static class SetupForm
	{
		/// <summary>
		/// Metadata reports the entities that are disabled or not readable; their names are kept in
		/// AppSettings.DisabledEntities.
		/// </summary>
		public static void ConfigureDisabledEntities(IEnumerable<MetaEntity> entities)
		{
			AppSettings.Instance.DisabledEntities = entities.Select(e => e.Name).ToList();
		}

		/// <summary>
		/// Display name of an application id; the id itself when no text is localized for it.
		/// </summary>
		public static string LocalizeAppId(string appId)
		{
			return Localization.GetTextOrDefault("App." + appId, appId);
		}
	}
}
