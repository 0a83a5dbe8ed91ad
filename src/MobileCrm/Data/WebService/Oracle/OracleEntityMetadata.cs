/*
 * Keeps a static catalogue of ApiInfo descriptors, one per supported Oracle service entity, with
 * REST and SOAP names, URLs and namespaces. SOAP parent links are fixed in the initializers. REST
 * parent links are supplied later by name and resolved against the catalogue on first use.
 * OracleEntityMetadata binds a local entity to one descriptor, found by its Oracle name or built
 * for a custom "_c" entity, and to a property map used for key and attribute lookups. Root-path
 * searches walk the parent links upward, and most derived results are cached after the first
 * computation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MobileCrm.Data.WebService.Oracle
{
	/// <summary>
	/// Maps one local entity (RenvarenName) to its Oracle entity (OracleName), its key names, its
	/// property map and the REST/SOAP service description found through Api.
	/// </summary>
	public sealed class OracleEntityMetadata
	{
		/// <summary>
		/// The catalogue instances are static and shared, so the cached path arrays and the REST
		/// parent names set through SetRestParentEntityNames apply to every entity that resolves to
		/// the same instance.
		/// </summary>
		public class ApiInfo
		{
            /// <summary>
            /// A zero-length parent array marks a root entity, because IsSoapRootEntity and
            /// IsRestRootEntity test only for emptiness.
            /// </summary>
            internal static readonly ApiInfo[] Empty = new ApiInfo[0];

			internal static readonly ApiInfo Account = new ApiInfo()
			{
				RestKeyName = "partynumber",
				RestEntityName = "accounts",

				RestServiceUrl = "/crmCommonApi/resources/latest/accounts",

				SoapEntityName = "Account",
				SoapServiceUrl = "/crmCommonSalesParties/AccountService",
				SoapServiceNamespace = "http://xmlns.oracle.com/apps/crmCommon/salesParties/accountService/types/",

				SoapParentEntities = Empty,
			};

			internal static readonly ApiInfo Contact = new ApiInfo()
			{
				RestKeyName = "partynumber",
				RestEntityName = "contacts",

				RestServiceUrl = "/crmCommonApi/resources/latest/contacts",

				SoapEntityName = "Contact",
				SoapServiceUrl = "/crmCommonSalesParties/ContactService",
				SoapServiceNamespace = "http://xmlns.oracle.com/apps/crmCommon/salesParties/contactService/types/",

				SoapParentEntities = Empty,
			};

			/// <summary>
			/// This entity has no SOAP service of its own and is reached under Account or Contact.
			/// Static initializers run in textual order, so both parents must be declared above
			/// this one, or the array would hold nulls.
			/// </summary>
			internal static readonly ApiInfo PrimaryAddress = new ApiInfo()
			{
				RestKeyName = "addressnumber",
				RestEntityName = "PrimaryAddress",

				SoapEntityName = "PrimaryAddress",
				SoapServiceUrl = null,
				SoapServiceNamespace = null,

				SoapParentEntities = new[]{Account, Contact},
			};

			internal static readonly ApiInfo Household = new ApiInfo()
			{
				RestKeyName = "partynumber",
				RestEntityName = "households",

				SoapEntityName = "Household",
				SoapServiceUrl = "/crmCommonSalesParties/HouseholdService",
				SoapServiceNamespace = "http://xmlns.oracle.com/apps/crmCommon/salesParties/householdService/types/",

				SoapParentEntities = Empty,
			};

			internal static readonly ApiInfo Address = new ApiInfo()
			{
				RestKeyName = "addressnumber",
				RestEntityName = "Address",

				SoapEntityName = "Address",
				SoapServiceUrl = "/crmCommonSalesParties/AddressService",
				SoapServiceNamespace = "http://xmlns.oracle.com/apps/crmCommon/salesParties/addressService/types/",

				SoapParentEntities = Empty,
			};

            internal static readonly ApiInfo Lead = new ApiInfo()
            {
                RestKeyName = "leadid",
                RestEntityName = "leads",

                RestServiceUrl = "/salesApi/resources/latest/leads",

                SoapEntityName = "SalesLead",
                SoapServiceUrl = "/mklLeads/SalesLeadService",
                SoapServiceNamespace = "http://xmlns.oracle.com/apps/marketing/leadMgmt/leads/leadService/types/",

                SoapParentEntities = Empty,
            };

            /// <summary>
            /// The REST URL holds a "{LeadId}" placeholder that nothing in this class fills in.
            /// SOAP access goes through Lead as the parent.
            /// </summary>
            internal static readonly ApiInfo SalesLeadProduct = new ApiInfo()
            {
                RestKeyName = "leadproductid",
                RestEntityName = "MklProdAssoc1",

                RestServiceUrl = "salesApi/resources/latest/leads/{LeadId}/child/MklProdAssoc1",

                SoapEntityName = "MklProdAssoc1",
                SoapServiceUrl = null,
                SoapServiceNamespace = null,

                SoapParentEntities = new[] { Lead },
            };

            internal static readonly ApiInfo Opportunity = new ApiInfo()
            {
                RestKeyName = "optynumber",
                RestEntityName = "opportunities",

                RestServiceUrl = "/salesApi/resources/latest/opportunities",

                SoapEntityName = "Opportunity",
                SoapServiceUrl = "/opptyMgmtOpportunities/OpportunityService",
                SoapServiceNamespace = "http://xmlns.oracle.com/apps/sales/opptyMgmt/opportunities/opportunityService/types/",

                SoapParentEntities = Empty,
            };

			internal static readonly ApiInfo Activity = new ApiInfo()
			{
				RestKeyName = "activitynumber",
				RestEntityName = "activities",

				RestServiceUrl = "/salesApi/resources/latest/activities",

				SoapEntityName = "Activity",
				SoapServiceUrl = "/appCmmnCompActivitiesActivityManagement/ActivityService",
				SoapServiceNamespace = "http://xmlns.oracle.com/apps/crmCommon/activities/activityManagementService/types/",

				SoapParentEntities = Empty,
			};

			internal static readonly ApiInfo Resource = new ApiInfo()
			{
				RestKeyName = "partynumber",
				RestEntityName = "resources",

				RestServiceUrl = "/crmCommonApi/resources/latest/resources/",

				SoapEntityName = "Resource",
				SoapServiceUrl = "/foundationResources/ResourceService",
				SoapServiceNamespace = "http://xmlns.oracle.com/apps/cdm/foundation/resources/resourceService/applicationModule/types/",

				SoapParentEntities = Empty,
			};

			/// <summary>
			/// Serves the Api lookup by RestEntityName, the resolution of REST parent names and the
			/// child search. It must come after every instance it lists, since static fields
			/// initialise in textual order. Descriptors made by CreateForCustomCommonEntity are
			/// never added here.
			/// </summary>
			internal static readonly List<ApiInfo> SupportedApis  = new List<ApiInfo>()
			{
				Account, Contact, Address, PrimaryAddress, Household, Lead, Opportunity, Activity, Resource, SalesLeadProduct
			};

            /// <summary>
            /// Returns null unless apiName is exactly "crmCommonApi" or "salesApi". For example,
            /// entity "Visit_c" with "salesApi" gets RestServiceUrl
            /// "/salesApi/resources/latest/Visit_c" and the sales custom-object SOAP service. Each
            /// call creates a new instance.
            /// </summary>
            internal static ApiInfo CreateForCustomCommonEntity(string entityName, string apiName)
            {
                var isCommon = string.Equals(apiName, "crmCommonApi", StringComparison.Ordinal);
                if(!isCommon && !string.Equals(apiName, "salesApi", StringComparison.Ordinal)) return null;

                return new ApiInfo()
                {
                    RestKeyName = "id2",
                    RestEntityName = entityName,

                    RestServiceUrl = (isCommon ? "/crmCommonApi/" : "/salesApi/") + "resources/latest/" + entityName,

                    SoapEntityName = "Entity",
                    SoapServiceUrl = isCommon ? "/foundationCustExtn/CrmCommonReferenceService" : "/opptyMgmtExtensibility/SalesCustomObjectService",
                    SoapServiceNamespace = isCommon ?  "http://xmlns.oracle.com/apps/cdm/foundation/custextn/extnService/types/" : "http://xmlns.oracle.com/apps/sales/custExtn/extnService/types/",

                    SoapParentEntities = Empty,
                };
            }

			public string RestKeyName
			{
				get;
				internal set;
			}

			public string RestEntityName
			{
				get;
				internal set;
			}

			public string RestServiceUrl
			{
				get;
				internal set;
			}

			public string SoapEntityName
			{
				get;
				internal set;
			}

			public string SoapServiceUrl
			{
				get;
				internal set;
			}

			public string SoapServiceNamespace
			{
				get;
				internal set;
			}

			public ApiInfo[] SoapParentEntities
			{
				get;
				internal set;
			}

            public ApiInfo[] RestParentEntities
            {
                get
                {
                    // Resolved once and cached. SetRestParentEntityNames must be called before the
                    // first read, because the names are enumerated here. A name with no matching
                    // catalogue entry is skipped.
                    if (_restParentEntities == null)
                    {
                        var parents = new List<ApiInfo>();
                        foreach (var name in _restParentEntityNames)
                        {
                            parents.AddRange(SupportedApis.Where(x => x.RestEntityName == name));
                        }
                        _restParentEntities = parents.ToArray();
                    }
                    return _restParentEntities;
                }
            }

            public OracleEntityMetadata Entity
            {
                // Looks up the entity through OracleMetadata by this descriptor's REST entity name
                // on every read. Nothing is cached here.
                get { return OracleMetadata.GetEntityByOracleName(RestEntityName); }
            }

            private ApiInfo[][] _soapRootPaths;
            public ApiInfo[][] GetSoapRootPaths()
            {
                // Computed once per descriptor. Because the descriptors are shared, later changes
                // to the parent data are not seen.
                if (_soapRootPaths == null)
                {
                    _soapRootPaths = GetRootPaths(apiInfo => apiInfo.IsSoapRootEntity, apiInfo => apiInfo.SoapParentEntities);
                }

                return _soapRootPaths;
            }

            private ApiInfo[][] _restRootPaths;
            public ApiInfo[][] GetRestRootPaths()
            {
                if (_restRootPaths == null)
                {
                    _restRootPaths = GetRootPaths(apiInfo => apiInfo.IsRestRootEntity, apiInfo => apiInfo.RestParentEntities);
                }

                return _restRootPaths;
            }

            /// <summary>
            /// Returns every chain from a root ancestor down to this descriptor, with the root
            /// first. For example, PrimaryAddress over SOAP gives {{Account, PrimaryAddress},
            /// {Contact, PrimaryAddress}}, while a root gives just {{this}}.
            /// </summary>
            private ApiInfo[][] GetRootPaths(Func<ApiInfo, bool> isRootPredicate, Func<ApiInfo, ApiInfo[]> getParentsFunc)
            {
                if (isRootPredicate(this))
                {
                    return new[]{new[]{this}};
                }

                var paths = new List<ApiInfo[]>();
                var currentPath = new Stack<ApiInfo>();

                currentPath.Push(this);

                IteratePath(currentPath, paths, isRootPredicate, getParentsFunc);

                return paths.ToArray();
            }

            /// <summary>
            /// Depth-first walk over the parent links. Stack.ToArray lists the top first, so each
            /// recorded path starts at the root and ends at the starting descriptor. Every call
            /// pops the entry it was handed, which keeps the stack balanced for the sibling
            /// parents. There is no visited set, so the parent links are expected to be acyclic.
            /// </summary>
            private void IteratePath(Stack<ApiInfo> currentPath, List<ApiInfo[]> foundPaths, Func<ApiInfo, bool> isRootPredicate, Func<ApiInfo, ApiInfo[]> getParentsFunc)
            {
                var current = currentPath.Peek();

                if (isRootPredicate(current))
                {
                    foundPaths.Add(currentPath.ToArray());
                    currentPath.Pop();
                    return;
                }

                foreach (var parent in getParentsFunc(current))
                {
                    currentPath.Push(parent);
                    IteratePath(currentPath, foundPaths, isRootPredicate, getParentsFunc);
                }

                currentPath.Pop();
            }

            private ApiInfo[] _soapChildEntities;
            public ApiInfo[] GetSoapChildEntities()
            {
                if (_soapChildEntities == null)
                {
                    // Matches by reference against the catalogue, so Account yields
                    // {PrimaryAddress} and Lead yields {SalesLeadProduct}. A custom descriptor is
                    // never anyone's parent.
                    _soapChildEntities = SupportedApis.Where(x => x.SoapParentEntities.Contains(this)).ToArray();
                }

                return _soapChildEntities;
            }

            public bool IsSoapRootEntity { get { return !SoapParentEntities.Any(); } }
            public bool IsRestRootEntity { get { return !RestParentEntities.Any(); } }

            public bool IsSoapFetchConfigured
            {
                // False for PrimaryAddress and SalesLeadProduct, whose SOAP URL and namespace are
                // null.
                get { return !string.IsNullOrEmpty(SoapEntityName) && !string.IsNullOrEmpty(SoapServiceUrl) && !string.IsNullOrEmpty(SoapServiceNamespace); }
            }

            private string[] _restParentEntityNames;
            private ApiInfo[] _restParentEntities;

            /// <summary>
            /// Takes effect only before RestParentEntities is first read, since that result is
            /// cached.
            /// </summary>
            public void SetRestParentEntityNames(string[] restParentEntityNames)
            {
                _restParentEntityNames = restParentEntityNames;
            }

            public string MakeEntitySoapServiceUrl(string serviceUrl)
            {
                // No separator is inserted between the two parts. A null SoapServiceUrl leaves the
                // base unchanged.
                return serviceUrl + SoapServiceUrl;
            }
        }

		public MetaEntity RenvarenMetaEntity { get; internal set; }

		/// <summary>
		/// ApiName must be assigned before Api is first read, since the lookup result is cached for
		/// good. The constructor throws when renvarenName has no entry in renvarenMetadata.
		/// </summary>
		public OracleEntityMetadata(Dictionary<string, MetaEntity> renvarenMetadata, string renvarenName, string oracleName, string[] containerEntityNames, string[] renvarenPrimaryKeyNames, string apiName)
		{
            // Api reads OracleName and ApiName, so both must be assigned before the Api property
            // below is touched.
            this.RenvarenName = renvarenName;
            this.OracleName = oracleName;

            this.ApiName = apiName;
            // Api is null for an unknown non-custom name or for a custom entity whose ApiName is
            // not one of the two supported ones. In that case no REST parent names are recorded.
            // The names are set on the shared descriptor even when the check below then throws.
            if (Api != null)
            {
                Api.SetRestParentEntityNames(containerEntityNames);
            }

            this.RenvarenPrimaryKeyNames = renvarenPrimaryKeyNames;

			MetaEntity renvarenMetaEntity;
            if(!renvarenMetadata.TryGetValue(renvarenName, out renvarenMetaEntity))
			{
				throw new InvalidOperationException("Failed to prepare metadata for Oracle entity " + oracleName + ". Metadata entry for matching XRM entity " + renvarenName + " cannot be found.");
			}

			this.RenvarenMetaEntity = renvarenMetaEntity;
		}

		public string RenvarenName { get; internal set; }

		public string OracleName { get; internal set; }

        /// <summary>
        /// Names ending in "_c" skip the catalogue and get a descriptor built from ApiName.
        /// </summary>
        public bool IsCustomEntity { get { return OracleName.EndsWith("_c"); } }

        public string ApiName { get; internal set; }

        public string[] RenvarenPrimaryKeyNames { get; internal set; }

        private string[] _oracleKeys;
        /// <summary>
        /// Computed once and cached; it throws if any local key has no mapped property. The result
        /// keeps the same order as RenvarenPrimaryKeyNames.
        /// </summary>
        public string[] GetOraclePrimaryKeyNames()
        {
            // PropertyMap must already be assigned, because each key is looked up in it. For
            // example, keys {"a","b"} mapped to Oracle names X and Y give {"X","Y"}.
            if (_oracleKeys == null)
            {
                var renvarenKeys = RenvarenPrimaryKeyNames;
                var oraKeys = new string[renvarenKeys.Length];
                for (int i = 0; i < renvarenKeys.Length; i++)
                {
                    var renvarenPk = renvarenKeys[i];
                    var pkMeta = GetAttributeByRenvarenName(renvarenPk);

                    if (pkMeta == null)
                    {
                        throw new InvalidOperationException("Cannot find matchin Oracle attribute for Renvaren primary key attribute " + renvarenPk);
                    }

                    oraKeys[i] = pkMeta.OracleName;
                }

                _oracleKeys = oraKeys;
            }

            return _oracleKeys;
        }

        private ApiInfo _Api;
        private bool _apiLookupDone;
        /// <summary>
        /// The separate done flag caches a null result too, so a failed lookup is not repeated.
        /// SingleOrDefault throws if two catalogue entries share a RestEntityName.
        /// </summary>
        public ApiInfo Api
        {
            get
            {
                if (!_apiLookupDone)
                {
                    if (IsCustomEntity)
                    {
                        _Api = ApiInfo.CreateForCustomCommonEntity(OracleName, ApiName);
                    }
                    else
                    {
                        _Api = ApiInfo.SupportedApis.SingleOrDefault(e => e.RestEntityName == OracleName);
                    }
                    _apiLookupDone = true;
                }

                return _Api;
            }
        }

		public OraclePropertyMetadata[] PropertyMap
		{
			get;
            internal set;
		}

		/// <summary>
		/// Case-sensitive ordinal match that returns the first entry found, or null when none
		/// matches.
		/// </summary>
		public OraclePropertyMetadata GetAttributeByRenvarenName(string renvarenAttributeName)
		{
			return this.PropertyMap.FirstOrDefault(x => string.CompareOrdinal(x.RenvarenName, renvarenAttributeName) == 0);
		}

        public OraclePropertyMetadata GetAttributeByOracleName(string oracleAttributeName)
        {
            return this.PropertyMap.FirstOrDefault(x => string.CompareOrdinal(x.OracleName, oracleAttributeName) == 0);
        }

        public bool CanExecuteSoapFetch
        {
            get
            {
                // True when any SOAP root path begins with a root that has a full SOAP
                // configuration. PrimaryAddress qualifies through Account even though its own SOAP
                // URL is null.
                if (Api != null)
                {
                    return Api.GetSoapRootPaths().Any(apiInfos => apiInfos != null && apiInfos.Any() && apiInfos[0].IsSoapFetchConfigured);
                }

                return false;
            }
        }

        public override string ToString()
        {
            // Gives "RenvarenName;OracleName", for example "account;accounts".
            return RenvarenName + ";" + OracleName; 
        }
	}
}
