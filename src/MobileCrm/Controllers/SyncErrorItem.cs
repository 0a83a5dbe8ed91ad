/*
 * Holds one synchronization error as settable properties: the entity's name, id, primary name,
 * operation, exception kind and text. Two read-only display strings are derived from these on each
 * read.
 */
using MobileCrm.Data.Synchronization;
using Renvaren.UI;
using System;

namespace MobileCrm.Controllers
{
    public class SyncErrorItem
    {
        public string EntityLocalizedName
        {
            // A null EntityName yields the literal "<NULL>" instead of a Localization lookup.
            get { return EntityName != null ? Localization.Get(EntityName) : "<NULL>"; }
        }
        
        public string EntityName { get; set; }

        public string PrimaryName { get; set; }

        public Guid Id { get; set; }

        public string Operation { get; set; }

        /// <summary>
        /// Falls back to the Guid string when PrimaryName is null or empty, so the label is never
        /// blank.
        /// </summary>
        public string Label { get { return !string.IsNullOrEmpty(PrimaryName) ? PrimaryName : Id.ToString(); } }

        public ExceptionKind ExceptionKind { get; set; }

        public string ExceptionText { get; set; }
    }
}
