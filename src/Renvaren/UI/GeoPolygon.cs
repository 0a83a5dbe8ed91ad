/*
 * Tests whether a latitude/longitude lies inside a polygon by ray casting, using a bounding box,
 * date-line handling and per-edge line coefficients computed once in the constructor and reused by
 * every PointInPolygon call.
 */
using System;
using System.Linq;

namespace Renvaren.UI
{
	public class GeoPolygon
	{
		private readonly GeoPolygon.Point[] _polygon;
		private readonly double[] _constants;
		private readonly double[] _multipliers;
		private readonly bool _crossesDateLine;
		private double _minLat = double.MaxValue, _maxLat = double.MinValue, _minLng = double.MaxValue, _maxLng = double.MinValue;

		public GeoPolygon(GeoPolygon.Point[] polygon)
		{
			_polygon = polygon;
			int ps = _polygon.Length;
			_constants = new double[ps];
			_multipliers = new double[ps];

			for (int i = 0; i < ps; i++)
			{
				double lat = _polygon[i].Latitude;
				double lng = _polygon[i].Longitude;
				if (lat < _minLat)
					_minLat = lat;
				if (lat > _maxLat)
					_maxLat = lat;
				if (lng < _minLng)
					_minLng = lng;
				if (lng > _maxLng)
					_maxLng = lng;
			}

			// A span over 270 degrees with average absolute longitude above 90 counts as crossing
			// the date line; for example, 170 and -170 give a span of 340 and an average of 170.
			if (_maxLng - _minLng > 270)
			{
				_crossesDateLine = _polygon.Average(p => Math.Abs(p.Longitude)) > 90;
				if (_crossesDateLine)
				{
					_minLng = double.MaxValue;
					_maxLng = double.MinValue;
					for (int i = 0; i < ps; i++)
					{
						var lng = _polygon[i].Longitude;
						if (lng < 0)
							_polygon[i] = new Point(_polygon[i].Latitude, lng += 360);
						if (lng < _minLng)
							_minLng = lng;
						if (lng > _maxLng)
							_maxLng = lng;
					}
				}
			}

			Precalculate();
		}

		public struct Point
		{
			public readonly double Latitude;
			public readonly double Longitude;

			public Point(double latitude, double longitude)
			{
				Latitude = latitude;
				Longitude = longitude;
			}
		}

		//https://en.wikipedia.org/wiki/Point_in_polygon
		private void Precalculate()
		{
			int ps = _polygon.Length;
			int j = ps - 1;
			for (int i = 0; i < ps; i++)
			{
				double lat = _polygon[i].Latitude;
				double lng = _polygon[i].Longitude;
				double jMinusiLat = _polygon[j].Latitude - lat;
				// Edges of constant latitude get a flat line; the crossing test never selects
				// them, because a strict and a non-strict comparison cannot both hold for equal
				// latitudes.
				if (jMinusiLat == 0)
				{
					_constants[i] = lng;
					_multipliers[i] = 0;
				}
				else
				{
					double jLng = _polygon[j].Longitude;
					_constants[i] = lng - lat * jLng / jMinusiLat + lat * lng / jMinusiLat;
					_multipliers[i] = (jLng - lng) / jMinusiLat;
				}
				j = i;
			}
		}

		public bool PointInPolygon(double latitude, double longitude)
		{
			int ps = _polygon.Length;
			int j = ps - 1;
			bool oddNodes = false;

			if (_crossesDateLine && longitude < 0)
				longitude += 360;
			if (latitude < _minLat || latitude > _maxLat || longitude < _minLng || longitude > _maxLng)
				return false;
			for (int i = 0; i < ps; i++)
			{
				if ((_polygon[i].Latitude < latitude && _polygon[j].Latitude >= latitude) || (_polygon[j].Latitude < latitude && _polygon[i].Latitude >= latitude))
					oddNodes ^= latitude * _multipliers[i] + _constants[i] < longitude;
				j = i;
			}
			return oddNodes;
		}
	}
}
