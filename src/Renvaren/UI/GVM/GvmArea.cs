/*
 * A latitude/longitude bounding box held as a mutable struct with two corner points, NorthEast and
 * SouthWest. Getters derive the centre, the spans and emptiness from the corners, and the mutators
 * grow the box to cover a point or another area, or widen it on every side. Containment and the
 * point and area inflation compare assuming NorthEast holds the larger coordinates. As a struct it
 * is copied on assignment, so mutating a copy leaves the original unchanged.
 */
using System;

namespace Renvaren.UI.GVM
{
    public struct GvmArea 
    {
        public GvmPoint NorthEast;
        public GvmPoint SouthWest;

        /// <summary>
        /// Midpoint of the two corners, e.g. NE (10, 20) and SW (0, 0) give (5, 10).
        /// </summary>
        public GvmPoint Center 
        {
            get{ return new GvmPoint((NorthEast.Latitude + SouthWest.Latitude) / 2, (NorthEast.Longitude + SouthWest.Longitude) / 2); } 
        }

        /// <summary>
        /// True only when both corners coincide exactly; a box that is zero wide but has some
        /// height is not empty.
        /// </summary>
        public bool IsEmpty
        {
            get { return (NorthEast.Latitude == SouthWest.Latitude) && (NorthEast.Longitude == SouthWest.Longitude); }
        }

        public double LatitudeDelta
        {
            get { return NorthEast.Latitude - SouthWest.Latitude; }
        }

        public double LongitudeDelta
        {
            get { return NorthEast.Longitude - SouthWest.Longitude; }
        }

        public void MakeEmpty()
        {
            NorthEast.SetToOrigin();
            SouthWest.SetToOrigin();
        }

        public void Set(GvmPoint northEast, GvmPoint southWest)
        {
            NorthEast = northEast;
            SouthWest = southWest;
        }

        /// <summary>
        /// True when the other area lies inside or on the edge: its NE must not exceed this NE and
        /// its SW must not fall below this SW, e.g. (0,0)-(10,10) contains (2,2)-(10,5).
        /// </summary>
        public bool Contains(GvmArea area)
        {
            GvmPoint p1 = area.NorthEast;
            GvmPoint p2 = area.SouthWest;
            return (NorthEast.Latitude >= p1.Latitude) && (NorthEast.Longitude >= p1.Longitude) &&
                (SouthWest.Latitude <= p2.Latitude) && (SouthWest.Longitude <= p2.Longitude);
        }

        /// <summary>
        /// Not an override of object.Equals, so it runs only when called with a GvmArea; each
        /// corner is compared through GvmPoint.Equals.
        /// </summary>
        public bool Equals(GvmArea area)
        {
            return (NorthEast.Equals(area.NorthEast) && SouthWest.Equals(area.SouthWest));
        }

        /// <summary>
        /// Strict comparisons, so areas that only share an edge do not intersect: with equal
        /// latitudes, longitudes 0..10 and 10..20 give false because 10 &gt; 10 fails.
        /// </summary>
        public bool Intersects(GvmArea other)
        {
            GvmPoint p1 = other.NorthEast;
            GvmPoint p2 = other.SouthWest;
            return ((SouthWest.Longitude < p1.Longitude) && (NorthEast.Longitude > p2.Longitude) &&
                (NorthEast.Latitude > p2.Latitude) && (SouthWest.Latitude < p1.Latitude));
        }

        /// <summary>
        /// Each bound is checked on its own and moved only as far as needed, e.g. corners at (0,0)
        /// and point (5,-3) give NE (5,0) and SW (0,-3), so starting from the origin keeps the
        /// origin inside.
        /// </summary>
        public void Inflate(GvmPoint pointToAdd)
        {
            double tmp = pointToAdd.Latitude;
            if (tmp > NorthEast.Latitude)
                NorthEast.Latitude = tmp;
            if (tmp < SouthWest.Latitude)
                SouthWest.Latitude = tmp;

            tmp = pointToAdd.Longitude;
            if (tmp > NorthEast.Longitude)
                NorthEast.Longitude = tmp;
            if (tmp < SouthWest.Longitude)
                SouthWest.Longitude = tmp;
        }

        /// <summary>
        /// Union with another box: this NE is compared only with the other NE and this SW only with
        /// the other SW, keeping the larger and the smaller value per axis.
        /// </summary>
        public void Inflate(GvmArea area)
        {
            double tmp;
            
            tmp = area.NorthEast.Latitude;
            if (tmp > NorthEast.Latitude)
                NorthEast.Latitude = tmp;

            tmp = area.SouthWest.Latitude;
            if (tmp < SouthWest.Latitude)
                SouthWest.Latitude = tmp;

            tmp = area.NorthEast.Longitude;
            if (tmp > NorthEast.Longitude)
                NorthEast.Longitude = tmp;
         
            tmp = area.SouthWest.Longitude;
            if (tmp < SouthWest.Longitude)
                SouthWest.Longitude = tmp;
        }

        /// <summary>
        /// Each side moves by its span times coef, so the span grows by a factor of 1 + 2*coef: a
        /// 10-degree latitude span with coef 0.1 moves each edge 1 degree and becomes 12; a
        /// negative coef shrinks the box.
        /// </summary>
        public void InflateBy(double coef)
        {
            double dLat = LatitudeDelta * coef;
            double dLon = LongitudeDelta * coef;
            NorthEast.Latitude += dLat;
            SouthWest.Latitude -= dLat;
            NorthEast.Longitude += dLon;
            SouthWest.Longitude -= dLon;
        }

        /// <summary>
        /// Fixed amounts per side, so the latitude span grows by 2*dLat and the longitude span by
        /// 2*dLon.
        /// </summary>
        public void InflateBy(double dLat, double dLon)
        {
            NorthEast.Latitude += dLat;
            SouthWest.Latitude -= dLat;
            NorthEast.Longitude += dLon;
            SouthWest.Longitude -= dLon;
        }

        /// <summary>
        /// Order is SW latitude, SW longitude, NE latitude, NE longitude, so readers of the array
        /// depend on these positions.
        /// </summary>
        public double[] AsArray()
        {
            return new double[] { SouthWest.Latitude, SouthWest.Longitude, NorthEast.Latitude, NorthEast.Longitude };
        }

        public override string ToString()
        {
            return String.Format("[{0},{1}]", SouthWest, NorthEast);
        }
    }
}
