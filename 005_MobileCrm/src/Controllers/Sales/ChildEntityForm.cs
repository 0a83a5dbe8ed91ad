using System;
using MobileCrm.Data;
using MobileCrm.UI;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// Form of a child record (a line of an order, a task of a work order); the parent is the
	/// target of the relationship the form was opened with.
	/// </summary>
	public class ChildEntityForm<TEntity> : DynamicEntityForm<TEntity> where TEntity : DynamicEntity
	{
		protected DynamicEntity ParentEntity
		{
			get { return Relationship != null ? Relationship.Target as DynamicEntity : null; }
		}
	}
}
