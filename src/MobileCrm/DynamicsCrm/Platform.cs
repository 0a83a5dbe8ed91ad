namespace MobileCrm.DynamicsCrm {
    using System.Xml.Serialization;

    /// <summary>
    /// Remarks:
    ///     This enumeration supports privileged action of the User. Do you want the User to
    ///     have no more access, user-level access, organization-level access, or global-level
    ///     access?
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2006/CoreTypes")]
    public enum PrivilegeDepth {
        
        /// <remarks/>
        Basic,
        
        /// <remarks/>
        Local,
        
        /// <remarks/>
        Deep,
        
        /// <remarks/>
        Global,
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2006/CoreTypes")]
    public enum SecurityPrincipalType {
        
        /// <remarks/>
        User,
        
        /// <remarks/>
        Team,
    }
    
    /// <remarks/>
    [System.FlagsAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/WebServices")]
    public enum MetadataItems {
        
        /// <remarks/>
        EntitiesOnly = 1,
        
        /// <remarks/>
        IncludeAttributes = 2,
        
        /// <remarks/>
        IncludePrivileges = 4,
        
        /// <remarks/>
        IncludeRelationships = 8,
    }
}
