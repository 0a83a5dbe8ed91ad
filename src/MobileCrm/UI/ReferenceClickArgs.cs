using MobileCrm.Data;
using Renvaren.UI;

namespace MobileCrm.UI
{
    /// <summary>
    /// Event arguments type for click event of the <see cref="ItemReferenceLink"/> object
    /// </summary>
    public class ReferenceClickArgs : System.ComponentModel.CancelEventArgs
    {
        /// <summary>
        /// Creates a new instance over given properties
        /// </summary>
        /// <param name="link"><see cref="Link"/></param>
        /// <param name="target"><see cref="Target"/></param>
        public ReferenceClickArgs(IDetailItemLink link, IReference target)
        {
            Link = link;
            Target = target;
        }

        /// <summary>
        /// Associated <see cref="IDetailItemLink"/> item
        /// </summary>
        public IDetailItemLink Link
        {
            get;
            private set;
        }

        /// <summary>
        /// The clicked reference of the <see cref="Link"/>
        /// </summary>
        public IReference Target
        {
            get;
            private set;
        }
    }
}
