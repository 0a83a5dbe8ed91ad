/*
 * Lists an entity using the activity list's configuration as its fallback, then points the loaded
 * view's fetch at this list's own entity.
 */
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.UI;
using System.IO;

namespace MobileCrm.Controllers
{
	public class ActivityFallbackList : DynamicEntityList
	{
		protected override TextReader OpenFallbackConfiguration()
		{ 
			Activity.ActivityList list = (Activity.ActivityList) ControllerFactory.Instance.GetListController("activity");
			return list.OpenConfiguration(); 
		}

		protected override void LoadView(TextReader reader, int kind, int version, string viewName)
		{
			base.LoadView(reader, kind, version, viewName);

			// Round-trips the fetch so only its entity name changes and the rest of the borrowed
			// query stays as loaded.
			Fetch repositoryConfig = Fetch.Deserialize(m_repositoryConfig);
			repositoryConfig.Entity.Name = EntityName;
			m_repositoryConfig = repositoryConfig.Serialize();
		}
	}
}
