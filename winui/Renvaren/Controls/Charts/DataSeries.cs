/*
 * Holds one numeric chart series whose values are either assigned directly or read, through a
 * property or indexer path, from the items of an explicit or inherited data source. Values are
 * pulled lazily into a cached list. Count, Minimum and Maximum are derived from that list in a
 * single pass and cached as well. Assigning a data source or values clears every cache through
 * Reset, as does an inherited source while no explicit one is set, so the next read recomputes.
 * The static GetPropInfo resolves the path once per load and is shared with LabelSeries.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using Windows.UI;

namespace Renvaren.Controls.Charts
{
    public class DataSeries
    {
        string _PropertyPath = null;
        string _Title = string.Empty;

        List<double> _Values = null;

        Color _Color = Microsoft.UI.Colors.Transparent;
		internal Color _DefaultColor;

        public DataSeries() { }

        public string PropertyPath
        {
            get { return _PropertyPath; }
            set
            {
                _PropertyPath = value;
            }
        }

        public string Title
        {
            get { return _Title; }
            set
            {
                _Title = value;
            }
        }

        public Color Color
        {
            get {
			// An explicitly set colour wins; otherwise _DefaultColor is returned, which is
			// internal and so can be assigned only from within this assembly.
			if (!_Color.IsEmpty())
				return _Color;
			return _DefaultColor;
			}
            set { 
			_Color = value; 
			}
        }

        IEnumerable _DataSource = null;
        /// <summary>
        /// This is the source inherited through SetImplicitDataSource; DataSource returns it only
        /// while no explicit source is set.
        /// </summary>
        IEnumerable _ImplicitDataSource = null;
        public IEnumerable DataSource
        {
            get { return _DataSource ?? _ImplicitDataSource; }
            set
            {
                _DataSource = value;
                // Clears the cached values and statistics so the next read loads from the new
                // source.
                Reset();
            }
        }

        public virtual IEnumerable<double> Values
        {
            get
            {
                // The cached list is returned until Reset clears it, so later changes inside the
                // source are not seen until then.
                if (_Values != null)
                    return _Values;

                _Values = new List<double>();
                IEnumerable dataSource = this.DataSource;

                if (dataSource != null && !string.IsNullOrEmpty(_PropertyPath))
                {
                    IEnumerator enumerator = dataSource.GetEnumerator();
                    if (enumerator != null && enumerator.MoveNext())
                    {
                        object[] paramsArr;
                        // The property or indexer is resolved once from the first item and reused
                        // for every later item, so all items are expected to expose the same
                        // member.
                        PropertyInfo doubleItemPropInfo = GetPropInfo(enumerator.Current, _PropertyPath, out paramsArr);
                        if (doubleItemPropInfo != null)
                        {
                            do
                            {
                                object val = enumerator.Current;
                                // Null items add nothing, so the list can be shorter than the
                                // source. A null or DBNull member value adds NaN and keeps its
                                // position: items {a(3), null, b(null)} give {3, NaN}.
                                if (val != null)
                                {
                                    object y = doubleItemPropInfo.GetValue(val, paramsArr);
                                    if (y == null || y == DBNull.Value)
                                        _Values.Add(double.NaN);
                                    else
                                        _Values.Add(Convert.ToDouble(y));
                                }

                            } while (enumerator.MoveNext());
                        }
                    }
                }
                return _Values;

            }
            set
            {
                // Reset runs first so Count, Minimum and Maximum are recomputed from the new list,
                // which is a copy of the given sequence.
                Reset();
                _Values = new List<double>(value);
            }
        }


        public Func<double, string> ValueFormatter { get; set; }

        internal void Reset()
        {
            _Values = null;
            _Count = -1;
            _Min = _Max = double.NaN;
        }
        /// <summary>
        /// Resets only when no explicit source is set, since otherwise the effective source does
        /// not change.
        /// </summary>
        internal void SetImplicitDataSource(IEnumerable dataSource)
        {
            _ImplicitDataSource = dataSource;
            if (_DataSource == null)
                Reset();
        }

        int _Count = -1;

        internal int Count
        {
            get
            {
                // -1 marks "not computed"; one pass fills Count, Minimum and Maximum together.
                if (_Count < 0)
                    CalculateMinMax();
                return _Count;
            }
        }

        double _Min = double.NaN;
        internal double Minimum
        {
            get
            {
                // An empty series leaves _Min as NaN, so each read of Minimum repeats the pass.
                if (double.IsNaN(_Min))
                    CalculateMinMax();
                return _Min;
            }
        }
        double _Max = double.NaN;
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
        /// Starts from MaxValue/MinValue so the first value replaces both. NaN entries are counted
        /// but fail both comparisons, so {3, NaN, 7} gives Count 3, Min 3, Max 7.
        /// </summary>
        void CalculateMinMax()
        {
            _Count = 0;
            IEnumerable<double> values = this.Values;
            if (values != null)
            {
                _Min = double.MaxValue;
                _Max = double.MinValue;
                foreach (object obj in values)
                {
                    double value = Convert.ToDouble(obj);
                    _Count++;
                    if (value < _Min)
                        _Min = value;
                    if (value > _Max)
                        _Max = value;
                }
                // The bounds stay inverted only when no value compared successfully (empty or all
                // NaN), and then both become NaN.
                if (_Min > _Max)
                    _Min = _Max = double.NaN;
            }
        }

        public event EventHandler Changed;
        protected void OnChanged(EventArgs args)
        {
            Changed?.Invoke(this, args);
        }

        /// <summary>
        /// A binding in brackets selects an indexer named Item with exactly one parameter; anything
        /// else is looked up as a property name. Returns null, with paramsArr null, when obj or
        /// binding is null, no such property exists, or the indexer does not match.
        /// </summary>
        internal static PropertyInfo GetPropInfo(object obj, string binding, out object[] paramsArr)
        {
            if (obj != null && binding != null)
            {
                if (binding.StartsWith("[") && binding.EndsWith("]"))
                {
                    //this can by an indexed item
                    binding = binding.Substring(1, binding.Length - 2);
                    PropertyInfo indexer = obj.GetType().GetProperty("Item");
                    if (indexer != null)
                    {
                        ParameterInfo[] paramInfo = indexer.GetIndexParameters();

                        if (paramInfo != null && paramInfo.Length == 1)
                        {
                            ParameterInfo param = paramInfo[0];

                            // A string key is passed as written, so "[Name]" calls this[string]
                            // with "Name".
                            if (param.ParameterType == typeof(string))
                            {
                                paramsArr = new object[] { binding };
                                return indexer;
                            }

                            // An int key is parsed, so "[2]" calls this[int] with 2; if parsing
                            // fails, the general conversion below is tried.
                            if (param.ParameterType == typeof(Int32))
                            {
                                try
                                {
                                    int index = Convert.ToInt32(binding);
                                    paramsArr = new object[] { index };
                                    return indexer;
                                }
                                catch { }
                            }
                            // Other key types are converted from the text with Convert.ChangeType.
                            object arg = Convert.ChangeType(binding, param.ParameterType, null);
                            paramsArr = new object[] { arg };
                            return indexer;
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
}
