/*
 * Exposes one DynamicEntity to workflow paths of the form variable.field, with an optional third
 * segment "formatted". Reads try the entity's indexed properties first and fall back to reflection
 * on the entity object. Dotted link names are rewritten to fetch aliases by ProcessItemName before
 * lookup. Change notifications from the entity are forwarded to handlers added through
 * RegisterNotify, and the forwarding is moved across whenever the entity is replaced.
 */
using System;
using System.Linq;
using MobileCrm;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using Renvaren.Data;
using System.ComponentModel;

namespace MobileCrm.UI.Workflow
{
	public class EntityVariable : AbstractVariable
	{
		private DynamicEntity m_entity;

		public EntityVariable()
		{
		}

		public EntityVariable(DynamicEntity entity)
		{
			Entity = entity;
		}

		public string VariableName { get; set; }

		public DynamicEntity Entity
		{
			get { return m_entity; }  
			// The old entity is unhooked first so it stops forwarding. The new one is hooked only
			// if a listener exists. Afterwards a change is raised for every metadata property of
			// EntityName so that listeners refresh all fields. Assigning null keeps the previous
			// EntityName.
			set
			{ 
				if (m_entity != null)
					m_entity.DynamicPropertyChanged -= m_entity_DynamicPropertyChanged;
				var h = DynamicPropertyChanged;
				m_entity = value;
				if (m_entity != null)
				{
					EntityName = m_entity.EntityName;
					if (h != null)
						m_entity.DynamicPropertyChanged += m_entity_DynamicPropertyChanged;
				}
				if (h != null)
				{
					foreach (var p in Metadata.Entities[this.EntityName].Properties)
						h(this, new PropertyChangedEventArgs(p.Name));
				}
			}
		}

		/// <summary>
		/// The forwarder is always detached first and reattached at most once, so it is never
		/// subscribed twice. On unregister it is reattached only while some handler remains.
		/// </summary>
		public void RegisterNotify(PropertyChangedEventHandler handler, bool register)
		{
			if (m_entity != null)
				m_entity.DynamicPropertyChanged -= m_entity_DynamicPropertyChanged;
			if (register)
			{
				DynamicPropertyChanged += handler;
				if (m_entity != null)
					m_entity.DynamicPropertyChanged += m_entity_DynamicPropertyChanged;
			}
			else
			{
				DynamicPropertyChanged -= handler;
				if (m_entity != null && DynamicPropertyChanged != null)
					m_entity.DynamicPropertyChanged += m_entity_DynamicPropertyChanged;
			}
		}

		void m_entity_DynamicPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var h = DynamicPropertyChanged;
			if (h != null)
				h(this, e);
		}

		/// <summary>
		/// Private, so handlers can only be added or removed through RegisterNotify.
		/// </summary>
		private event PropertyChangedEventHandler DynamicPropertyChanged;

		public override object GetValue(string[] path)
		{
			if (path.Length != 2 && path.Length != 3)
				throw new InvalidOperationException("Invalid entity field '" + string.Join(".", path));

			// path[1] names the field. EntityName and @this are answered before the null check, so
			// they work with no entity loaded.
			string itemName = path[1];
			if (itemName == "EntityName")
				return EntityName;
			if (itemName == "@this")
				return m_entity;

			if (m_entity == null)
				throw new InvalidOperationException("Entity not loaded '" + string.Join(".", path));

			if (itemName == "IsNew")
				return m_entity.IsNew;

			ProcessItemName(ref itemName);
			object result;
			int index;
			if (m_entity.TryGetPropertyIndex(itemName, out index))
			{
				// Only a third segment that is exactly "formatted" asks for the formatted value;
				// any other third segment returns the raw value.
				bool formatted = path.Length > 2 && path[2] == "formatted";
				result = m_entity.GetPropertyValue(index, formatted);
			} else
				result = GetObjectValue (m_entity, itemName);
			return result;
		}

		/// <summary>
		/// Names with at least three dot-separated parts are treated as a link chain. For example,
		/// "account.contact.fullname" matches a fetch link named contact whose To is account, and
		/// becomes alias.fullname. Names that do not resolve are left unchanged.
		/// </summary>
		protected void ProcessItemName(ref string itemName)
		{
			if (itemName.IndexOf ('.') >= 0)
			{
				var pp = itemName.Split (new[] { '.' }, StringSplitOptions.None);
				if (pp.Length >= 3)
				{
					string alias = FindAlias (m_entity.Repository.Fetch.Entity, pp, 0);
					if (!string.IsNullOrEmpty(alias))
						itemName = alias + "." + pp.Last ();
				}
			}
		}

		/// <summary>
		/// Walks the chain in pairs (from, to), matching link.To and link.Name, and recurses into
		/// the matching link. It returns that link's alias once only the attribute remains.
		/// </summary>
		static string FindAlias(Entity fe, string[] pp, int index)
		{
			if (fe.Links != null)
			{
				string linkFrom = pp [index];
				string linkTo = pp [index+1];
				foreach (LinkEntity link in fe.Links)
					if (link.Name == linkTo && link.To == linkFrom)
					{
						if (index == pp.Length - 3)
							return link.Alias;
						else
							return FindAlias (link, pp, index + 2);
					}
			}
			return null;
		}

		public override CrmType GetValueType(string[] path)
		{
			// Accepts exactly two segments, unlike GetValue, which also allows the "formatted"
			// suffix.
			if (path.Length != 2)
				throw new InvalidOperationException("Invalid entity field '" + string.Join(".", path));

			string itemName = path[1];
			if (itemName == "IsNew")
				return CrmType.Boolean;
			if (itemName == "EntityName")
				return CrmType.String;
			if (itemName == "@this")
				return CrmType.Entity;
			ProcessItemName(ref itemName);
			MobileCrm.Data.FetchXml.Attribute attr;
			// The repository's attribute metadata is checked with the possibly aliased name. If it
			// is not found, the CrmType comes from reflection on the entity's type.
			if (m_entity.Repository.Properties.TryGetValue (itemName, out attr))
				return attr.MetaProperty.Type;
			return GetObjectValueType (m_entity, itemName);
		}

		public override void SetValue(string[] path, object value)
		{
			if (path.Length != 2)
				throw new InvalidOperationException("Invalid entity field '" + string.Join(".", path));

			string itemName = path[1];
			// Writes to IsNew are ignored without error.
			if (itemName == "IsNew")
				return;
			if (itemName == "@this") {
				// Goes through the Entity setter, so the swap raises change notifications.
				Entity = (DynamicEntity)value;
				return;
			}
			ProcessItemName(ref itemName);
			// If TrySetValue reports no such field, reflection sets a CLR property instead, and
			// throws when none exists.
			if (!m_entity.TrySetValue (itemName, value))
				SetObjectValue (m_entity, itemName, value);
		}

		public object PrimaryKey
		{
			get { return m_entity.Id; }
		}

		public string PrimaryName
		{
			get { return m_entity.PrimaryName; }
		}

		public string EntityName { get; set; }
	}
}
