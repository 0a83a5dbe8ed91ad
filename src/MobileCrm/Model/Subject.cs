/*
 * Subject arranges subject records into a display tree. CreateSubjectTree indexes the records by
 * id and lets each one resolve its parent and depth through UpdateProperties. It then sorts them
 * so that every subject follows its ancestors, with siblings in title order, and links the sorted
 * list through Child and Sibling. IsExpanded raises change notifications for itself, Text and
 * TreeIcon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using Renvaren.Data;
using System.ComponentModel;

namespace MobileCrm.Model
{
    public partial class Subject : DynamicEntity, ITreeNode, INotifyPropertyChanged
    {
        private bool m_isExpanded = false;

        public bool IsExpanded
        {
            get { return m_isExpanded; }
            set
            {
                // Notifies only on an actual change.
                if (m_isExpanded != value)
                {
                    m_isExpanded = value;
                    OnPropertyChanged(nameof(IsExpanded));
                    OnPropertyChanged(nameof(Text));
                    OnPropertyChanged(nameof(TreeIcon));
                }
            }
        }

        public string TreeIcon
        {
            get
            {
                // Leaves have no icon; a node with a Child shows plus when collapsed and minus
                // when expanded.
                if (Child == null)
                    return null;
                else if (!m_isExpanded)
                    return "Buttons.Plus.png";
                else
                    return "Buttons.Minus.png";
            }
        }

        public ITreeNode Child { get; set; }
        public ITreeNode Sibling { get; set; }

        public string Text { get; private set; }

        public int Level { get; private set; }

        public Subject Parent { get; private set; }

        /// <summary>
        /// Parents are resolved first by recursion, so their Level is final before the child adds
        /// 1. A missing or unknown ParentSubject leaves Level 0 and Parent null. Text is Title with
        /// one dash per level in front, so Cars at Level 2 gives --Cars; Title must be non-null.
        /// </summary>
        void UpdateProperties(Dictionary<Guid, Subject> dict)
        {
            if (Parent == null)
            {
                Subject parent;
                var pr = ParentSubject;
                if (pr != null && dict.TryGetValue(pr.Id, out parent))
                {
                    parent.UpdateProperties(dict);
                    Parent = parent;
                    Level = parent.Level + 1;
                }
            }
            const int LEVEL_DISPLAY_OFFSET = 1;
            Text = Title.PadLeft(Title.Length + Level * LEVEL_DISPLAY_OFFSET, '-');
        }

        public static List<Subject> CreateSubjectTree(System.Collections.IEnumerable source)
        {
            var dict = new Dictionary<Guid, Subject>();
            // A duplicate SubjectId keeps the last record, and any item that is not a Subject
            // makes the cast throw.
            foreach (Subject subject in source)
                dict[subject.SubjectId] = subject;

            foreach (var subject in dict.Values)
                subject.UpdateProperties(dict);

            var list = dict.Values.ToList();
            // Walks both nodes up to their common ancestor, keeping in a2 and b2 the last nodes
            // before it. Equal levels mean siblings, ordered by title ignoring case; unequal
            // levels mean one is the other's ancestor, which sorts first. For root A with children
            // C and D, the order is A, C, D.
            list.Sort((a, b) =>
            {
                var a2 = a;
                var b2 = b;
                while (true)
                {
                    if (a == b)
                    {
                        if (a2.Level == b2.Level)
                            return string.Compare(a2.Title, b2.Title, StringComparison.CurrentCultureIgnoreCase);
                        else
                            return a2.Level - b2.Level;
                    }
                    else if (a != null && a.Level >= b.Level)
                    {
                        a2 = a;
                        a = a.Parent;
                        continue;
                    }
                    else
                    {
                        b2 = b;
                        b = b.Parent;
                        continue;
                    }
                }
            });

            // Climbs prev up to the item's level; at an equal level the item becomes prev's
            // Sibling, and from a lower level it becomes prev's first Child. For A, C, D, B this
            // gives A.Child C, C.Sibling D and A.Sibling B.
            Subject prev = null;
            foreach (Subject item in list)
            {
                if (prev != null)
                {
                    int level = item.Level;
                    while (prev.Level > level)
                        prev = prev.Parent;

                    if (prev.Level == level)
                        prev.Sibling = item;
                    else if (prev.Level < level)
                        prev.Child = item;
                }
                prev = item;
            }
            return list;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public Subject()
            : base("subject")
        {
        }

        public DateTime? CreatedOn 
        { 
            get { return (DateTime?)this["createdon"]; } 
            set { this["createdon"] = value; }
        }

        public string Description 
        { 
            get { return (string)this["description"]; } 
            set { this["description"] = value; }
        }

        public DateTime? ModifiedOn 
        { 
            get { return (DateTime?)this["modifiedon"]; } 
            set { this["modifiedon"] = value; }
        }

        public IReference ParentSubject 
        { 
            get { return (IReference)this["parentsubject"]; } 
            set { this["parentsubject"] = value; }
        }

        public Guid SubjectId 
        { 
            get { return (Guid)this["subjectid"]; } 
            set { this["subjectid"] = value; }
        }

        public string Title 
        { 
            get { return (string)this["title"]; } 
            set { this["title"] = value; }
        }

    }
}
