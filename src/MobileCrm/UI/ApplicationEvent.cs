/*
 * Carries an application event's kind and its untyped arguments.
 */
using System;

namespace MobileCrm.UI
{
	public class ApplicationEvent : EventArgs
	{
		public ApplicationEventKind Kind { get; set; }

		public object Arguments { get; set; }
	}
}
