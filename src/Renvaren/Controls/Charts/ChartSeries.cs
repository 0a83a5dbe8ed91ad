/*
 * DataSeries reads one property or indexer from every item of a bound collection into a cached
 * list of doubles, with Count, Minimum and Maximum computed lazily from that list. LabelSeries
 * loads strings the same way through DataSeries.GetPropInfo. An explicit DataSource overrides one
 * set by SetImplicitDataSource, and changing either clears the caches so the next read reloads.
 * DataSeriesCollection re-raises each member's Changed event as its own, so one handler on the
 * collection hears about any series.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;

namespace Renvaren.Controls.Charts
{
	public class DataSeries
	{
		private string _PropertyPath;
		private List<double> _Values;
		private IEnumerable _DataSource;
		private IEnumerable _ImplicitDataSource;

		/// <summary>
		/// NaN marks Minimum and Maximum as not yet computed; -1 does the same for _Count below.
		/// </summary>
		private double _Min = double.NaN;
		private double _Max = double.NaN;

		private string _Title = string.Empty;
		private Color _Color = Color.Empty;

		internal Color _DefaultColor = Color.Empty;

		private int _Count = -1;

		public DataSeries(string propertyName)
		{
			_PropertyPath = propertyName;
		}

		public string Title
		{
			get { return _Title; }
			set { _Title = value; }
		}

		public Color Color
		{
			get 
			{
				if (!_Color.IsEmpty)
					return _Color;
				return _DefaultColor; 
			}
			set { _Color = value; }
		}

		public IEnumerable DataSource
		{
			get 
			{ 
				if (_DataSource == null)
					return _ImplicitDataSource;
				return _DataSource;
			}
			set 
			{ 
				_DataSource = value;
				Reset();
			}
		}

		/// <summary>
		/// Loaded once and cached until Reset. The accessor is resolved from the first item's
		/// runtime type and reused for all later items.
		/// </summary>
		public virtual IEnumerable<double> Values
		{
			get
			{
				if (_Values != null)
					return _Values;

				_Values = new List<double>();
				var srcCol = this.DataSource;
				if (srcCol != null && !string.IsNullOrEmpty(_PropertyPath))
				{
					var e = srcCol.GetEnumerator();

					if (e != null && e.MoveNext())
					{
						object[] index;
						var pInfo = DataSeries.GetPropInfo(e.Current, _PropertyPath, out index);
						if (pInfo != null)
						{
							do
							{
								object o = e.Current;
								// Null items add no entry, so later values shift left. Null or
								// DBNull property values become NaN, which LineChart draws as a
								// gap.
								if (o != null)
								{
									object pVal = pInfo.GetValue(o, index);
									if (pVal == null || pVal == DBNull.Value)
									{
										_Values.Add(double.NaN);
									}
									else
									{
										_Values.Add(Convert.ToDouble(pVal));
									}
								}
							} while (e.MoveNext());
						}
					}
				}
				return _Values;
			}
			// The assigned list stays only until the next Reset, such as a new DataSource, after
			// which values reload from the source.
			set
			{
				Reset();
				_Values = value.ToList();
			}
		}

		/// <summary>
		/// Custom function for data formatation. Use this functionality if default one is insufficient.
		/// <example>
		/// chart.DataSeries[0].ValueFormatter = (d) => d.ToString("N1");
		/// </example>
		/// </summary>
		public Func<double,string> ValueFormatter { get; set; }

		internal void Reset()
		{
			_Values = null;
			_Count = -1;
			_Min = double.NaN;
			_Max = double.NaN;
		}

		/// <summary>
		/// Skips the reset while an explicit source exists, because the cache came from that source
		/// and still holds.
		/// </summary>
		internal void SetImplicitDataSource(IEnumerable dataSource)
		{
			_ImplicitDataSource = dataSource;
			if (_DataSource == null)
				Reset();
		}

		internal int Count 
		{ 
			get
			{
				if (_Count < 0)
					CalculateMinMax();
				return _Count;
			}
		}

		internal double Minimum
		{
			get
			{
				if (double.IsNaN(_Min))
					CalculateMinMax();
				return _Min;
			}
		}

		internal double Maximum
		{
			get
			{
				if (double.IsNaN(_Max))
					CalculateMinMax();
				return _Max;
			}
		}

		/// <summary>
		/// One pass fills all three statistics. NaN is counted but never wins a comparison, so [3,
		/// NaN, 1] gives Count 3, Min 1, Max 3.
		/// </summary>
		private void CalculateMinMax()
		{
			_Count = 0;
			var values = this.Values;
			if (values != null)
			{
				_Min = double.MaxValue;
				_Max = double.MinValue;
				foreach (double value in this.Values)
				{
					_Count++;
					if (value < _Min)
						_Min = value;
					if (value > _Max)
						_Max = value;
				}

				// Holds only when nothing was compared, as with an empty or all-NaN series. Both
				// become NaN, so each later Minimum or Maximum read reruns this pass.
				if (_Min > _Max)
				{
					_Min = _Max = double.NaN;
				}
			}
		}

		public event EventHandler Changed;

		protected void OnChanged(EventArgs args)
		{
			if (this.Changed != null)
				this.Changed(this, args);
		}

		/// <summary>
		/// A binding "[key]" selects the one-argument Item indexer, with key converted to the
		/// indexer's parameter type; "[2]" on an int indexer gives paramsArr {2}. Any other text is
		/// a plain property name with null paramsArr. Returns null for null input or when no
		/// single-parameter Item exists.
		/// </summary>
		internal static PropertyInfo GetPropInfo(object obj, string binding, out object[] paramsArr)
		{
			if (obj != null && binding != null)
			{
				if (binding.StartsWith("[") && binding.EndsWith("]"))
				{
					binding = binding.Substring(1, binding.Length - 2);
					var prop = obj.GetType().GetProperty("Item");
					if (prop != null)
					{
						var pams = prop.GetIndexParameters();
						if (pams != null && pams.Length == 1)
						{
							var pam = pams[0];
							if (pam.ParameterType == typeof(string))
							{
								paramsArr = new[] { binding };
								return prop;
							}
							else if (pam.ParameterType == typeof(int))
							{
								try
								{
									int id = Convert.ToInt32(binding);
									paramsArr = new[] { (object)id };
									return prop;
								}
								catch
								{
								}
							}

							object val = Convert.ChangeType(binding, pam.ParameterType);
							paramsArr = new[] { val };
							return prop;
						}
					}
				}
				else
				{
					paramsArr = null;
					return obj.GetType().GetProperty(binding);
				}
			}
			paramsArr = null;
			return null;
		}
	}

	/// <summary>
	/// Labels come either from the list constructor or load lazily from DataSource via the property
	/// path. Reset clears both kinds, and with no path set the getter then returns null.
	/// </summary>
	public class LabelSeries
	{
		private string[] _Labels;
		private string _PropertyPath;
		private IEnumerable _DataSource;
		private IEnumerable _ImplicitDataSource;

		protected internal virtual string[] Labels
		{ 
			get
			{
				if (_Labels == null)
					LoadObjectLabels();
				return _Labels;
			}
		}

		public LabelSeries(string propertyName)
		{
			_PropertyPath = propertyName;
		}

		public LabelSeries(IEnumerable<string> labels)
		{
			_Labels = labels.ToArray();
		}

		public IEnumerable DataSource
		{
			get 
			{ 
				if (_DataSource == null)
					return _ImplicitDataSource;
				return _DataSource;
			}
			set 
			{ 
				_DataSource = value;
				Reset();
			}
		}

		private void Reset()
		{
			_Labels = null;
		}

		internal void SetImplicitDataSource(IEnumerable dataSource)
		{
			_ImplicitDataSource = dataSource;
			if (_DataSource == null)
				Reset();
		}

		/// <summary>
		/// Follows the same rules as DataSeries.Values, except that null or DBNull values become
		/// empty strings. If nothing loads, _Labels stays null and the next read retries.
		/// </summary>
		private void LoadObjectLabels()
		{
			if (this.DataSource != null && !string.IsNullOrEmpty(_PropertyPath))
			{
				var e = DataSource.GetEnumerator();

				if (e != null && e.MoveNext())
				{
					object[] index;
					var pInfo = DataSeries.GetPropInfo(e.Current, _PropertyPath, out index);
					if (pInfo != null)
					{
						var texts = new List<string>();
						do
						{
							object o = e.Current;
							if (o != null)
							{
								object pVal = pInfo.GetValue(o, index);
								if (pVal == null || pVal == DBNull.Value)
								{
									texts.Add(string.Empty);
								}
								else
								{
									texts.Add(pVal.ToString());
								}
							}
						} while (e.MoveNext());

						_Labels = texts.ToArray();
					}
				}
			}
		}
	}

	public class DataSeriesCollection : IEnumerable<DataSeries>
	{
		private List<DataSeries> _Series;

		public DataSeriesCollection()
		{
			_Series = new List<DataSeries>();
		}

		/// <summary>
		/// Moves the Changed subscriptions from the old items to a copy of value, then notifies
		/// once.
		/// </summary>
		public IList<DataSeries> DataSeries 
		{
			set
			{
				foreach (var item in _Series)
					item.Changed -= OnItemChanged;
				_Series = new List<DataSeries>(value);
				foreach (var item in _Series)
					item.Changed += OnItemChanged;
				OnChanged(EventArgs.Empty);
			}
		}

		public event EventHandler Changed;

		private void OnChanged(EventArgs args)
		{
			if (this.Changed != null)
				this.Changed(this, args);
		}

		public IEnumerator<DataSeries> GetEnumerator()
		{
			return _Series.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return _Series.GetEnumerator();
		}

		public int Count
		{
			get
			{
				return _Series.Count;
			}
		}

		public void Add(DataSeries item)
		{
			_Series.Add(item);
			OnItemInserted(item, this.Count - 1);
		}

		public void Insert(int index, DataSeries item)
		{
			_Series.Insert(index, item);
			OnItemInserted(item, index);
		}

		/// <summary>
		/// A series added twice is subscribed twice, so one change of it raises the collection's
		/// Changed twice.
		/// </summary>
		private void OnItemInserted(DataSeries item, int index)
		{
			item.Changed += OnItemChanged;
			OnChanged(EventArgs.Empty);
		}

		private void OnItemChanged(object sender, EventArgs args)
		{
			OnChanged(args);
		}

		/// <summary>
		/// Removes only the first occurrence, along with one subscription.
		/// </summary>
		public bool Remove(DataSeries item)
		{
			if (_Series.Remove(item))
			{
				item.Changed -= OnItemChanged;
				OnChanged(EventArgs.Empty);
				return true;
			}
			return false;
		}

		public DataSeries this[int index]
		{
			get
			{
				return _Series[index];
			}
			set
			{
				_Series[index].Changed -= OnItemChanged;
				_Series[index] = value;
				value.Changed += OnItemChanged;
				OnChanged(EventArgs.Empty);
			}
		}
	}
}
