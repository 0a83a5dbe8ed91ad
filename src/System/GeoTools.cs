/*
 * Computes the great-circle distance between two latitude/longitude points given in degrees, using
 * the haversine formula on a sphere whose fixed radius is in meters.
 */
using System;
using System.Net.NetworkInformation;

namespace System {
	public static class GeoTools {

		private const double PI = 3.141592653589793;
		/// <summary>
		/// Multiplies degrees into radians, which Math.Sin and Math.Cos expect.
		/// </summary>
		private const double deg2rad = 0.017453292519943295;
		private const double avg_earth_radius = 6.3765E6; // meters

		public static double GetDistanceInMeters(double lat1, double lon1, double lat2, double lon2) {
			// A NaN coordinate is rejected up front, because it would otherwise pass through every
			// step and come back as a NaN distance.
			if (double.IsNaN(lat1) || double.IsNaN(lon1) || double.IsNaN(lat2) || double.IsNaN(lon2)) {
				throw new ArgumentException("latitude or longitude is not a number NaN");
			}

			double dLat1InRad = lat1 * deg2rad;
			double dLong1InRad = lon1 * deg2rad;
			double dLat2InRad = lat2 * deg2rad;
			double dLong2InRad = lon2 * deg2rad;

			// Example: two identical points give a = 0, so c = 0 and the distance is 0.
			double dLongitude = dLong2InRad - dLong1InRad;

			// a = sin²(Δφ/2) + cos φ1 ⋅ cos φ2 ⋅ sin²(Δλ/2)
			double a = Math.Pow(Math.Sin((dLat2InRad - dLat1InRad) / 2), 2.0) + Math.Cos(dLat1InRad) * Math.Cos(dLat2InRad) * Math.Pow(Math.Sin((dLongitude) / 2.0), 2);

			// c = 2 * atan2(√a, √(1−a))
			double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1.0 - a));

			// d = R ⋅ c
			return avg_earth_radius * c;
		}
	}
}
