/*
 * Declares an abstract base that raises an event carrying a resolution note, using a nested
 * event-args type that holds the note read-only and a public args field of that type.
 */
using System;

namespace MobileCrm
{
	public abstract class ResolutionSnippetsConfirmation
	{
		public class SnippetsConfirmedEventArgs : EventArgs
		{
			private String _note;

			public String ResolutionNote
			{
				get { return _note; }
			}

			public SnippetsConfirmedEventArgs(string resolutionNote)
			{
				_note = resolutionNote;
			}
		}

		public ResolutionSnippetsConfirmation.SnippetsConfirmedEventArgs args;

		public delegate void SnippetsConfirmed(Object source, ResolutionSnippetsConfirmation.SnippetsConfirmedEventArgs args);
		public event ResolutionSnippetsConfirmation.SnippetsConfirmed OnSnippetsConfirmed;
	}
}
