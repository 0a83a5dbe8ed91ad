/*
 * Forms the tree of filter conditions: each group holds its own conditions plus nested groups
 * combined under an operator string, with Level tracking depth. Adding a group through the
 * constructor or either AddGroup links parent and child and renumbers levels below it. Flatten
 * yields the visible tree in display order, and OnFieldsChanged revalidates conditions after the
 * field list changes, dropping those whose field vanished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MobileCrm.UI.FilterEditor
{
	public class ConditionGroup : BaseConditionElement
	{
		string m_operator;

		/// <summary>
		/// Collections are created before registering with the parent, since AddGroup renumbers
		/// levels by iterating Children.
		/// </summary>
		public ConditionGroup(ConditionGroup parent, string op)
		{
			Conditions = new List<Condition>();
			Children = new List<ConditionGroup>();
			Operator = op;

			if (parent != null)
				parent.AddGroup(this);
		}

		public int Level { get; protected set; }

		public void AddCondition(Condition condition)
		{
			condition.Parent = this;
			this.Conditions.Add(condition);
		}

		public void RemoveCondition(Condition condition)
		{
			this.Conditions.Remove(condition);
		}

		public void RemoveGroup(ConditionGroup group)
		{
			this.Children.Remove(group);
		}

		public ConditionGroup AddGroup(string op)
		{
			return new ConditionGroup(this, op);
		}

		/// <summary>
		/// Sets depth one below this group and renumbers the whole subtree, so attaching a nested
		/// group keeps levels consistent.
		/// </summary>
		public void AddGroup(ConditionGroup group)
		{
			group.Level = this.Level + 1;

			group.Parent = this;
			group.UpdateLevel();
			Children.Add(group);
		}

		void UpdateLevel()
		{
			foreach (var child in Children)
			{
				child.Level = this.Level + 1;
				child.UpdateLevel();
			}
		}

		/// <summary>
		/// Pre-order: the group itself, then each child group's items, then its own conditions; a
		/// group failing CheckVisible hides its whole subtree.
		/// </summary>
		public virtual IEnumerable Flatten(bool includeSearch)
		{
			if (CheckVisible(includeSearch))
			{
				yield return this;

				foreach (var child in Children)
					foreach (var t in child.Flatten(includeSearch))
						yield return t;

				foreach (var c in Conditions)
					yield return c;
			}
		}

		public virtual string Label
		{
			get
			{
				return MobileCrm.Localization.Get("Operator", this.Operator);
			}
		}

		public string ValueLabel
		{
			get { return string.Empty; }
		}

		public string Operator
		{
			get { return m_operator; }
			set
			{
				if (m_operator != value)
				{
					m_operator = value;
					OnPropertyChanged("Operator");
					OnPropertyChanged("Label");
				}
			}
		}

		public List<Condition> Conditions { get; private set; }
		public List<ConditionGroup> Children { get; private set; }

		/// <summary>
		/// Delegates upward until an entity group, which overrides this with its own entity.
		/// </summary>
		public virtual MobileCrm.Data.MetaEntity Meta
		{
			get { return Parent.Meta; }
		}

		public EntityConditionGroup EntityParent
		{
			get
			{
				for (var p = this; p != null; p = p.Parent)
				{
					var result = p as EntityConditionGroup;
					if (result != null)
						return result;
				}
				return null;
			}
		}

		public bool IsIntersect
		{
			get
			{
				return (Meta.Attributes & Data.MetaEntityAttributes.IntersectEntity) != 0;
			}
		}

		public virtual void RemoveChild(ConditionGroup child)
		{
			this.Children.Remove(child);
		}

		/// <summary>
		/// Iterates backwards so RemoveAt does not shift unvisited entries; "Items" is raised once
		/// however many conditions were dropped.
		/// </summary>
		protected virtual void OnFieldsChanged()
		{
			bool removed = false;
			for (int i = Conditions.Count - 1; i >= 0; i--)
			{
				if (!Conditions[i].OnFieldsChanged())
				{
					removed = true;
					Conditions.RemoveAt(i);
				}
			}
			if (removed)
				OnPropertyChanged("Items");

			foreach (var c in Children)
				c.OnFieldsChanged();
		}

		/// <summary>
		/// With search excluded, a group whose conditions, nested ones included, are all search
		/// conditions is hidden; two search conditions out of two hides it, while an empty group
		/// stays visible.
		/// </summary>
		public virtual bool CheckVisible(bool includeSearch)
		{
			if (!includeSearch)
			{
				int total = 0, search = 0;

				this.VisitConditions(c => { if (c.IsSearch) search++; total++; });

				if (total != 0 && total == search)
					return false;
			}

			return true;
		}

		public bool IsEmpty
		{
			get
			{
				int total = 0;
				this.VisitConditions(c => { total++; });
				return total == 0;
			}
		}

		/// <summary>
		/// Visits own conditions, then nested groups depth-first; entity links live in Links, not
		/// Children, so they are not visited.
		/// </summary>
		void VisitConditions(Action<Condition> visit)
		{
			foreach (var c in this.Conditions)
				visit(c);

			foreach (var ch in this.Children)
				ch.VisitConditions(visit);
		}

		/// <summary>
		/// Lets entity groups stay visible when an ancestor's condition refers to their alias.
		/// </summary>
		public bool UsesAlias(string alias)
		{
			if (Conditions.Any(c => c.Property != null && c.Property.Alias == alias))
				return true;

			return Children.Any(c => c.UsesAlias(alias));
		}

		public string LinkTypeLabel { get; protected set; }
	}
}
