using System;
using System.IO;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using Renvaren.UI;

namespace MobileCrm.Controllers.Field
{
    /// <summary>
    /// The scheduling board: a web page of the program's content hosted in an IFrameForm. The page
    /// reads EntityId and Configuration from the exposed form object and loads the configuration
    /// through the "getSchedulerConfiguration" callback.
    /// Configurations are the customization's files "Scheduler\&lt;name&gt;.json", e.g.
    /// {"entity":"fs_workorder","lookup":"workorderid","bookingEntity":"fs_workorderschedule"}.
    /// </summary>
    public class PlannerForm : IFrameForm
    {
        const string ConfigFolder = "Scheduler";

        public PlannerForm(string entityId, string url)
            : base("Scheduler", WebController.MakeLocalOrContentUrl(url), FormPlacementPolicy.Maximized, true)
        {
            EntityId = entityId;
            m_registerCommands = true;
        }

        /// <summary>Id of the record whose bookings are planned, or null.</summary>
        [JsonProperty]
        public string EntityId { get; set; }

        /// <summary>Name of the configuration the board opens with.</summary>
        [JsonProperty]
        public string Configuration { get; set; }

        /// <summary>
        /// Names of the configurations planning bookingEntityName records for entityName; a null
        /// lookup (the booking's field pointing at the entity) or booking entity accepts any.
        /// </summary>
        public static string[] GetAppropriateConfigurations(string entityName, string lookup, string bookingEntityName)
        {
            var dir = MobileCrm.Configuration.Instance.ExternalConfiguration;
            if (dir == null || !Directory.Exists(dir = Path.Combine(dir, ConfigFolder)))
                return new string[0];
            return Directory.GetFiles(dir, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .Where(f =>
                {
                    var conf = JsonFactory.ParseAsDictionary(File.ReadAllText(f));
                    return Matches(conf.GetStringProperty("entity"), entityName)
                        && Matches(conf.GetStringProperty("lookup"), lookup)
                        && Matches(conf.GetStringProperty("bookingEntity"), bookingEntityName);
                })
                .Select(Path.GetFileNameWithoutExtension).ToArray();
        }

        static bool Matches(string configured, string wanted)
        {
            return wanted == null || string.Equals(configured, wanted, StringComparison.OrdinalIgnoreCase);
        }

        [JavascriptCallback("getSchedulerConfiguration")]
        internal void GetSchedulerConfiguration(string data, Action<string> success, Action<string> failure)
        {
            try
            {
                using (var reader = MobileCrm.Configuration.Instance.OpenUIConfig(ConfigFolder + "\\" + Configuration + ".json"))
                    success(Json.Stringify(reader.ReadToEnd()));
            }
            catch (Exception ex)
            {
                failure("Unable to load scheduler configuration '" + Configuration + "': " + ex.Message);
            }
        }
    }
}
