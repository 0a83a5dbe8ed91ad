using System;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	/// <summary>
	/// Row of a list that mixes several activity entities (phone calls, tasks, appointments...);
	/// each row takes its entity name from the repository that loaded it
	/// (DynamicEntity.EntityName).
	/// </summary>
	public class ActivityListItem : DynamicEntity
	{
		public ActivityListItem() : base("activity") { }
	}
}
