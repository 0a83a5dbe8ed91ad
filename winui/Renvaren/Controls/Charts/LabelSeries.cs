/*
 * Supplies a chart's category labels, either given up front or read as text from each item of an
 * explicit or inherited data source, using the same path resolution as DataSeries. Labels are
 * loaded lazily on first read and cached until a data source change calls Reset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Renvaren.Controls.Charts
{
    public class LabelSeries
    {
        string[] _Labels = null;
        string _PropertyPath = null;

        protected internal virtual string[] Labels
        {
            get
            {
                // When no source or no PropertyPath is set, loading leaves _Labels null, so this
                // returns null and retries on every read.
                if (_Labels == null)
                    LoadObjectLabels();
                return _Labels;
            }
        }

        public LabelSeries() { }

        public LabelSeries(IEnumerable<string> labels)
        {
            // Labels given here last only until Reset, which runs on a DataSource assignment or on
            // an inherited source while no explicit one is set; after that, labels come from the
            // source.
            _Labels = labels.ToArray();
        }

        public string PropertyPath
        {
            get { return _PropertyPath; }
            set
            {
                _PropertyPath = value;
            }
        }

        IEnumerable _DataSource = null;
        IEnumerable _ImplicitDataSource = null;
        public IEnumerable DataSource
        {
            get { return _DataSource ?? _ImplicitDataSource ; }
            set
            {
                _DataSource = value;
                Reset();
            }
        }

        internal void Reset()
        {
            _Labels = null;
        }

        internal void SetImplicitDataSource(IEnumerable dataSource)
        {
            _ImplicitDataSource = dataSource;
            if (_DataSource == null)
                Reset();
        }

        void LoadObjectLabels()
        {
            IEnumerable dataSource = this.DataSource;

            if(dataSource!= null && !string.IsNullOrEmpty(_PropertyPath))
            {
                IEnumerator enumerator = dataSource.GetEnumerator();
                if (enumerator != null && enumerator.MoveNext())
                {
                    object[] paramsArr;
                    // As in DataSeries, the member is resolved once from the first item and reused
                    // for all items.
                    PropertyInfo labelsPropInfo = DataSeries.GetPropInfo(enumerator.Current, _PropertyPath, out paramsArr);
                    if (labelsPropInfo != null)
                    {
                        List<string> labels = new List<string>();
                        do
                        {
                            object val = enumerator.Current;
                            // Null items add no label, while a null or DBNull member value adds an
                            // empty string so that item keeps its place.
                            if (val != null)
                            {
                                object y = labelsPropInfo.GetValue(val, paramsArr);
                                if (y == null || y == DBNull.Value)
                                    labels.Add(string.Empty);
                                else
                                    labels.Add(y.ToString());
                            }
                        } while (enumerator.MoveNext());
                        
                        _Labels = labels.ToArray();
                        
                    }
                }
            }
        }
    }
}
