using System;
using LocationApiLib;

namespace Renvaren.UI.WindowsMobile
{
    /// <summary>
    /// Position from the Windows Location API: registers for latitude/longitude reports and keeps
    /// the last one. Where the API is not available Start returns false and ErrorDescription says
    /// why.
    /// </summary>
    internal class LocationService : ILocationService, ILocationEvents
    {
        ILocation m_location;
        /// <summary>
        /// The same GUID field is passed by ref to register, accuracy and unregister calls, so all
        /// of them refer to the latitude/longitude report.
        /// </summary>
        Guid m_reportType = typeof(ILatLongReport).GUID;

        public bool? IsStarted { get; private set; }
        public double Longitude { get; private set; }
        public double Latitude { get; private set; }
        public DateTime? LocationTimeStamp { get; private set; }
        public string ErrorDescription { get; private set; }
        public double DesiredAccuracy { get; set; }
        public double MaxAge { get; set; }
        public long Timeout { get; set; }

        public event EventHandler LocationUpdated;

        public bool Start()
        {
            try
            {
                m_location = new LocationClass();
                // Only an accuracy in (0, 100] asks for high accuracy. Zero, negative or larger
                // values leave the API default.
                if (DesiredAccuracy > 0 && DesiredAccuracy <= 100)
                    m_location.SetDesiredAccuracy(ref m_reportType, LOCATION_DESIRED_ACCURACY.LOCATION_DESIRED_ACCURACY_HIGH);
                // This is the last call that can fail. If anything before it throws, the catch
                // clears m_location, so Stop has nothing to unregister.
                m_location.RegisterForReport(this, ref m_reportType, 0);
                IsStarted = true;
                ErrorDescription = null;
                return true;
            }
            catch (Exception e)
            {
                m_location = null;
                IsStarted = false;
                ErrorDescription = e.Message;
                return false;
            }
        }

        public void Stop()
        {
            if (m_location != null)
            {
                m_location.UnregisterForReport(ref m_reportType);
                m_location = null;
            }
            IsStarted = false;
        }

        void ILocationEvents.OnLocationChanged(ref Guid reportType, ILocationReport pLocationReport)
        {
            // Other report kinds are ignored. Latitude, Longitude and the timestamp keep their
            // last values.
            if (pLocationReport is ILatLongReport report)
            {
                Latitude = report.GetLatitude();
                Longitude = report.GetLongitude();
                _SYSTEMTIME t = report.GetTimestamp();
                // The system time fields are read as UTC.
                LocationTimeStamp = new DateTime(t.wYear, t.wMonth, t.wDay, t.wHour, t.wMinute, t.wSecond, t.wMilliseconds, DateTimeKind.Utc);
                LocationUpdated?.Invoke(this, EventArgs.Empty);
            }
        }

        void ILocationEvents.OnStatusChanged(ref Guid reportType, LOCATION_REPORT_STATUS newStatus)
        {
            // Only failure statuses write ErrorDescription. A later running status leaves the last
            // error text in place.
            if (newStatus == LOCATION_REPORT_STATUS.REPORT_ERROR || newStatus == LOCATION_REPORT_STATUS.REPORT_ACCESS_DENIED || newStatus == LOCATION_REPORT_STATUS.REPORT_NOT_SUPPORTED)
                ErrorDescription = newStatus.ToString();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
