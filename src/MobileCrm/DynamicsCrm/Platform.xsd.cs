namespace MobileCrm.DynamicsCrm {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2006/WebServices")]
    public enum TargetFieldType {
        
        /// <remarks/>
        All,
        
        /// <remarks/>
        ValidForCreate,
        
        /// <remarks/>
        ValidForUpdate,
        
        /// <remarks/>
        ValidForRead,
    }
}
