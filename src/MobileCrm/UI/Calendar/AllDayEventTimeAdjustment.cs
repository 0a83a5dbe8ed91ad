using System;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.UI.Calendar
{
    public static class AllDayEventTimeAdjustment
    {
        public const string AppointmentLinkAlias = "AllDayEventLink";
        private const string AppointmentLinkAttributeName = AppointmentLinkAlias + ".isalldayevent";

        public static bool IsAllDayEvent(DynamicEntity record)
        {
            return (record.TryGetValue<bool?>("isalldayevent") == true
                || record.TryGetValue<bool?>(AppointmentLinkAttributeName) == true);
        }

        public static void CustomizeFetch(Entity entity)
        {
            if (IsAllDayEventTimeAdjustmentNeeded(entity.Name))
                entity.AddLateAttribute("isalldayevent");
        }

        public static void AdjustDatesForUiIfNeeded(DynamicEntity entity, ref DateTime? startDate, ref DateTime? endDate)
        {
            if (IsAllDayEventTimeAdjustmentNeeded(entity.EntityName) && IsAllDayEvent(entity))
            {
                startDate = AdjustDateForUi(startDate);
                endDate = AdjustDateForUi(endDate);
                // An all-day event whose start and end collapse to the same date is widened to one
                // full day.
                if (startDate == endDate && startDate != null)
                    endDate = startDate.Value.AddDays(1);
            }
        }

        public static DateTime? AdjustDateForUi(DateTime? dateToAdjust)
        {
            if (dateToAdjust == null)
                return null;

            // Midnight values are taken as already-local dates and returned unchanged.
            var dtm = dateToAdjust.Value;
            if (dtm.Hour == 0)
                return dtm; //adjustment not needed

            // The offset is the one in effect at the stored date, so dates on the other side of a
            // daylight-saving change shift by their own amount.
            double offset = TimeZoneInfo.Local.GetUtcOffset(dtm).TotalHours;
            // Example: at UTC+2 a stored 02:00 becomes 00:00 the same day.
            var dtmAdj = dtm.AddHours(-offset); //time will be local
            // Only an exact midnight after the shift is trusted; any other time falls back to
            // midnight of the stored calendar day.
            if (dtmAdj.Hour == 0 && dtm.Minute == 0 && dtm.Second == 0 && dtm.Millisecond == 0)
                return dtmAdj;
            else //if specified time could not be obtained by subtracting offset, date probably crossed a day boundary and it cannot be determined what local date should be
                return new DateTime(dtm.Year, dtm.Month, dtm.Day, 0, 0, 0, DateTimeKind.Local);
        }

        public static DateTime? AdjustDateForDatabase(DateTime? dateToAdjust)
        {
            if (dateToAdjust == null)
                return null;

            var dtm = dateToAdjust.Value;
            double offset = TimeZoneInfo.Local.GetUtcOffset(dtm).TotalHours;
            // Inverse of AdjustDateForUi: at UTC+2 a local date becomes 02:00 that day.
            return new DateTime(dtm.Year, dtm.Month, dtm.Day, 0, 0, 0, DateTimeKind.Local).AddHours(offset);
        }

        public static bool IsAllDayEventTimeAdjustmentNeeded(string entityName)
        {
            // Only server version 5 appointments or Salesforce events, and only when the attribute
            // is enabled in metadata.
            return ((Configuration.Instance.Settings.ServerVersion == 5 && entityName == "appointment")
                || (Configuration.Instance.Settings.IsConnectedToSalesforce && entityName == "sf_event"))
                && Metadata.IsPropertyEnabled(entityName, "isalldayevent");
        }
    }
}
