/*
 * Map pins and their clustering, a list of pins that reports changes to a map delegate, and the
 * event data the map raises. A pin's hash code is fixed when it is built, and equality and the
 * collection's duplicate check both rely on it. Pins are grouped by Merge, which folds pins into a
 * cluster that starts at position 0,0 with weight 0. Update then places the cluster, producing a
 * positioned cluster with its count, label and title. The collection tells its delegate about each
 * add, replace, remove and clear.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Renvaren.UI
{
	public class MapAnnotation : Renvaren.UI.GVM.IGvmItem
	{
		protected double _latitude;
		protected double _longitude;
		protected string _title;
		protected string _subtitle;
		string _markerImage;
		protected int _hashCode;
		bool _hasCallout;
		int _color;

		public double Latitude { get { return _latitude; } }
		public double Longitude { get { return _longitude; } }
		public string Title { get { return _title; } }
		public string Subtitle { get { return _subtitle; } }
		/// <summary>
		/// Specifies how annotation looks like on the map.
		/// Unless the color is set explicitly, <see cref="MapAnnotation.Color"/> is parsed from this name.
		/// </summary>
		public string MarkerImage { get { return _markerImage; } }
		/// <summary>
		/// Title text that is drawn directly next to the pin.
		/// </summary>
		public string MarkerLabel { get; set; }
		public bool HasCallout { get { return _hasCallout; } }
		/// <summary>
		/// Custom action in a javascript callout command syntax (e.g. "Form.MoveTo('Compass')")
		/// </summary>
		public string CalloutCommand { get; set; }
		/// <summary>
		/// UIElement is platform dependent implementation of the pin.
		/// </summary>
		public object UIElement { get; set; }
		/// <summary>
		/// Weight of the item (used when clustering).
		/// Single element should have weight 1.
		/// If some element represents multiple sub-elements,
		/// its weight should reflect the number of elements represented.
		/// </summary>
		public int Weight { get; set; }
		/// <summary>
		/// True, if a callout should include an expand button.
		/// </summary>
		public bool CanExpand { get; set; }
		/// <summary>
		/// Automatically parsed from <see cref="MarkerImage"/> name or explicitly set.
		/// Red into 0xe63939, green into 0x30b830, blue into 0x356ace, yellow into 0xdac708, grey into 0xababab.
		/// Any other name into red.
		/// </summary>
		public int Color { get { return _color; } }

		/// <summary>
		/// Checks whether the annotation matches given filter.
		/// </summary>
		/// <param name="filterText">Filter string to match.</param>
		/// <returns>True if it matches.</returns>
		public virtual bool Matches(string filterText)
		{
			// '%' is a wildcard: the escaped filter has each '%' turned into ".*" and is matched
			// case-insensitively anywhere in Title, so "St%Park" matches "Main St Park Ave".
			// Without '%', the filter only has to be a case-insensitive prefix of Title.
			if (filterText.Contains("%"))
				return new Regex(Regex.Escape(filterText).Replace("%", ".*"), RegexOptions.IgnoreCase).IsMatch(Title);
			else
				return Title.StartsWith(filterText, StringComparison.CurrentCultureIgnoreCase);
		}

		/// <summary>
		/// The cached hash is compared first as a cheap rejection. After that the title is compared
		/// ordinally and the coordinates exactly.
		/// </summary>
		public override bool Equals(object obj)
		{
			MapAnnotation ann = obj as MapAnnotation;

			//The easiest and fastest test first! :)
			return ann != null
				&& ann._hashCode == _hashCode
				&& string.CompareOrdinal(ann._title, _title) == 0
				&& ann._latitude == _latitude
				&& ann._longitude == _longitude;
		}

		public override int GetHashCode()
		{
			return _hashCode;
		}

		/// <summary>
		/// A color of 0 means the color is taken from the marker image name. Null title and
		/// subtitle become empty strings so the hash and comparisons never see null.
		/// </summary>
		public MapAnnotation(double latitude, double longitude, string title, string subTitle = null, string markerImage = null, int color = 0, bool hasCallout = true)
		{
			_latitude = latitude;
			_longitude = longitude;
			_title = title ?? string.Empty;
			_subtitle = subTitle ?? string.Empty;
			_markerImage = markerImage;
			_hasCallout = hasCallout;
			_color = color == 0 ? ParsePinColor(markerImage) : color;

			// Computed once from latitude, longitude and title, so later writes to the protected
			// fields do not change it unless a subclass recomputes it, as the cluster constructor
			// does.
			_hashCode = latitude.GetHashCode() * 21 + longitude.GetHashCode();
			_hashCode = (_hashCode * 21) + _title.GetHashCode();
			Weight = 1;
		}

		/// <summary>
		/// Names are checked case-insensitively as substrings in a fixed order and the first hit
		/// wins. "Pin_Blue.png" gives 0x356ace, and "greenred.png" gives red because red is tested
		/// first. Null, empty or unmatched names fall back to red.
		/// </summary>
		public static int ParsePinColor(string image)
		{
			if (!string.IsNullOrEmpty(image))
			{
				if (image.IndexOf(@"red", StringComparison.OrdinalIgnoreCase) >= 0)
					return 0xe63939;
				else if (image.IndexOf(@"green", StringComparison.OrdinalIgnoreCase) >= 0)
					return 0x30b830;
				else if (image.IndexOf("blue", StringComparison.OrdinalIgnoreCase) >= 0)
					return 0x356ace;
				else if (image.IndexOf("yellow", StringComparison.OrdinalIgnoreCase) >= 0)
					return 0xdac708;
				else if (image.IndexOf("grey", StringComparison.OrdinalIgnoreCase) >= 0 || image.IndexOf(@"gray", StringComparison.OrdinalIgnoreCase) >= 0)
					return 0xababab;
			}
			return 0xe63939;
		}

		/// <summary>
		/// When the other item is a cluster, this pin is appended to that cluster and the cluster
		/// is returned. Otherwise a new two-member cluster is created. A null item leaves this pin
		/// unchanged.
		/// </summary>
		public virtual Renvaren.UI.GVM.IGvmItem Merge(Renvaren.UI.GVM.IGvmItem other)
		{
			if (other == null)
				return this;
			else if (other is MapAnnotationCluster)
				return other.Merge(this);
			else
				return new MapAnnotationCluster(this, other as MapAnnotation);
		}

		/// <summary>
		/// A single pin has nothing to recompute when it is placed, so it returns itself.
		/// </summary>
		public virtual Renvaren.UI.GVM.IGvmItem Update(double latitude, double longitude, Renvaren.UI.GVM.GvmArea area)
		{
			return this;
		}
	}

	public class MapAnnotationCluster : MapAnnotation, Renvaren.UI.GVM.IGvmItem
	{
		private const string ClusterMarkerImage = "Controls.ClusterPin.png";
		List<MapAnnotation> _annotations;
		bool _isSorted;
		Renvaren.UI.GVM.GvmArea _area;

		public Renvaren.UI.GVM.GvmArea Area { get { return _area; } }

		/// <summary>
		/// The list is sorted by title with a culture-sensitive compare on the first read after a
		/// change. Merge clears the flag so the next read sorts again.
		/// </summary>
		public List<MapAnnotation> Annotations
		{
			get
			{
				if (!_isSorted)
				{
					_annotations.Sort((a, b) => string.Compare(a.Title, b.Title));
					_isSorted = true;
				}

				return _annotations;
			}
		}

		/// <summary>
		/// Color -1 is nonzero, so the marker name is not parsed. The weight stays 0 until Update
		/// builds the positioned cluster with the real count.
		/// </summary>
		public MapAnnotationCluster(MapAnnotation ann, MapAnnotation peer)
			: base(0, 0, "", "", ClusterMarkerImage, -1, true)
		{
			_annotations = new List<MapAnnotation>() { ann, peer };
			Weight = 0;
		}

		/// <summary>
		/// The caller's list is stored as is, not copied. It must hold at least two pins, because
		/// the subtitle reads the titles at indexes 0 and 1.
		/// </summary>
		private MapAnnotationCluster(List<MapAnnotation> annotations, double latitude, double longitude, Renvaren.UI.GVM.GvmArea area)
			: base(latitude, longitude, "", "", ClusterMarkerImage, -1, true)
		{
			_annotations = annotations;
			Weight = _annotations.Count;
			_area = area;

			int count = _annotations.Count;
			// Counts above 1000 are shown in whole thousands: 2500 becomes "2k", while 1000 stays
			// "1000".
			string clusterCountS = (count > 1000) ? (count / 1000) + "k" : count.ToString();

			MarkerLabel = clusterCountS;
			_title = clusterCountS + " pins";
			// Uses the list's current order, not the sorted Annotations, and lists at most three
			// titles, adding ",..." when there are more than three.
			_subtitle = _annotations[0].Title + @", " + _annotations[1].Title;
			if (_annotations.Count > 2)
			{
				_subtitle += @", " + _annotations[2].Title;
				if (_annotations.Count > 3)
					_subtitle += @",...";
			}

			// The title is left out and the weight is used instead, so two clusters at the same
			// spot with equal counts hash alike.
			_hashCode = (_latitude.GetHashCode() * 21 + _longitude.GetHashCode()) * 21 + Weight;
		}

		/// <summary>
		/// Members of a merged cluster are copied in flat, not nested. The list is changed in place
		/// and this same cluster is returned.
		/// </summary>
		public override Renvaren.UI.GVM.IGvmItem Merge(Renvaren.UI.GVM.IGvmItem other)
		{
			if (other != null)
			{
				MapAnnotationCluster cluster = other as MapAnnotationCluster;

				if (cluster != null)
					_annotations.AddRange(cluster._annotations);
				else
					_annotations.Add(other as MapAnnotation);
			}

			_isSorted = false;
			return this;
		}

		public override Renvaren.UI.GVM.IGvmItem Update(double latitude, double longitude, Renvaren.UI.GVM.GvmArea area)
		{
			// The new cluster shares this cluster's list, so later merges into either one are seen
			// by both.
			return new MapAnnotationCluster(_annotations, latitude, longitude, area);
		}
	}

	/// <summary>
	/// Duplicates are found with IndexOf, which uses MapAnnotation.Equals. An equal pin replaces
	/// the stored one instead of being added a second time.
	/// </summary>
	public class MapAnnotationCollection : System.Collections.Generic.ICollection<MapAnnotation>
	{
		private IMapAnnotationDelegete _delegate;
		List<MapAnnotation> _items = new List<MapAnnotation>();

		public MapAnnotationCollection(IMapAnnotationDelegete mapDelegate)
		{
			_delegate = mapDelegate;
		}

		IEnumerator<MapAnnotation> System.Collections.Generic.IEnumerable<MapAnnotation>.GetEnumerator()
		{
			return _items.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return _items.GetEnumerator();
		}

		bool System.Collections.Generic.ICollection<MapAnnotation>.IsReadOnly { get { return false; } }

		public int Count { get { return _items.Count; } }
		public MapAnnotation this[int i] { get { return _items[i]; } }

		public void Add(MapAnnotation ann)
		{
			int index = _items.IndexOf(ann);
			if (index < 0)
			{
				_items.Add(ann);
				_delegate.OnAnnotationsAdded(new MapAnnotation[] { ann });
			}
			else
				ReplaceAnnotation(index, ann);
		}

		/// <summary>
		/// The delegate receives both the displaced instance and its replacement.
		/// </summary>
		private void ReplaceAnnotation(int index, MapAnnotation ann)
		{
			var oldItem = _items[index];
			_items[index] = ann;
			_delegate.UpdateAnnotation(oldItem, ann);
		}

		/// <summary>
		/// Returns false and changes nothing when the old pin is not stored.
		/// </summary>
		public bool Update(MapAnnotation oldAnn, MapAnnotation newAnn)
		{
			int oldIndex = _items.IndexOf(oldAnn);
			if (oldIndex >= 0)
			{
				ReplaceAnnotation(oldIndex, newAnn);
				return true;
			}
			else
				return false;
		}

		/// <summary>
		/// With checkExistence false, every item is added as given, including nulls and duplicates.
		/// Otherwise nulls are skipped and equal pins are replaced one by one, so their update
		/// calls reach the delegate before the single batched add notification.
		/// </summary>
		public void AddRange(IEnumerable<MapAnnotation> annotations, bool checkExistence = true)
		{
			List<MapAnnotation> added;

			if (!checkExistence)
			{
				added = annotations.ToList();
			}
			else
			{
				added = new List<MapAnnotation>();

				foreach (var ann in annotations)
				{
					if (ann == null)
						continue;

					int index = _items.IndexOf(ann);
					if (index < 0)
						added.Add(ann);
					else
						ReplaceAnnotation(index, ann);
				}
			}

			if (added.Count > 0)
			{
				_items.AddRange(added);
				_delegate.OnAnnotationsAdded(added);
			}
		}

		/// <summary>
		/// The delegate gets null to mean that all pins are removed. It is called before the list
		/// is emptied, and not at all when the list is already empty.
		/// </summary>
		public void Clear()
		{
			if (_items.Count > 0)
			{
				_delegate.OnAnnotationRemoved(null);
				_items.Clear();
			}
		}

		public bool Contains(MapAnnotation ann)
		{
			return _items.Contains(ann);
		}

		void System.Collections.Generic.ICollection<MapAnnotation>.CopyTo(MapAnnotation[] array, int arrayIndex)
		{
			_items.CopyTo(array, arrayIndex);
		}

		/// <summary>
		/// The stored instance, which may be a different object equal to the argument, is the one
		/// removed and reported to the delegate.
		/// </summary>
		public bool Remove(MapAnnotation item)
		{
			int index = _items.IndexOf(item);
			if (index >= 0)
			{
				item = _items[index];
				_items.RemoveAt(index);
				_delegate.OnAnnotationRemoved(item);
				return true;
			}
			else
				return false;
		}
	}

	public class MapAnnotationEventArgs : EventArgs
	{
		public MapAnnotation Annotation { get; private set; }
		public bool ListAnnotations { get; private set; }
		public bool IncludeViewArea { get; private set; }

		/// <summary>
		/// The chooseFromCluster argument is exposed as ListAnnotations.
		/// </summary>
		public MapAnnotationEventArgs(MapAnnotation annotation, bool chooseFromCluster = false, bool includeViewArea = false)
		{
			Annotation = annotation;
			ListAnnotations = chooseFromCluster;
			IncludeViewArea = includeViewArea;
		}
	}

	public class LongPressEventArgs : EventArgs
	{
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public bool Canceled { get; set; }
	}

	/// <summary>
	/// Members are marked with JsonProperty so that directions results can be read from or written
	/// to JSON by Newtonsoft.Json.
	/// </summary>
	public class MapDirectionsFoundArgs : EventArgs
	{
		[JsonProperty]
		public int TotalTime { get; set; }
		[JsonProperty]
		public int TotalDistance { get; set; }
		[JsonProperty]
		public MapRouteStep[] Steps { get; set; }
	}

	public class MapRouteStep
	{
		/// <summary>
		/// In seconds.
		/// </summary>
		[JsonProperty]
		public int TravelTime { get; set; }
		/// <summary>
		/// In meters.
		/// </summary>
		[JsonProperty]
		public int Distance { get; set; }
	}
}
