// The enums and constants below stand once in Renvaren.Common (001); code of the MobileCrm.Data namespaces
// names them without that namespace.
global using CrmType = Renvaren.Common.CrmType;
global using CrmDisplayFormat = Renvaren.Common.CrmDisplayFormat;
global using CrmLevel = Renvaren.Common.CrmLevel;
global using CrmServiceVersion = Renvaren.Common.CrmServiceVersion;
global using ServerVersionInfo = Renvaren.Common.ServerVersionInfo;
global using EntityAttributes = Renvaren.Common.EntityAttributes;
