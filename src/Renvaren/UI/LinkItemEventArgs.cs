using System;

namespace Renvaren.UI
{
	/// <summary>
	/// Represents an event object dedicated for popup event on link item.
	/// </summary>
	public class LinkItemPopupArgs: EventArgs
	{
		public IListView ListView { get; set; }
		/// <summary>
		/// Specifies whether the popup should be opened or closed on selecting an item from the popup list.
		/// </summary>
		public bool IsOpen { get; set; }
    }

	/// <summary>
	/// Represents an event object dedicated for popup changed event on link item.
	/// </summary>
	public class LinkItemTextChangedArgs : EventArgs
    {
        public IListView ListView { get; set; }
        
		/// <summary>
		/// Represents the text, typed by user to customize the popup filter parameter
		/// </summary>
		public string Text { get; set; }
		/// <summary>
		/// Specifies whether enter key was pressed or not
		/// </summary>
		public bool EnterPressed { get; set; }
    }
}
