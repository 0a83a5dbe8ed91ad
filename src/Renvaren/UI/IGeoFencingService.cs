using System.Collections.Generic;

namespace Renvaren.UI
{
    /// <summary>
    /// Geofence alerts limited to business hours and days; BusinessHoursFrom and BusinessHoursTo
    /// are hours in the range 0 to 23, and BusinessDaysMask uses bit n for weekday n counting from
    /// Sunday as 0, so Monday to Friday is bits 1 to 5, which gives 62 (0x3E). Handler must be
    /// assigned before UpdateGeoFences, which replaces every previous geofence, so an empty
    /// sequence leaves no geofences.
    /// </summary>
    public interface IGeoFencingService
    {
        // Summary:
        //     Gets or sets the start time of Business Hours.
        //     Should be a number from [0 - 23]
        int BusinessHoursFrom { get; set; }
        // Summary:
        //     Gets or sets the end time of Business Hours.
        //     Should be a number from [0 - 23]
        int BusinessHoursTo { get; set; }
        // Summary:
        //     Gets or sets the business days as bit mask
        //     0 - Sunday, ..., 6 - Saturday
        int BusinessDaysMask { get; set; }
        // Summary:
        //     Gets or sets the event notification level
        GeoFenceNotificationLevel NotificationLevel { get; set; }
        // Gets and sets the event handler that will be called when the device
        // arrives in or exits from the geofence.
        LocationResultsHandler<GeoFenceEvent> Handler { get; set; }
        // Gets and sets the message shown when the device arrives in the geofence.
        string ArrivedMessage { get; set; }
        // Gets and sets the message shown when the device exits the geofence.
        string ExitedMessage { get; set; }
        // Updates the set of geofences determined by the Name, Latitude, Longitude
        // and Radius properties of the geofences in the argument, discarding previous
        // geofences. The Handler property must be set to a valid value before this
        // method is called.
        //
        // Parameters:
        //   geoFences:
        //     The new set of possibly empty geofences.
        void UpdateGeoFences(IEnumerable<GeoFenceRecord> geoFences);
    }
}
