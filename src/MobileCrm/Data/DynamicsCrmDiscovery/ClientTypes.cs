using System;
using System.Xml.Serialization;

namespace MobileCrm.Data.DynamicsCrmDiscovery;

/// <remarks/>
[Flags]
[XmlTypeAttribute(Namespace = "http://schemas.microsoft.com/crm/2007/CrmDiscoveryService")]
public enum ClientTypes
{
    /// <remarks/>
    OutlookLaptop = 1,

    /// <remarks/>
    OutlookDesktop = 2,

    /// <remarks/>
    DataMigration = 4,

    /// <remarks/>
    OutlookConfiguration = 8,

    /// <remarks/>
    DataMigrationConfiguration = 16,
}
