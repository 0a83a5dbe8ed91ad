/*
 * Geofencing audit members with empty bodies: IsAvailable and IsStarted return false,
 * GetServiceInstance returns null, and the reload, shutdown and update methods do nothing. Only
 * Enabled and JSBridgeGeoFences store values.
 */
using System.Collections.Generic;

using Renvaren.Common;
using Renvaren.UI;
using Renvaren.Data;

using MobileCrm.Data;


namespace MobileCrm.UI {
  public static class GeoFencingAudit {
    public static bool Enabled { get; set; }

    public static bool JSBridgeGeoFences { get; set; }

    public static bool IsAvailable => false;

    public static bool IsStarted => false;

    public static void ReloadRecords(bool forceReload = false) { }

    public static void Shutdown() { }

    internal static IGeoFencingService GetServiceInstance(bool enabled, bool realtimeFlushing, RealTimeLogLevel logLevel) => null;

    internal static void UpdateGeoFenceRecords(List<GeoFenceRecord> geoFences) { }
  }
}
