namespace MobileCrm.DynamicsCrm {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/WebServices")]
    public enum OrderCloseState {
        
        /// <remarks/>
        Open,
        
        /// <remarks/>
        Completed,
        
        /// <remarks/>
        Canceled,
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/WebServices")]
    public enum QuoteCloseState {
        
        /// <remarks/>
        Open,
        
        /// <remarks/>
        Completed,
        
        /// <remarks/>
        Canceled,
    }
}
