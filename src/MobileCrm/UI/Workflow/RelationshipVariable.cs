using MobileCrm.Data;

namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// The relationship a form or list was opened with; "Relationship.Prop" reads its properties
	/// (null when there is no relationship).
	/// </summary>
	public class RelationshipVariable : AbstractVariable
	{
		readonly Relationship m_relationship;

		public RelationshipVariable(Relationship relationship)
		{
			m_relationship = relationship;
		}

		public override object GetValue(string[] path)
		{
			if (path.Length < 2)
				return m_relationship;
			return m_relationship == null ? null : GetObjectValue(m_relationship, path[1]);
		}

		public override CrmType GetValueType(string[] path)
		{
			if (path.Length < 2)
				return GetCrmType(typeof(Relationship));
			return GetPropertyType(typeof(Relationship), path[1]);
		}
	}
}
