/*
 * Hosts a local web page that shows a timeline attached to an entity form, and answers the page's
 * script requests. Initialize stores the configuration suffix and then loads the page. The page
 * calls getTimelineConfiguration, which reads the UI config file whose path is built from that
 * suffix and returns its text. Entity modification events are passed on to the page as
 * onEntityModified calls once the script bridge exists.
 */
using System;
using Renvaren.Common;
using Renvaren.Data;
using MobileCrm.Data;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.UI.Controllers;
using static System.String;

namespace MobileCrm.UI.Timeline
{
    public class TimelineController : WebController
    {
        private string configuration;

        public TimelineController(BaseEntityForm form)
        {
            AssociateEntityForm(form);
        }

        public override void Initialize(string configuration)
        {
            // Stored before the page loads because the page's configuration request reads it.
            this.configuration = configuration;
            var url = MakeLocalOrContentUrl("/Timeline/index.html");
            base.Initialize(url);
        }

        [JavascriptCallback("getTimelineConfiguration")]
        internal void GetTimelineConfiguration(string data, Action<string> success, Action<string> failure)
        {
            try
            {
                // The file text is stringified again, so the page receives a JSON string literal
                // that holds the raw file content.
                success(Json.Stringify(LoadConfiguration()));
            }
            catch (Exception ex)
            {
                failure("Unable to load timeline configuration '" + configuration + "': " + ex.Message);
            }
        }

        private string LoadConfiguration()
        {
            // The suffix is appended with no separator, so a configuration of "Main" gives
            // Controllers\TimelineMain.
            var path = @"Controllers\Timeline" + configuration;
            using (var sr = Configuration.Instance.OpenUIConfig(null, path, true))
            {
                if (sr != null)
                    return sr.ReadToEnd();

                throw new Exception("Configuration file " + path + " not found.");
            }
        }

		public override void OnApplicationEvent(ApplicationEvent e)
		{
			base.OnApplicationEvent(e);

			// The bridge is null until the page has been created, so events that arrive before
			// then are dropped.
			if (e.Kind == ApplicationEventKind.EntityModified && _bridge != null)
			{
				var entityName = Json.Stringify(((EntityModifiedEventArgs)e.Arguments).EntityName);
				var script = $"onEntityModified({entityName})";
				_bridge.InvokeScript(script, null);
			}
		}
	}
}
