/*
 * Wraps an IFilterView, raising CaptionChanged and reacting to filter changes.
 */
using System;

namespace Renvaren.UI.WindowsMobile
{

	public interface IInternalFilterView
	{
		IFilterView View {	get;}
		event EventHandler CaptionChanged;
		void OnFilterChanged(object sender, FilterChangedEventArgs args);
	}
}
