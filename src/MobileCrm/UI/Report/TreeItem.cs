/*
 * A tree node over CRM metadata whose children are built lazily. An item tagged with a MetaEntity
 * creates its children on the first read of Child: one per property, sorted by localized title,
 * followed by one item per known target entity of each reference property. Children form a singly
 * linked list through Child and Sibling. Selection and expansion changes raise PropertyChanged for
 * the image properties the list binds to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

using Renvaren.Data;
using MobileCrm.Data;

namespace MobileCrm.UI.Report
{
    public class TreeItem : ITreeNode, INotifyPropertyChanged
    {
        public string Name { get; set; }
        public object Tag { get; set; }
        public bool IsSelected
        { 
            get => m_isSelected;
            set
            {
                m_isSelected = value;
                // The list shows selection through the SyncImage cell, so that is the name
                // notified.
                OnPropertyChanged("SyncImage");
            }
        }
        bool m_isSelected;

        public string SyncImage
        { 
            get => IsSelected ? "Controls.SelectMark.png" : "Controls.CheckMarkEmpty.png";
        }

        /// <summary>
        /// Level of report tree item. First is 0.
        /// </summary>
        public int Level { get; set; }

        public string Title { get; private set; }

        public bool IsExpanded
        {
            get => m_isExpanded;
            set
            {
                // The equality check suppresses redundant notifications.
                if(m_isExpanded != value)
                {
                    m_isExpanded = value;
                    OnPropertyChanged("IsExpanded");
                    OnPropertyChanged("TreeIcon");
                }
            }
        }
        bool m_isExpanded;

        public string TreeIcon
        { 
            // Items without children get no sign. Reading Child here may trigger the lazy build.
            get => Child == null ? null : (m_isExpanded ? "Buttons.Minus.png" : "Buttons.Plus.png");
        }

        /// <summary>
        /// SaveSelection uses this flag to skip branches that were never opened. An entity that
        /// yields no children stays unloaded.
        /// </summary>
        public bool IsLoaded => m_child != null;

        public ITreeNode Child
        {
            get
            {
                // The build runs only while m_child is null, so an entity with no properties or
                // targets retries it on every read.
                if(Tag is MetaEntity meta && m_child == null)
                {
                    var list = meta.Properties
                        .Select(f => new KeyValuePair<string, MetaProperty>(Localization.Get(meta.Name, f.Name), f))
                        .ToList();

                    // Culture-aware, case-insensitive sort by localized title; reference items
                    // follow the sorted property order.
                    list.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.CurrentCultureIgnoreCase));

                    TreeItem last = null;
                    foreach (var p in list)
                    {
                        var item = new TreeItem(p.Key, p.Value.Name, p.Value);
                        // The root has level 0, so top-level rows get level 1.
                        item.Level = Level + 1;

                        if (m_child == null)
                            m_child = item;

                        if (last != null)
                            last.Sibling = item;

                        last = item;
                    }

                    foreach (var p in list)
                    {
                        var prop = p.Value;
                        if (prop.IsReference && prop.Targets != null)
                        {
                            foreach (string target in prop.Targets)
                            {
                                // Target entities unknown to Metadata get no item.
                                var e = Metadata.TryGetEntity(target);
                                if (e != null)
                                {
                                    // The title is the property title with the localized target
                                    // name in brackets. The dotted name is what SaveSelection
                                    // splits into link arguments and what LoadSelection matches
                                    // link keys against.
                                    var item = new TreeItem(p.Key + " [" + Localization.Get(target) + "]", e.Name + "." + e.PrimaryKeyName + "." + p.Value.Name, e);
                                    item.Level = Level + 1;
                                    if (m_child == null)
                                        m_child = item;

                                    if (last != null)
                                        last.Sibling = item;

                                    last = item;
                                }
                            }
                        }
                    }
                }

                return m_child;
            }

            set
            {
                m_child = value;
            }
        }
        ITreeNode m_child;

        public ITreeNode Sibling { get; set; }

        public TreeItem(string title, string name, object tag)
        {
            Title = title;
            Name = name;
            Tag = tag;
        }

        #region INotifyPropertyChanged implementation
        public event PropertyChangedEventHandler PropertyChanged;
        public virtual void OnPropertyChanged(string name)
        {
            var h = this.PropertyChanged;
            if (h != null)
                h(this, new PropertyChangedEventArgs(name));
        }
        #endregion
    }
}
