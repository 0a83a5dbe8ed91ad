using System;


using MobileCrm.Data;

namespace MobileCrm.UI
{
    /// <summary>
    /// Represents a simple implementation of a link item delegate which is based on delegates supposed to be initialized in client code.
    /// This type should be used when client code dont want to create own implementation of <see cref="IDetailViewItemDelegate"/>, but do not need the functionality provided by <see cref="ItemReferenceLink"/>.
    /// </summary>
    public class SimpleLinkItemHandler : Renvaren.UI.IDetailViewItemDelegate
    {
        /// <summary>
        /// A delegate called by the <see cref="OnClick"/> method
        /// </summary>
        public Action<object, bool> ClickCallback;

        /// <summary>
        /// Implements <see cref="Renvaren.UI.IDetailViewItemDelegate.OnClick"/> method.
        /// Initiates calling of provided click callback delegate
        /// </summary>
        public void OnClick(object value, bool textClick)
        {
            // ClickCallback must be assigned before the first click, because it is invoked without
            // a null check.
            ClickCallback(value, textClick);
        }

        /// <summary>
        /// Implements a simple <see cref="Renvaren.UI.IDetailViewItemDelegate.FormatValue"/> method.
        /// Returns the value if it is a string.
		/// </summary>
		public string FormatValue(object value)
		{
			// Non-string values, including null, give null instead of their ToString text.
			return value as string;
		}
    }
}
