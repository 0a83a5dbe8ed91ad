/*
 * Meter reading list that offers a New command and customizes its query order by reading date.
 */
using Renvaren.UI;
using MobileCrm.UI;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.Controllers.DalveRo
{
    public class MeterReadingList : DynamicEntityList
    {
        protected override void SetupCommand()
        {
            base.SetupCommand(); // This will allow using of user defined commands

            // Assigned after the base setup. The label comes from the Cmd.NewMeterReading
            // localization key.
            Command = CommandFactory.Create(this,
                "New", Localization.Get($"Cmd.{"NewMeterReading"}"), form => form.OnCommand());
        }

        protected override void CustomizeQuery(string filterText, Fetch fetch)
        {
            fetch.Entity.OrderBy("gpmeterreadingdate", false);
            base.CustomizeQuery(filterText, fetch);
        }
    }
}
