using System;

namespace MobileCrm.Data
{
	/// <summary>
	/// Event arguments used for EditablePerspective.ModifyInstance events. 
	/// This enables events to be raised even for non-updateable dynamic entities 
	/// which are not derived from DynamicEntity.
	/// </summary>
	public class EntityModifiedEventArgs : EventArgs 
	{
        /// <summary>
        /// Allows operation to be cancelled
        /// </summary>
        public bool Handled { get; set; }

		/// <summary>
		/// Name of the modified record's entity
		/// </summary>
		public string EntityName {
            // Left unset by the class itself; whoever raises the event fills it in.
            get;
            set;
		}
		/// <summary>
		/// Type of modification that was made on the entity
		/// </summary>
		public EntityOperation Operation {
            // Handlers can read this to tell create, update and delete apart.
            get;
            set;
		}
		/// <summary>
		/// Reference to the entity or not-null DynamicEntity updateable instance
		/// </summary>
		public IReference Entity {
            // May be a plain reference rather than a DynamicEntity, so handlers should not assume
            // the richer type.
            get;
            set;
		}
	}
}
