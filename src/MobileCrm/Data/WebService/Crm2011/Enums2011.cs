using System;
using System.Xml.Serialization;

namespace MobileCrm.Data.WebService.Crm2011
{
    /// <summary>
    /// Flags; combine members to ask for more metadata at once. All (15) is the same as Entity,
    /// Attributes, Privileges and Relationships ORed together (1|2|4|8).
    /// </summary>
    [Flags]
    public enum EntityFilters
    {
        //
        // Summary:
        //     Include only the standard entity properties.
        Entity = 1,
        //
        // Summary:
        //     Includes the attributes of an entity.
        Attributes = 2,
        //
        // Summary:
        //     Includes the entity privileges.
        Privileges = 4,
        //
        // Summary:
        //     Includes the entity relationships.
        Relationships = 8,
        //
        // Summary:
        //     Includes entity properties, attributes, privileges, relationships, and labels.
        All = 15,
    }

    /// <summary>
    /// Determines which fields to return for a specific entity.
    /// </summary>
    public enum TargetFieldType
    {
        /// <summary>
        /// Validity as target for creation and update for calling identity are indicated by separate flag properties.
        /// If combined validity is needed then return true if both CanCreate and CanUpdate are true.
        /// </summary>
        All,

        /// <summary>
        /// Returns true if the calling identity is allowed to create it.
        /// </summary>
        ValidForCreate,

        /// <summary>
        /// Returns true if the calling identity is allowed to update it.
        /// </summary>
        ValidForUpdate,

        /// <summary>
        /// Returns true if the calling identity is allowed to read it.
        /// </summary>
        ValidForRead,
    }
}
