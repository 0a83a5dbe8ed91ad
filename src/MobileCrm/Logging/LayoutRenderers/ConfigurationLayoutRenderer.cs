using NLog;
using NLog.LayoutRenderers;
using System.Text;

namespace MobileCrm.Logging.LayoutRenderers
{
    /// <summary>
    /// MCRM Configuration LayoutRenderer
    /// </summary>
    [LayoutRenderer("MCRMConfiguration")]
    public class ConfigurationLayoutRenderer : LayoutRenderer
    {
        /// <summary>
        /// Renders the configuration header and project info and appends it to the specified
        /// <see cref="StringBuilder"/>.
        /// </summary>
        /// <param name="builder">The <see cref="StringBuilder"/> to append the rendered data to.</param>
        /// <param name="logEvent">Logging event.</param>
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            // Uses "\n" rather than Environment.NewLine, so the header line endings are the same
            // on every platform.
            builder
                .Append("---------------------------\n")
                .Append("Mobile CRM Configuration\n");
            
            Auditing.AppendProjectInfo(builder);
        }
    }
}
