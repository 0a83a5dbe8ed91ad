using System;
using System.Collections.Generic;

namespace Renvaren.UI.GVM
{
    /// <summary>
    /// Greedy variance-minimising clustering of weighted map points. At most capacity clusters are
    /// kept: each addition beyond it merges the pair whose merge adds the least weighted variance
    /// (m1 * m2 / (m1 + m2) * squared distance of the centres).
    /// </summary>
    public class GvmClusters
    {
        class Cluster
        {
            public double Mass;
            public double SumLat;
            public double SumLon;
            public GvmArea Area;
            public IGvmItem Item;
            public Cluster Partner;
            public double Cost;

            public double Latitude { get { return SumLat / Mass; } }
            public double Longitude { get { return SumLon / Mass; } }
        }

        readonly int _capacity;
        readonly List<Cluster> _clusters = new List<Cluster>();

        public GvmClusters(int capacity)
        {
            _capacity = capacity;
        }

        public void Clear()
        {
            _clusters.Clear();
        }

        public void Add(int weight, GvmPoint point, IGvmItem item)
        {
            // A weight below 1 would give a zero mass and an undefined centre.
            double mass = Math.Max(1, weight);
            var c = new Cluster { Mass = mass, SumLat = point.Latitude * mass, SumLon = point.Longitude * mass, Item = item };
            c.Area.Set(point, point);
            FindPartner(c);
            foreach (var other in _clusters)
            {
                double cost = MergeCost(other, c);
                if (cost < other.Cost)
                {
                    other.Partner = c;
                    other.Cost = cost;
                }
            }
            _clusters.Add(c);

            while (_clusters.Count > _capacity && _clusters.Count > 1)
            {
                Cluster best = null;
                foreach (var x in _clusters)
                    if (x.Partner != null && (best == null || x.Cost < best.Cost))
                        best = x;
                Merge(best, best.Partner);
            }
        }

        /// <summary>
        /// Merges clusters whose centres lie closer than significantDistance on both axes (their
        /// pins would overlap on screen) and puts the result on the map: pins no longer present
        /// are removed and the rest are added or replaced.
        /// </summary>
        public void FlushToMap(GvmPoint significantDistance, MapAnnotationCollection annotations, bool expand)
        {
            bool merged = true;
            while (merged)
            {
                merged = false;
                for (int i = 0; i < _clusters.Count; i++)
                {
                    for (int j = i + 1; j < _clusters.Count; )
                    {
                        Cluster a = _clusters[i], b = _clusters[j];
                        if (Math.Abs(a.Latitude - b.Latitude) < significantDistance.Latitude && Math.Abs(a.Longitude - b.Longitude) < significantDistance.Longitude)
                        {
                            // a's centre moves, so its neighbours are checked again.
                            Merge(a, b);
                            merged = true;
                            j = i + 1;
                        }
                        else
                            j++;
                    }
                }
            }

            var items = new List<MapAnnotation>(_clusters.Count);
            foreach (var c in _clusters)
            {
                var ann = c.Item.Update(c.Latitude, c.Longitude, c.Area) as MapAnnotation;
                if (ann == null)
                    continue;
                if (ann is MapAnnotationCluster)
                    ann.CanExpand = expand;
                items.Add(ann);
            }

            var keep = new HashSet<MapAnnotation>(items);
            var stale = new List<MapAnnotation>();
            foreach (MapAnnotation ann in annotations)
                if (!keep.Contains(ann))
                    stale.Add(ann);
            foreach (var ann in stale)
                annotations.Remove(ann);
            annotations.AddRange(items);
        }

        static double MergeCost(Cluster a, Cluster b)
        {
            double dLat = a.Latitude - b.Latitude;
            double dLon = a.Longitude - b.Longitude;
            return a.Mass * b.Mass / (a.Mass + b.Mass) * (dLat * dLat + dLon * dLon);
        }

        void FindPartner(Cluster c)
        {
            c.Partner = null;
            c.Cost = double.MaxValue;
            foreach (var other in _clusters)
            {
                if (other == c)
                    continue;
                double cost = MergeCost(c, other);
                if (cost < c.Cost)
                {
                    c.Partner = other;
                    c.Cost = cost;
                }
            }
        }

        /// <summary>
        /// Folds b into a; clusters that paired with either of them look for a new partner.
        /// </summary>
        void Merge(Cluster a, Cluster b)
        {
            a.Mass += b.Mass;
            a.SumLat += b.SumLat;
            a.SumLon += b.SumLon;
            a.Area.Inflate(b.Area);
            a.Item = a.Item.Merge(b.Item);
            _clusters.Remove(b);
            foreach (var x in _clusters)
                if (x == a || x.Partner == a || x.Partner == b)
                    FindPartner(x);
        }
    }
}
