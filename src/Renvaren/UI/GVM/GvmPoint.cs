using System;

namespace Renvaren.UI.GVM
{
    /// <summary>
    /// Latitude/longitude pair. The coordinates are fields so callers can pass them as out
    /// arguments, e.g. when a view fills a GvmArea corner in place.
    /// </summary>
    public struct GvmPoint
    {
        public double Latitude;
        public double Longitude;

        public GvmPoint(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public void SetToOrigin()
        {
            Latitude = 0;
            Longitude = 0;
        }

        public bool Equals(GvmPoint other)
        {
            return Latitude == other.Latitude && Longitude == other.Longitude;
        }

        public override string ToString()
        {
            return String.Format("{0},{1}", Latitude, Longitude);
        }
    }
}
