/*
 * Represents one entity in the query tree: the root built from entity metadata, and linked
 * entities attached through AddLink and kept in Links apart from ordinary subgroups. Each group
 * lazily builds and caches the fields its conditions can use, including its links' fields, and the
 * relations it can link to. Adding or removing a link calls OnFieldsChanged, which drops the
 * cached field list, rebinds or removes conditions, and repeats up the chain of entity parents,
 * whose lists include their links' fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.UI.FilterEditor
{
	public class EntityConditionGroup : ConditionGroup
	{
		/// <summary>
		/// Passes no parent to the base so the link is not added to Children; it goes into
		/// parent.Links instead and inherits depth, alias generator and the link-fields setting.
		/// </summary>
		public EntityConditionGroup(EntityLink link, EntityConditionGroup parent)
		: base(null, "and")
		{
			if (parent != null)
			{
				parent.Links.Add(this);
				this.Level = parent.Level + 1;
				this.Parent = parent;
				this.AliasGenerator = parent.AliasGenerator;
				this.AllowConditionsFromLinks = parent.AllowConditionsFromLinks;
			}

			Links = new List<EntityConditionGroup>();
			Link = link;
		}

		public AliasGenerator AliasGenerator { get; set; }

		/// <summary>
		/// Root constructor: sorts ascending by the primary field, or by the primary key when there
		/// is none.
		/// </summary>
		public EntityConditionGroup(MobileCrm.Data.MetaEntity meta)
			: base(null, "and")
		{
			Links = new List<EntityConditionGroup>();
			Link = new EntityLink
			{
				Entity = meta,
				DisplayName = MobileCrm.Localization.Get(meta.Name)
			};
			var m = meta.PrimaryField ?? meta.PrimaryKey;
			this.SortDescriptor = new SortDescriptor { Property = m };
		}

		public string Count { get; set; }

		public SortDescriptor SortDescriptor { get; set; }

		/// <summary>
		/// Requires AliasGenerator, since each new link takes a generated alias. New links start
		/// inner and forced visible, and field lists are refreshed so their fields can be chosen.
		/// </summary>
		public EntityConditionGroup AddLink(EntityLink link)
		{
			var g = new EntityConditionGroup(link, this);
			g.Alias = this.AliasGenerator.Generate();
			g.IsOuter = false;
			g.m_forceVisible = true;

			OnFieldsChanged();

			return g;
		}

		/// <summary>
		/// A link whose subtree has selected attributes is only emptied and reset, not removed;
		/// otherwise it is dropped from Links. Field lists are refreshed in both cases.
		/// </summary>
		public override void RemoveChild(ConditionGroup child)
		{
			var g = child as EntityConditionGroup;
			if (g != null)
			{
				if (g.Clear())
					OnFieldsChanged();
				else
				{
					this.Links.Remove(g);
					OnFieldsChanged();
				}
			}
			else
				base.RemoveChild(child);
		}

		bool m_forceVisible;

		public override bool CheckVisible(bool includeSearch)
		{
			// Shown when forced, joined inner, or holding conditions; an empty outer link shows
			// only if a nested link shows or an ancestor's condition uses its alias.
			bool visible = m_forceVisible || !IsOuter || !IsEmpty;

			if (!visible)
			{
				visible = Links.Any(c => c.CheckVisible(includeSearch));

				// search if we recieve alias from our children (because we are inner)
				if (!visible)
				{
					for (var p = Parent; p != null; p = p.Parent)
					{
						if (p.UsesAlias(this.Alias))
							return true;
					}
				}
			}

			return visible;
		}

		/// <summary>
		/// Resets this link and every nested link to an empty, outer, unforced state; returns true
		/// when any of them has attributes.
		/// </summary>
		bool Clear()
		{
			var changed = this.Attributes != null && this.Attributes.Count > 0;
			IsOuter = true;
			m_forceVisible = false;
			Conditions.Clear();
			Children.Clear();
			foreach (var c in Links)
				changed |= c.Clear();
			return changed;
		}

		/// <summary>
		/// Example: display name "Accounts", ascending sort on a field labelled "Name" and alias
		/// "a1" give "Accounts ▲Name (a1)".
		/// </summary>
		public override string Label
		{
			get
			{
				var result = Link.DisplayName;
				var sort = SortDescriptor;
				if (sort != null)
				{
					if (sort.IsDescending)
						result += " ▼";
					else result += " ▲";
					result += MobileCrm.Localization.Get(sort.Property.Entity.Name, sort.Property.Name);
				}

				if (!string.IsNullOrEmpty(Alias))
					result += " (" + Alias + ")";

				return result;
			}
		}

		public EntityLink Link { get; private set; }

		bool m_isOuter;

		public bool IsOuter
		{
			get { return m_isOuter; }
			// Raises the change even when the value is unchanged.
			set
			{
				m_isOuter = value;
				LinkTypeLabel = value ? "outer" : "inner";
				OnPropertyChanged("LinkTypeLabel");
			}
		}

		public string Alias { get; set; }

		public List<MobileCrm.Data.FetchXml.Attribute> Attributes { get; set; }

		public override MobileCrm.Data.MetaEntity Meta
		{
			get { return Link.Entity; }
		}

		/// <summary>
		/// Yields the base items, then, when any were yielded, a new empty Condition whose Parent
		/// is this group but which is not in Conditions, then each link's items.
		/// </summary>
		public override IEnumerable Flatten(bool onlyVisible)
		{
			var baseFlatten = base.Flatten(onlyVisible);
			bool isVisible = false;

			foreach (var c in baseFlatten)
			{
				isVisible = true;
				yield return c;
			}

			if (isVisible)
				yield return new Condition { Parent = this };

			foreach (var c in Links)
				foreach (var cc in c.Flatten(onlyVisible))
					yield return cc;
		}

		public List<EntityConditionGroup> Links { get; private set; }

		/// <summary>
		/// Gathers three kinds of relations: this entity's lookups to readable, enabled targets;
		/// other readable, enabled entities' lookups pointing here, with the columns reversed; and,
		/// for activity, the activityparty link on activityid. The result is sorted by display
		/// name, ignoring case.
		/// </summary>
		List<EntityLink> GetAvailableRelations()
		{
			var relations = new List<EntityLink>();
			var meta = Link.Entity;

			foreach (var prop in meta.Properties.Where(e => e.IsReference))
			{
				if (prop.Targets != null)
					foreach (var table in prop.Targets)
					{
						var primaryMeta = MobileCrm.Data.Metadata.Entities.Values.Where(e => e.CanRead()
							&& e.IsEnabled && e.Name == table).FirstOrDefault();

						//valid reference
						if (primaryMeta != null)
						{
							string label = MobileCrm.Localization.Get(meta.Name, prop.Name);
							// Lookups with several targets name the target so their entries
							// differ.
							if (prop.Targets.Length > 1)
								label += " (" + MobileCrm.Localization.Get(primaryMeta.Name) + ")";

							var el = new EntityLink
							{
								Entity = primaryMeta,
								DisplayName = label,
								SourceColumn = primaryMeta.PrimaryKeyName,
								TargetColumn = prop.Name
							};
							relations.Add(el);
						}
					}
			}



			foreach (var child in MobileCrm.Data.Metadata.Entities.Values.Where(e => e.CanRead() && e.IsEnabled))
			{
				foreach (var prop in child.Properties.Where(e => e.IsReference))
				{
					if (prop.Targets != null && prop.Targets.Contains(meta.Name))
					{
						string label = MobileCrm.Localization.GetPlural(child.Name) +
							" (" + MobileCrm.Localization.Get(child.Name, prop.Name) + ")";
						var el = new EntityLink
						{
							Entity = child,
							DisplayName = label,
							TargetColumn = meta.PrimaryKeyName,
							SourceColumn = prop.Name
						};
						relations.Add(el);
					}
				}
			}

			MobileCrm.Data.MetaEntity me;
			if (meta.Name == "activity"
			    && MobileCrm.Data.Metadata.Entities.TryGetValue("activityparty", out me))
			{

				var found = me.Properties.FirstOrDefault(p => p.Name == "activityid");
				string label = MobileCrm.Localization.GetPlural(me.Name) +
				               " (" + MobileCrm.Localization.Get(me.Name, found.Name) + ")";
				var el = new EntityLink
				{
					Entity = me,
					DisplayName = label,
					TargetColumn = meta.PrimaryKeyName,
					SourceColumn = found.Name
				};
				relations.Add(el);
			}

			relations.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName,
				StringComparison.CurrentCultureIgnoreCase));
			return relations;
		}

		List<EntityLink> m_related;

		/// <summary>
		/// Computed on first access and kept for the group's lifetime.
		/// </summary>
		public List<EntityLink> Related
		{
			get
			{
				if (m_related == null)
					m_related = GetAvailableRelations();
				return m_related;
			}
		}

		public EntityLink FindChildLink(MobileCrm.Data.MetaEntity entity, string sourceColumn, string targetColumn)
		{
			return this.Related.FirstOrDefault(e => e.Entity == entity && e.SourceColumn == sourceColumn && e.TargetColumn == targetColumn);
		}

		List<ConditionProperty> m_fields;

		public bool AllowConditionsFromLinks = true;

		/// <summary>
		/// Built on first access; OnFieldsChanged clears the cache.
		/// </summary>
		public IList<ConditionProperty> Fields
		{
			get
			{
				if (m_fields == null)
				{
					m_fields = new List<ConditionProperty>();
					RecursiveAddFields(this, m_fields, false);
				}
				return m_fields;
			}
		}

		public ConditionProperty FindField(MobileCrm.Data.MetaProperty meta)
		{
			return Fields.FirstOrDefault(f => f.Meta == meta);
		}

		/// <summary>
		/// Adds each entity's fields except file fields, sorted by display name, then recurses
		/// depth-first into links when allowed; those fields are marked linked so they carry the
		/// alias.
		/// </summary>
		static void RecursiveAddFields(EntityConditionGroup parent, List<ConditionProperty> fields, bool linked)
		{
			var localList = new List<ConditionProperty>();
			foreach (var m in parent.Meta.Properties)
			{
				if (m.Type != CrmType.File)
					localList.Add(new ConditionProperty(m, parent, linked));
			}

			localList.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase));
			fields.AddRange(localList);

			if (parent.AllowConditionsFromLinks)
			{
				foreach (var l in parent.Links)
					RecursiveAddFields(l, fields, true);
			}
		}

		/// <summary>
		/// Only a group with a built list resets it and revalidates its conditions; the parent
		/// entity group is always notified, since its list may hold this group's fields.
		/// </summary>
		protected override void OnFieldsChanged()
		{
			if (this.m_fields != null)
			{
				this.m_fields = null;
				base.OnFieldsChanged();
			}

			var pge = this.Parent as EntityConditionGroup;
			if (pge != null)
				pge.OnFieldsChanged();
		}
	}
}
