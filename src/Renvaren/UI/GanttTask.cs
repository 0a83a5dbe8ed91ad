/*
 * Serializable Gantt task record; status, name and level are publicly settable, while completion,
 * start and durations are set only within this assembly.
 */
using System;

namespace Renvaren.UI
{
	[Serializable()]
	public class GanttTask
	{
		public eTaskStatus Status
		{
			get;
			set;
		}

		public string Name
		{
			get;
			set;
		}

		public int Level
		{
			get;
			set;
		}

		public float Complete
		{
			get;
			internal set;
		}

		public DateTime Start
		{
			get;
			internal set;
		}

		public TimeSpan EstimatedDuration
		{
			get;
			internal set;
		}

		public TimeSpan RealDuration
		{
			get;
			internal set;
		}
	}
}
