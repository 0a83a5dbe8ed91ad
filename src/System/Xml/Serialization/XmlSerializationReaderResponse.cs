/*
 * Reads a response document into Response objects by walking an XML reader by hand. Read_Response
 * checks the root element and passes it to Read52_Response, which picks a concrete reader from the
 * type name reported by GetXsiType. Each ReadN method then builds one object, fills it from its
 * attributes and child elements, and calls other ReadN methods for nested values such as business
 * entities, properties and typed values. Names are compared by reference against string fields
 * that InitIDs fills from the reader's name table, so InitIDs must run on the same reader before
 * any Read method. Unexpected attributes, elements and text go to UnknownNode and reading goes on,
 * while a wrong type name, an unknown enum text or an abstract type with no usable type name
 * throws.
 */
namespace System.Xml.Serialization {
    using System.Xml;
    using System.Xml.Serialization;
    using System;
    
    
    /// <remarks/>
    public class XmlSerializationReaderResponse : System.Xml.Serialization.XmlSerializationReader1 {
        
        /// <summary>
        /// Each idNN field holds the name-table copy of one element, attribute, type or namespace
        /// name, assigned in InitIDs. The Read methods compare reader names with these through
        /// ReferenceEquals, which only holds because both strings come from the same name table, so
        /// the fields must be set before any Read method runs.
        /// </summary>
        private string id40_effort;
        
        /// <summary>
        /// Namespace atom that goes with the Response subclasses and their children, including the
        /// WhoAmIResponse ids and every activityparty child; a local name only matches when its
        /// namespace is this same atom.
        /// </summary>
        private string id3_Item;
        
        private string id14_RetrieveUserPrivilegesResponse;
        
        private string id22_OrganizationId;
        
        private string id59_Key;
        
        private string id75_PicklistProperty;
        
        private string id5_CloseQuoteResponse;
        
        private string id71_EntityNameReferenceProperty;
        
        private string id39_donotpostalmail;
        
        private string id18_Depth;
        
        private string id53_type;
        
        private string id28_Version;
        
        private string id80_Value;
        
        private string id60_Name;
        
        private string id79_StringProperty;
        
        private string id21_BusinessUnitId;
        
        private string id55_Picklist;
        
        private string id78_CrmMoneyProperty;
        
        private string id86_CrmNumber;
        
        private string id83_Owner;
        
        private string id29_BusinessEntities;
        
        private string id26_MoreRecords;
        
        private string id43_partyid;
        
        private string id52_name;
        
        private string id38_donotphone;
        
        private string id77_StatusProperty;
        
        private string id84_EntityNameReference;
        
        private string id6_DeleteResponse;
        
        private string id72_KeyProperty;
        
        private string id56_CrmFloat;
        
        private string id19_PrivilegeId;
        
        private string id32_activityparty;
        
        private string id25_EntityName;
        
        private string id54_dsc;
        
        /// <summary>
        /// Namespace atom that goes with BusinessEntityCollection, DynamicEntity, Property and the
        /// typed value classes; it is a separate atom from id3_Item, so the same local name under
        /// the other namespace does not match.
        /// </summary>
        private string id24_Item;
        
        private string id68_CrmNumberProperty;
        
        private string id49_date;
        
        private string id58_CrmBoolean;
        
        private string id67_UniqueIdentifierProperty;
        
        private string id74_OwnerProperty;
        
        private string id23_BusinessEntityCollection;
        
        private string id31_DynamicEntity;
        
        private string id15_RolePrivileges;
        
        private string id81_CrmMoney;
        
        private string id82_Status;
        
        private string id45_scheduledend;
        
        private string id30_BusinessEntity;
        
        private string id36_donotemail;
        
        private string id70_DynamicEntityArrayProperty;
        
        private string id33_activityid;
        
        private string id66_CrmDateTimeProperty;
        
        private string id50_time;
        
        private string id51_Lookup;
        
        private string id11_WinOpportunityResponse;
        
        private string id16_RolePrivilege;
        
        private string id76_StateProperty;
        
        private string id7_WinQuoteResponse;
        
        private string id37_donotfax;
        
        private string id65_CrmBooleanProperty;
        
        private string id61_Properties;
        
        private string id57_formattedvalue;
        
        private string id9_SetStateDynamicEntityResponse;
        
        private string id42_participationtypemask;
        
        private string id41_exchangeentryid;
        
        private string id46_scheduledstart;
        
        /// <summary>
        /// Namespace atom used only by Read3_RolePrivilege, for its own type check and for its
        /// Depth and PrivilegeId children; the RolePrivileges wrapper and the RolePrivilege element
        /// tag are matched under id3_Item instead.
        /// </summary>
        private string id17_Item;
        
        private string id63_CrmFloatProperty;
        
        private string id85_Customer;
        
        private string id47_CrmDateTime;
        
        private string id44_resourcespecid;
        
        private string id35_addressused;
        
        private string id69_CustomerProperty;
        
        private string id87_UniqueIdentifier;
        
        private string id88_CrmDecimal;
        
        private string id62_Property;
        
        private string id20_UserId;
        
        private string id13_LoseOpportunityResponse;
        
        private string id64_CrmDecimalProperty;
        
        private string id1_Response;
        
        private string id27_PagingCookie;
        
        private string id8_RetrieveMultipleResponse;
        
        private string id10_WhoAmIResponse;
        
        private string id48_IsNull;
        
        /// <summary>
        /// Namespace atom that every attribute test in this class pairs with its local name
        /// (IsNull, name, type, dsc, Name, EntityName and so on); an attribute in any other
        /// namespace fails these tests and goes to UnknownNode.
        /// </summary>
        private string id2_Item;
        
        private string id12_FulfillSalesOrderResponse;
        
        private string id73_LookupProperty;
        
        private string id34_activitypartyid;
        
        private string id4_CancelSalesOrderResponse;
        
        /// <summary>
        /// Shares its number with id75_PicklistProperty but is a separate field holding a different
        /// name; the id76, id77 and id78 fields below also share numbers with property-type fields,
        /// so refer to these fields by their full names.
        /// </summary>
        private string id75_InitializeFromResponse;
        
        private string id76_Entity;
        
        private string id77_ConvertQuoteToSalesOrderResponse;
        
        private string id78_CreateResponse;
        
        /// <summary>
        /// Public entry point. It accepts only a Response element in the id3_Item namespace as the
        /// first content node and returns whatever Read52_Response builds for it, typed as object.
        /// Any other element throws the unknown-node exception. A position that is not an element,
        /// such as the end of the input, is passed to UnknownNode and the method returns null.
        /// </summary>
        public object Read_Response() {
            object o = null;
            // MoveToContent steps over whitespace, comments and processing instructions, so the
            // NodeType test below sees the first real node and not the whitespace before the root.
            Reader.MoveToContent();
            if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                // The local name and the namespace must both be the atoms from InitIDs. For
                // example, a root named Response in the id24_Item namespace fails this test and
                // throws.
                if (((object.ReferenceEquals(Reader.LocalName, id1_Response) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id3_Item)))) {
                    // Both flags are true: the root may be nil, and its type name is read so that
                    // a concrete subclass can be chosen, because Read52_Response cannot build a
                    // plain Response.
                    o = Read52_Response(true, true);
                }
                else {
                    // An element with the wrong name stops the read at once instead of being
                    // skipped, because there is no object to report it against.
                    throw CreateUnknownNodeException();
                }
            }
            else {
                // Reached when the reader is not on an element, for example on an end tag or at
                // the end of the input; o stays null and the method returns null.
                UnknownNode(null, @":Response");
            }
            return ((object)(o));
        }
        
        /// <summary>
        /// Dispatcher for the abstract Response type. It reads the type name when checkType is set
        /// and the nil marker when isNullable is set, then hands the element to the matching
        /// subclass reader with checkType false, because the type has already been checked here.
        /// For example, a type name of WinQuoteResponse in id3_Item goes to
        /// Read48_WinQuoteResponse. A subclass is chosen only when both the local name and the
        /// namespace match.
        /// </summary>
        private MobileCrm.DynamicsCrm.Response Read52_Response(bool isNullable, bool checkType) {
            // The type name is looked up only when checkType is true; otherwise xsiType stays null
            // and the element can only end as null or as the abstract-type exception below.
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                // The nil test runs before any subclass is chosen, but its result only decides the
                // outcome when no subclass is chosen and control reaches the null check below.
                isNull = ReadNull();
            }
            // Entered only when a type name is present and is not Response itself. A missing type
            // name, or one naming Response, skips the whole block and ends in the nil check or the
            // exception.
            if ((checkType 
                        && (((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id1_Response) 
                                    && object.ReferenceEquals(xsiType.Namespace, id3_Item)) == false))))) {
                // Each test compares a different local name, so the order of the tests does not
                // change which reader is picked; a new subclass needs a test like these and an
                // atom added in InitIDs.
                if (((object.ReferenceEquals(xsiType.Name, id4_CancelSalesOrderResponse) 
                            && object.ReferenceEquals(xsiType.Namespace, id3_Item)))) {
                    // isNullable is passed on, so the subclass reader also runs its own nil test
                    // before building the object.
                    return Read51_CancelSalesOrderResponse(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id5_CloseQuoteResponse) 
                            && object.ReferenceEquals(xsiType.Namespace, id3_Item)))) {
                    return Read50_CloseQuoteResponse(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id6_DeleteResponse) 
                            && object.ReferenceEquals(xsiType.Namespace, id3_Item)))) {
                    return Read49_DeleteResponse(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id7_WinQuoteResponse) 
                            && object.ReferenceEquals(xsiType.Namespace, id3_Item)))) {
                    return Read48_WinQuoteResponse(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id8_RetrieveMultipleResponse) 
                            && object.ReferenceEquals(xsiType.Namespace, id3_Item)))) {
                    return Read47_RetrieveMultipleResponse(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id9_SetStateDynamicEntityResponse) 
                            && object.ReferenceEquals(xsiType.Namespace, id3_Item)))) {
                    // SetStateDynamicEntityResponse and the other empty response classes still get
                    // a reader of their own, so their type name decides the class of the returned
                    // object.
                    return Read9_SetStateDynamicEntityResponse(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id10_WhoAmIResponse) 
                            && object.ReferenceEquals(xsiType.Namespace, id3_Item)))) {
                    return Read8_WhoAmIResponse(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id11_WinOpportunityResponse) 
                            && object.ReferenceEquals(xsiType.Namespace, id3_Item)))) {
                    return Read7_WinOpportunityResponse(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id12_FulfillSalesOrderResponse) 
                            && object.ReferenceEquals(xsiType.Namespace, id3_Item)))) {
                    return Read6_FulfillSalesOrderResponse(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id13_LoseOpportunityResponse) 
                            && object.ReferenceEquals(xsiType.Namespace, id3_Item)))) {
                    return Read5_LoseOpportunityResponse(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id14_RetrieveUserPrivilegesResponse) 
                            && object.ReferenceEquals(xsiType.Namespace, id3_Item)))) {
                    return Read4_RetrieveUserPrivilegesResponse(isNullable, false);
                }
                // InitializeFromResponse, ConvertQuoteToSalesOrderResponse and CreateResponse are
                // matched like the others, but their readers are laid out differently from the
                // rest of the list.
                if (((object.ReferenceEquals(xsiType.Name, id75_InitializeFromResponse) 
                            && object.ReferenceEquals(xsiType.Namespace, id3_Item)))) {
                    return Read75_InitializeFromResponse(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id77_ConvertQuoteToSalesOrderResponse) 
                            && object.ReferenceEquals(xsiType.Namespace, id3_Item)))) {
                    return Read77_ConvertQuoteToSalesOrderResponse(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id78_CreateResponse) 
                            && object.ReferenceEquals(xsiType.Namespace, id3_Item)))) {
                    // Read78_CreateResponse ignores both flags it receives, so a nil marker on a
                    // CreateResponse has no effect there.
                    return Read78_CreateResponse(isNullable, false);
                }
                // No listed subclass matched: the whole element and everything inside it is
                // skipped and the caller gets null. Read45_BusinessEntity and Read43_Property
                // throw in the same situation.
                Reader.Skip();
                return null;
            }
            // A nil Response with no usable subclass type comes back as null without an exception.
            if (isNull) return null;
            // An element that is neither nil nor typed as a listed subclass ends here, because the
            // abstract Response type cannot be built; the exception names the abstract type and
            // its namespace.
            throw CreateAbstractTypeException(@"Response", @"http://schemas.microsoft.com/crm/2007/WebServices");
        }
        
        /// <summary>
        /// Builds a RetrieveUserPrivilegesResponse. Its only recognised child is the RolePrivileges
        /// wrapper, whose RolePrivilege children are read by Read3_RolePrivilege into a growing
        /// array. When the wrapper closes, the array is trimmed and stored on RolePrivileges.
        /// Without a wrapper, or with a nil one, the property keeps its default. Any other
        /// attribute or child goes to UnknownNode.
        /// </summary>
        private MobileCrm.DynamicsCrm.RetrieveUserPrivilegesResponse Read4_RetrieveUserPrivilegesResponse(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            // Type check for a concrete class: a type name that is present but differs from this
            // class in name or namespace throws at once, while a missing type name is accepted as
            // this class.
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id14_RetrieveUserPrivilegesResponse) 
                                    && object.ReferenceEquals(xsiType.Namespace, id3_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            // A nil element returns null before any object is created, so its attributes and
            // children are never examined.
            if (isNull) return null;
            MobileCrm.DynamicsCrm.RetrieveUserPrivilegesResponse o = new MobileCrm.DynamicsCrm.RetrieveUserPrivilegesResponse();
            // Walks every attribute. Namespace declarations are allowed anywhere and are passed
            // over; any other attribute is reported against the new object, because this type
            // defines no attributes.
            while (Reader.MoveToNextAttribute()) {
                if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o);
                }
            }
            // Moves the reader from the last attribute back to the element node, which both
            // IsEmptyElement and ReadStartElement require.
            Reader.MoveToElement();
            // A self-closing element has no end tag, so Skip consumes it in one step and the empty
            // object is returned; the ReadStartElement and ReadEndElement pair below would look
            // for an end tag that is not there.
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            // The loop counter and the ReaderCount value taken before the loop are passed by ref
            // to CheckReaderCount on every pass, so the base class can compare how far the reader
            // has moved against this starting point.
            int whileIterations2 = 0;
            int readerCount2 = ReaderCount;
            // Runs over the children until this element's end tag, or NodeType None at the end of
            // the input. Every branch moves the reader forward, either by reading an element or
            // through UnknownNode, so the loop does not stall on one node.
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    if (((object.ReferenceEquals(Reader.LocalName, id15_RolePrivileges) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id3_Item)))) {
                        // The nil test applies to the wrapper itself: when ReadNull reports it as
                        // nil, RolePrivileges is not assigned at all, not even an empty array.
                        if (!ReadNull()) {
                            // a_3 starts as null and ca_3 counts the items stored so far. With
                            // three RolePrivilege children, ca_3 ends at 3 and indexes 0, 1 and 2
                            // are filled.
                            MobileCrm.DynamicsCrm.RolePrivilege[] a_3 = null;
                            int ca_3 = 0;
                            // A self-closing wrapper holds no items but still reaches the
                            // ShrinkArray call below, with a null array and a count of zero.
                            if (Reader.IsEmptyElement) {
                                Reader.Skip();
                            }
                            else {
                                Reader.ReadStartElement();
                                Reader.MoveToContent();
                                int whileIterations5 = 0;
                                int readerCount5 = ReaderCount;
                                while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                                    if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                                        // Inside the wrapper only RolePrivilege in id3_Item counts
                                        // as an item; the same local name in id17_Item is
                                        // reported, even though the item's own children use
                                        // id17_Item.
                                        if (((object.ReferenceEquals(Reader.LocalName, id16_RolePrivilege) 
                                                    && object.ReferenceEquals(Reader.NamespaceURI, id3_Item)))) {
                                            // EnsureArrayIndex must return an array long enough
                                            // for index ca_3, because the next line stores at that
                                            // index and then raises the count.
                                            a_3 = ((MobileCrm.DynamicsCrm.RolePrivilege[])(EnsureArrayIndex(a_3, ca_3, typeof(MobileCrm.DynamicsCrm.RolePrivilege))));
                                            // Items are read with both nil and type checks on, so
                                            // a nil RolePrivilege is stored as a null entry and
                                            // still counts toward ca_3.
                                            a_3[ca_3++] = Read3_RolePrivilege(true, true);
                                        }
                                        else {
                                            // A stray child of the wrapper is reported with null
                                            // as its owner, because the array under construction
                                            // is not an object that UnknownNode can be given.
                                            UnknownNode(null, @"http://schemas.microsoft.com/crm/2007/WebServices:RolePrivilege");
                                        }
                                    }
                                    else {
                                        UnknownNode(null, @"http://schemas.microsoft.com/crm/2007/WebServices:RolePrivilege");
                                    }
                                    Reader.MoveToContent();
                                    CheckReaderCount(ref whileIterations5, ref readerCount5);
                                }
                                // Consumes the wrapper's end tag, so the outer loop resumes at the
                                // next child of the response.
                                ReadEndElement();
                            }
                            // ShrinkArray is given the count actually read, so spare slots left by
                            // EnsureArrayIndex do not reach the property. A second RolePrivileges
                            // wrapper builds a new array here and replaces the first.
                            o.RolePrivileges = ((MobileCrm.DynamicsCrm.RolePrivilege[])(ShrinkArray(a_3, ca_3, typeof(MobileCrm.DynamicsCrm.RolePrivilege), false)));
                        }
                    }
                    else {
                        // Children other than RolePrivileges in id3_Item are reported against the
                        // response with the one expected name; the non-element branch below uses
                        // the same text.
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2007/WebServices:RolePrivileges");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2007/WebServices:RolePrivileges");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations2, ref readerCount2);
            }
            // Consumes the response's own end tag, leaving the reader after the element for
            // whoever called Read52_Response.
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Builds one RolePrivilege from two children in the id17_Item namespace: Depth, whose text
        /// Read2_PrivilegeDepth maps to the enum, and PrivilegeId, parsed as a Guid. Both children
        /// may come in either order, and each is taken only once. A type name, if given, must be
        /// RolePrivilege in id17_Item, not id3_Item, or the read throws.
        /// </summary>
        private MobileCrm.DynamicsCrm.RolePrivilege Read3_RolePrivilege(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id16_RolePrivilege) 
                                    && object.ReferenceEquals(xsiType.Namespace, id17_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.RolePrivilege o = new MobileCrm.DynamicsCrm.RolePrivilege();
            // Index 0 marks Depth and index 1 marks PrivilegeId. Each flag is set after its child
            // is read and is tested before a child with the same name is accepted.
            bool[] paramsRead3 = new bool[2];
            while (Reader.MoveToNextAttribute()) {
                if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o);
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations3 = 0;
            int readerCount3 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    // The flag is tested first, so a second Depth fails this branch and reaches
                    // UnknownNode instead of overwriting the value already read.
                    if (((paramsRead3[0] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id18_Depth) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id17_Item)))) {
                        // ReadElementString returns the element's text and moves past its end tag.
                        // Text Global becomes PrivilegeDepth.Global, and text outside the four
                        // names throws from Read2_PrivilegeDepth, ending the whole read.
                        o.Depth = Read2_PrivilegeDepth(Reader.ReadElementString());
                        paramsRead3[0] = true;
                    }
                    else if (((paramsRead3[1] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id19_PrivilegeId) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id17_Item)))) {
                        // XmlConvert.ToGuid throws a FormatException when the text is not a Guid,
                        // so one bad PrivilegeId fails the whole response rather than only this
                        // privilege.
                        o.PrivilegeId = System.Xml.XmlConvert.ToGuid(Reader.ReadElementString());
                        paramsRead3[1] = true;
                    }
                    else {
                        // The second argument lists the two expected children for the report; the
                        // same list is given whether the unexpected node is an element or not.
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/CoreTypes:Depth, http://schemas.microsoft.com/crm/2006/CoreTypes:PrivilegeId");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/CoreTypes:Depth, http://schemas.microsoft.com/crm/2006/CoreTypes:PrivilegeId");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations3, ref readerCount3);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Maps the text of a Depth element to PrivilegeDepth. The match is exact and
        /// case-sensitive: Local gives PrivilegeDepth.Local, while local, or Local with spaces
        /// around it, reaches the default branch. It never touches the reader, so the caller must
        /// have read the text already.
        /// </summary>
        private MobileCrm.DynamicsCrm.PrivilegeDepth Read2_PrivilegeDepth(string s) {
            switch (s) {
                case @"Basic":
                    return MobileCrm.DynamicsCrm.PrivilegeDepth.Basic;
                case @"Local":
                    return MobileCrm.DynamicsCrm.PrivilegeDepth.Local;
                case @"Deep":
                    return MobileCrm.DynamicsCrm.PrivilegeDepth.Deep;
                case @"Global":
                    return MobileCrm.DynamicsCrm.PrivilegeDepth.Global;
                default:
                    // Unknown text is an error, not a default value; the exception carries the
                    // text and the enum type, and nothing in this class catches it.
                    throw CreateUnknownConstantException(s, typeof(MobileCrm.DynamicsCrm.PrivilegeDepth));
            }
        }
        
        /// <summary>
        /// Reads LoseOpportunityResponse, which has no members to fill. After the type and nil
        /// checks it creates the object, reports every attribute that is not a namespace
        /// declaration and every child node to UnknownNode, and then consumes the end tag. The
        /// result is a new instance whatever the element held, unless the element was nil.
        /// </summary>
        private MobileCrm.DynamicsCrm.LoseOpportunityResponse Read5_LoseOpportunityResponse(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id13_LoseOpportunityResponse) 
                                    && object.ReferenceEquals(xsiType.Namespace, id3_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            // The object is created only after the nil test, so a nil LoseOpportunityResponse
            // gives null, not an empty instance.
            if (isNull) return null;
            MobileCrm.DynamicsCrm.LoseOpportunityResponse o = new MobileCrm.DynamicsCrm.LoseOpportunityResponse();
            while (Reader.MoveToNextAttribute()) {
                if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o);
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations4 = 0;
            int readerCount4 = ReaderCount;
            // This loop only drains content: each child, whether element or text, is handed to
            // UnknownNode, which must move the reader past it for the loop to advance.
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    // Both branches make the same call with the same argument, because this class
                    // expects no child at all.
                    UnknownNode((object)o, "");
                }
                else {
                    UnknownNode((object)o, "");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations4, ref readerCount4);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads FulfillSalesOrderResponse, another response with no members read here. The method
        /// checks the type name, honours nil, reports stray attributes, and drains any content
        /// through UnknownNode before reading the end tag, so the caller is left after the element.
        /// </summary>
        private MobileCrm.DynamicsCrm.FulfillSalesOrderResponse Read6_FulfillSalesOrderResponse(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id12_FulfillSalesOrderResponse) 
                                    && object.ReferenceEquals(xsiType.Namespace, id3_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            // A nil element ends here with null; a non-nil one always becomes an instance, even
            // when it carries unexpected content.
            if (isNull) return null;
            MobileCrm.DynamicsCrm.FulfillSalesOrderResponse o = new MobileCrm.DynamicsCrm.FulfillSalesOrderResponse();
            while (Reader.MoveToNextAttribute()) {
                if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o);
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations5 = 0;
            // The ReaderCount value taken here is what CheckReaderCount compares the reader
            // against on each pass of the drain loop.
            int readerCount5 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    UnknownNode((object)o, "");
                }
                else {
                    UnknownNode((object)o, "");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations5, ref readerCount5);
            }
            // Reading the end tag here leaves the reader on the next sibling, which
            // Read52_Response's caller relies on.
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads WinOpportunityResponse, which has no fields filled from XML. A matching or missing
        /// type name is accepted and any other throws. A nil element gives null. Otherwise the
        /// result is an empty instance, and anything inside the element is reported and skipped.
        /// </summary>
        private MobileCrm.DynamicsCrm.WinOpportunityResponse Read7_WinOpportunityResponse(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id11_WinOpportunityResponse) 
                                    && object.ReferenceEquals(xsiType.Namespace, id3_Item)) == false)))) {
                // Only a type name that is present and names a different class throws; this method
                // never dispatches further, because no subclass is handled here.
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.WinOpportunityResponse o = new MobileCrm.DynamicsCrm.WinOpportunityResponse();
            while (Reader.MoveToNextAttribute()) {
                if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o);
                }
            }
            Reader.MoveToElement();
            // For a self-closing WinOpportunityResponse this is the only exit that does not call
            // ReadEndElement; Skip already moved past the element.
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations6 = 0;
            int readerCount6 = ReaderCount;
            // The loop reads no values, so whatever the server puts inside this element is lost
            // apart from the UnknownNode reports.
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    UnknownNode((object)o, "");
                }
                else {
                    UnknownNode((object)o, "");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations6, ref readerCount6);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads WhoAmIResponse from three Guid children in id3_Item: UserId, BusinessUnitId and
        /// OrganizationId. Each is accepted once, in any order, through its paramsRead4 flag. A
        /// missing child leaves that property at its default; a repeated one is reported, and the
        /// first value stays.
        /// </summary>
        private MobileCrm.DynamicsCrm.WhoAmIResponse Read8_WhoAmIResponse(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id10_WhoAmIResponse) 
                                    && object.ReferenceEquals(xsiType.Namespace, id3_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.WhoAmIResponse o = new MobileCrm.DynamicsCrm.WhoAmIResponse();
            // Indexes 0, 1 and 2 mark UserId, BusinessUnitId and OrganizationId, in the same order
            // as the branches below.
            bool[] paramsRead4 = new bool[3];
            while (Reader.MoveToNextAttribute()) {
                if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o);
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations7 = 0;
            int readerCount7 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    // Names must match in id3_Item; a UserId child in the id24_Item namespace
                    // fails every branch and is reported.
                    if (((paramsRead4[0] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id20_UserId) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id3_Item)))) {
                        // The text becomes a Guid through XmlConvert.ToGuid, which throws when the
                        // text is not in Guid form; the exception leaves the object incomplete and
                        // ends the read.
                        o.UserId = System.Xml.XmlConvert.ToGuid(Reader.ReadElementString());
                        paramsRead4[0] = true;
                    }
                    else if (((paramsRead4[1] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id21_BusinessUnitId) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id3_Item)))) {
                        // BusinessUnitId is read exactly like UserId, with its own flag at index
                        // 1, so setting one never blocks the other.
                        o.BusinessUnitId = System.Xml.XmlConvert.ToGuid(Reader.ReadElementString());
                        paramsRead4[1] = true;
                    }
                    else if (((paramsRead4[2] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id22_OrganizationId) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id3_Item)))) {
                        // OrganizationId may arrive before the other two; because each branch
                        // tests only its own flag, order does not matter.
                        o.OrganizationId = System.Xml.XmlConvert.ToGuid(Reader.ReadElementString());
                        paramsRead4[2] = true;
                    }
                    else {
                        // The report lists all three expected child names, whichever one was
                        // missing or repeated.
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2007/WebServices:UserId, http://schemas.microsoft.com/crm/2007/WebServices:BusinessUnitId, http://schemas.microsoft.com/crm/2007/WebServices:OrganizationId");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2007/WebServices:UserId, http://schemas.microsoft.com/crm/2007/WebServices:BusinessUnitId, http://schemas.microsoft.com/crm/2007/WebServices:OrganizationId");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations7, ref readerCount7);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads SetStateDynamicEntityResponse, a response with nothing to fill. Its work is
        /// confined to validation and consumption: type-name check, nil handling, reporting of
        /// stray attributes and children, and reading up to the end tag so that the caller
        /// continues after it.
        /// </summary>
        private MobileCrm.DynamicsCrm.SetStateDynamicEntityResponse Read9_SetStateDynamicEntityResponse(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id9_SetStateDynamicEntityResponse) 
                                    && object.ReferenceEquals(xsiType.Namespace, id3_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            // A nil marker short-circuits everything below; no attributes are visited in that
            // case.
            if (isNull) return null;
            MobileCrm.DynamicsCrm.SetStateDynamicEntityResponse o = new MobileCrm.DynamicsCrm.SetStateDynamicEntityResponse();
            while (Reader.MoveToNextAttribute()) {
                if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o);
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations8 = 0;
            int readerCount8 = ReaderCount;
            // Any child here is unexpected. UnknownNode receives the new object so that the report
            // is tied to this response.
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    UnknownNode((object)o, "");
                }
                else {
                    UnknownNode((object)o, "");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations8, ref readerCount8);
            }
            // Closes the element after draining, leaving the same reader position as the other
            // response readers.
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads InitializeFromResponse, whose one known child is Entity in id24_Item, read by
        /// Read44_DynamicEntity with the nil and type checks both off. The loop keeps no read
        /// flags, so a second Entity is read again and replaces the first. Other children are
        /// reported to UnknownNode.
        /// </summary>
        private MobileCrm.DynamicsCrm.InitializeFromResponse Read75_InitializeFromResponse(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id75_InitializeFromResponse) 
                                    && object.ReferenceEquals(xsiType.Namespace, id3_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            // As elsewhere, nil yields null before the object exists; this depends on isNullable,
            // which Read52_Response passes on.
            if (isNull) return null;
            MobileCrm.DynamicsCrm.InitializeFromResponse o = new MobileCrm.DynamicsCrm.InitializeFromResponse();
            while (Reader.MoveToNextAttribute()) {
                if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o);
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    // Entity is matched in id24_Item, not in the id3_Item namespace of the
                    // response element itself; an Entity in id3_Item is reported.
                    if (((object.ReferenceEquals(Reader.LocalName, id76_Entity) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                        // With both flags false, the child's type name is not looked up and
                        // ReadNull is not called, so an Entity marked nil is still built as an
                        // ordinary DynamicEntity.
                        o.Entity = Read44_DynamicEntity(false, false);
                    }
                    else {
                        UnknownNode((object)o, "");
                    }
                }
                else {
                    UnknownNode((object)o, "");
                }
                // MoveToContent after each child steps over whitespace between siblings, so the
                // next test sees an element or the closing tag.
                Reader.MoveToContent();
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads ConvertQuoteToSalesOrderResponse, whose one known child is BusinessEntity in
        /// id24_Item. The child goes straight to Read44_DynamicEntity rather than to the
        /// Read45_BusinessEntity dispatcher, so it is always built as a DynamicEntity, whatever
        /// type name it carries. With no read flag, a repeated child replaces the earlier value.
        /// </summary>
        private MobileCrm.DynamicsCrm.ConvertQuoteToSalesOrderResponse Read77_ConvertQuoteToSalesOrderResponse(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id77_ConvertQuoteToSalesOrderResponse) 
                                    && object.ReferenceEquals(xsiType.Namespace, id3_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            // The nil test comes before the object is created, so a nil element returns null and
            // its children are never read.
            if (isNull) return null;
            MobileCrm.DynamicsCrm.ConvertQuoteToSalesOrderResponse o = new MobileCrm.DynamicsCrm.ConvertQuoteToSalesOrderResponse();
            while (Reader.MoveToNextAttribute()) {
                if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o);
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    // BusinessEntity here is matched in id24_Item, the same name and namespace
                    // that RetrieveMultiple's item tags use.
                    if (((object.ReferenceEquals(Reader.LocalName, id30_BusinessEntity) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                        // Nil and type checks are both off for the child, so a nil BusinessEntity
                        // still becomes an empty DynamicEntity filled from whatever the child
                        // contains.
                        o.BusinessEntity = Read44_DynamicEntity(false, false);
                    }
                    else {
                        UnknownNode((object)o, "");
                    }
                }
                else {
                    UnknownNode((object)o, "");
                }
                Reader.MoveToContent();
            }
            // The end tag is consumed here, so Read52_Response's caller continues after this
            // element.
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads RetrieveMultipleResponse. Its single expected child is BusinessEntityCollection in
        /// id24_Item, taken once through paramsRead5 and read by Read46_BusinessEntityCollection
        /// with type checking on and nil handling off. Any other child, or a second collection,
        /// goes to UnknownNode.
        /// </summary>
        private MobileCrm.DynamicsCrm.RetrieveMultipleResponse Read47_RetrieveMultipleResponse(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id8_RetrieveMultipleResponse) 
                                    && object.ReferenceEquals(xsiType.Namespace, id3_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.RetrieveMultipleResponse o = new MobileCrm.DynamicsCrm.RetrieveMultipleResponse();
            // One flag is enough because there is one expected child; once it is set, a repeated
            // BusinessEntityCollection fails the branch test.
            bool[] paramsRead5 = new bool[1];
            while (Reader.MoveToNextAttribute()) {
                if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o);
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations9 = 0;
            int readerCount9 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    if (((paramsRead5[0] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id23_BusinessEntityCollection) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                        // isNullable false means a nil marker on the collection is not looked at:
                        // the collection is still built and filled. checkType true means a type
                        // name other than BusinessEntityCollection in id24_Item throws.
                        o.BusinessEntityCollection = Read46_BusinessEntityCollection(false, true);
                        paramsRead5[0] = true;
                    }
                    else {
                        // The expected-name text names the collection; it is only used for the
                        // report, not for matching.
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:BusinessEntityCollection");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:BusinessEntityCollection");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations9, ref readerCount9);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Builds a BusinessEntityCollection from four attributes matched under id2_Item
        /// (EntityName, MoreRecords, PagingCookie and Version) and from one BusinessEntities
        /// wrapper. The wrapper's BusinessEntity children are dispatched through
        /// Read45_BusinessEntity. The attributes are read before the empty-element test, so they
        /// are kept even on a self-closing collection. For example, MoreRecords="true" with an
        /// empty body gives an object with MoreRecords true and no entities.
        /// </summary>
        private MobileCrm.DynamicsCrm.BusinessEntityCollection Read46_BusinessEntityCollection(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id23_BusinessEntityCollection) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.BusinessEntityCollection o = new MobileCrm.DynamicsCrm.BusinessEntityCollection();
            // Indexes 1 to 4 mark EntityName, MoreRecords, PagingCookie and Version, in the order
            // of the branches below.
            bool[] paramsRead6 = new bool[5];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead6[1] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id25_EntityName) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    // Reader.Value is the attribute text after the reader has resolved entity and
                    // character references; EntityName is kept as that string without further
                    // conversion.
                    o.EntityName = Reader.Value;
                    paramsRead6[1] = true;
                }
                else if (((paramsRead6[2] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id26_MoreRecords) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    // XmlConvert.ToBoolean accepts true, false, 1 and 0, with surrounding
                    // whitespace ignored, so MoreRecords="1" sets true, while a value such as yes
                    // throws a FormatException and ends the read.
                    o.MoreRecords = System.Xml.XmlConvert.ToBoolean(Reader.Value);
                    paramsRead6[2] = true;
                }
                else if (((paramsRead6[3] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id27_PagingCookie) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    // The paging cookie is stored exactly as the reader returns it; no conversion
                    // or validation happens, so an empty or odd cookie is kept as given.
                    o.PagingCookie = Reader.Value;
                    paramsRead6[3] = true;
                }
                else if (((paramsRead6[4] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id28_Version) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    // Version is also kept as a plain string, not parsed into a number.
                    o.Version = Reader.Value;
                    paramsRead6[4] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":EntityName, :MoreRecords, :PagingCookie, :Version");
                }
            }
            // Moves from the attributes back to the element, so the empty-element test reads the
            // element and not the last attribute.
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations10 = 0;
            int readerCount10 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    if (((object.ReferenceEquals(Reader.LocalName, id29_BusinessEntities) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                        // When ReadNull reports the BusinessEntities wrapper as nil,
                        // BusinessEntities is left unassigned.
                        if (!ReadNull()) {
                            // a_2 and ca_2 belong to this one wrapper, so a second wrapper builds
                            // its own array and its assignment below replaces the first.
                            MobileCrm.DynamicsCrm.BusinessEntity[] a_2 = null;
                            int ca_2 = 0;
                            if (Reader.IsEmptyElement) {
                                Reader.Skip();
                            }
                            else {
                                Reader.ReadStartElement();
                                Reader.MoveToContent();
                                int whileIterations11 = 0;
                                int readerCount11 = ReaderCount;
                                while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                                    if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                                        // Only BusinessEntity in id24_Item is an item here;
                                        // anything else inside the wrapper is reported with a null
                                        // owner.
                                        if (((object.ReferenceEquals(Reader.LocalName, id30_BusinessEntity) 
                                                    && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                                            // Makes room for index ca_2 before the store on the
                                            // next line; the base class decides how the array
                                            // grows.
                                            a_2 = ((MobileCrm.DynamicsCrm.BusinessEntity[])(EnsureArrayIndex(a_2, ca_2, typeof(MobileCrm.DynamicsCrm.BusinessEntity))));
                                            // checkType true lets Read45_BusinessEntity choose
                                            // between DynamicEntity and activityparty from the
                                            // child's type name. A BusinessEntity child with no
                                            // type name reaches the abstract-type exception there,
                                            // ending the read.
                                            a_2[ca_2++] = Read45_BusinessEntity(false, true);
                                        }
                                        else {
                                            UnknownNode(null, @"http://schemas.microsoft.com/crm/2006/WebServices:BusinessEntity");
                                        }
                                    }
                                    else {
                                        UnknownNode(null, @"http://schemas.microsoft.com/crm/2006/WebServices:BusinessEntity");
                                    }
                                    Reader.MoveToContent();
                                    CheckReaderCount(ref whileIterations11, ref readerCount11);
                                }
                                // Consumes the BusinessEntities end tag, returning the outer loop
                                // to the collection's remaining children.
                                ReadEndElement();
                            }
                            // With two BusinessEntity children ca_2 is 2 and the stored array
                            // holds exactly two entries; an empty wrapper passes a null array and
                            // a count of zero.
                            o.BusinessEntities = ((MobileCrm.DynamicsCrm.BusinessEntity[])(ShrinkArray(a_2, ca_2, typeof(MobileCrm.DynamicsCrm.BusinessEntity), false)));
                        }
                    }
                    else {
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:BusinessEntities");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:BusinessEntities");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations10, ref readerCount10);
            }
            // Closes the collection element, so Read47_RetrieveMultipleResponse can resume at its
            // next child.
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Dispatcher for the abstract BusinessEntity. A type name of DynamicEntity in id24_Item
        /// goes to Read44_DynamicEntity, and activityparty in id3_Item goes to
        /// Read19_activityparty; the two subclasses live in different namespaces, so each test
        /// pairs the name with its own namespace. Any other type name throws. An element with no
        /// type name gives null if it is nil, and otherwise the abstract-type exception.
        /// </summary>
        private MobileCrm.DynamicsCrm.BusinessEntity Read45_BusinessEntity(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            // Entered when a type name is present and is not BusinessEntity itself; a type name
            // that does name BusinessEntity drops through to the nil test and the abstract
            // exception.
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id30_BusinessEntity) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                if (((object.ReferenceEquals(xsiType.Name, id31_DynamicEntity) 
                            && object.ReferenceEquals(xsiType.Namespace, id24_Item)))) {
                    // checkType false here because the type is already known; isNullable is passed
                    // on so the DynamicEntity reader runs its own nil test.
                    return Read44_DynamicEntity(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id32_activityparty) 
                            && object.ReferenceEquals(xsiType.Namespace, id3_Item)))) {
                    // activityparty is matched in id3_Item; the same name in id24_Item does not
                    // match and ends in the exception below.
                    return Read19_activityparty(isNullable, false);
                }
                // Unlike Read52_Response, which skips an unknown subclass and returns null, an
                // unrecognised type name here throws.
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            // Reached with no type name, or with one naming BusinessEntity itself, on a non-nil
            // element; the abstract type cannot be built, so the read fails.
            throw CreateAbstractTypeException(@"BusinessEntity", @"http://schemas.microsoft.com/crm/2006/WebServices");
        }
        
        /// <summary>
        /// Builds an activityparty from up to fourteen children in id3_Item. Each child has its own
        /// paramsRead7 flag, so the children may come in any order and each is taken once. Lookups
        /// fill activityid, partyid and resourcespecid; a Key fills activitypartyid; CrmBoolean,
        /// CrmFloat, Picklist and CrmDateTime readers fill the flags, effort, mask and schedule
        /// times; addressused and exchangeentryid are plain strings. The type has no attributes, so
        /// any attribute other than a namespace declaration is reported.
        /// </summary>
        private MobileCrm.DynamicsCrm.activityparty Read19_activityparty(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id32_activityparty) 
                                    && object.ReferenceEquals(xsiType.Namespace, id3_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.activityparty o = new MobileCrm.DynamicsCrm.activityparty();
            // Flag indexes follow the branch order below, from 0 for activityid to 13 for
            // scheduledstart.
            bool[] paramsRead7 = new bool[14];
            while (Reader.MoveToNextAttribute()) {
                if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o);
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations12 = 0;
            int readerCount12 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    // Every child name is tested in id3_Item, while the typed readers it calls
                    // check type names in id24_Item; the element and its declared type can
                    // therefore sit in different namespaces.
                    if (((paramsRead7[0] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id33_activityid) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id3_Item)))) {
                        // Lookup children are read with type checking, so a type name other than
                        // Lookup in id24_Item throws; isNullable false means nil markers on these
                        // children are not examined.
                        o.activityid = Read13_Lookup(false, true);
                        paramsRead7[0] = true;
                    }
                    else if (((paramsRead7[1] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id34_activitypartyid) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id3_Item)))) {
                        // activitypartyid goes through Read14_Key, which takes no attributes and
                        // parses the text as a Guid.
                        o.activitypartyid = Read14_Key(false, true);
                        paramsRead7[1] = true;
                    }
                    else if (((paramsRead7[2] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id35_addressused) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id3_Item)))) {
                        // ReadElementString returns the child's text and throws if the child
                        // contains elements of its own.
                        o.addressused = Reader.ReadElementString();
                        paramsRead7[2] = true;
                    }
                    else if (((paramsRead7[3] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id36_donotemail) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id3_Item)))) {
                        // One CrmBoolean reader serves all four donot children; each result goes
                        // to its own property, with its own flag from 3 to 6.
                        o.donotemail = Read15_CrmBoolean(false, true);
                        paramsRead7[3] = true;
                    }
                    else if (((paramsRead7[4] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id37_donotfax) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id3_Item)))) {
                        o.donotfax = Read15_CrmBoolean(false, true);
                        paramsRead7[4] = true;
                    }
                    else if (((paramsRead7[5] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id38_donotphone) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id3_Item)))) {
                        o.donotphone = Read15_CrmBoolean(false, true);
                        paramsRead7[5] = true;
                    }
                    else if (((paramsRead7[6] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id39_donotpostalmail) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id3_Item)))) {
                        o.donotpostalmail = Read15_CrmBoolean(false, true);
                        paramsRead7[6] = true;
                    }
                    else if (((paramsRead7[7] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id40_effort) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id3_Item)))) {
                        // effort is a CrmFloat, so its text is parsed as a double and its
                        // formattedvalue attribute is kept as a string.
                        o.effort = Read16_CrmFloat(false, true);
                        paramsRead7[7] = true;
                    }
                    else if (((paramsRead7[8] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id41_exchangeentryid) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id3_Item)))) {
                        // exchangeentryid is taken as raw text, like addressused, without type or
                        // nil checks.
                        o.exchangeentryid = Reader.ReadElementString();
                        paramsRead7[8] = true;
                    }
                    else if (((paramsRead7[9] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id42_participationtypemask) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id3_Item)))) {
                        // participationtypemask is a Picklist, so its text must parse as an Int32,
                        // and its name attribute is kept alongside the number.
                        o.participationtypemask = Read17_Picklist(false, true);
                        paramsRead7[9] = true;
                    }
                    else if (((paramsRead7[10] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id43_partyid) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id3_Item)))) {
                        // partyid and resourcespecid reuse the same Lookup reader as activityid,
                        // each with its own flag.
                        o.partyid = Read13_Lookup(false, true);
                        paramsRead7[10] = true;
                    }
                    else if (((paramsRead7[11] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id44_resourcespecid) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id3_Item)))) {
                        o.resourcespecid = Read13_Lookup(false, true);
                        paramsRead7[11] = true;
                    }
                    else if (((paramsRead7[12] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id45_scheduledend) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id3_Item)))) {
                        // Both schedule children use CrmDateTime, which keeps the date and time as
                        // strings and does no date parsing.
                        o.scheduledend = Read18_CrmDateTime(false, true);
                        paramsRead7[12] = true;
                    }
                    else if (((paramsRead7[13] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id46_scheduledstart) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id3_Item)))) {
                        o.scheduledstart = Read18_CrmDateTime(false, true);
                        paramsRead7[13] = true;
                    }
                    else {
                        // Any other element, or a second copy of a child already read, is reported
                        // with the full list of fourteen expected names.
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2007/WebServices:activityid, http://schemas.microsoft.com/crm/2007/WebServices:activitypartyid, http://schemas.microsoft.com/crm/2007/WebServices:addressused, http://schemas.microsoft.com/crm/2007/WebServices:donotemail, http://schemas.microsoft.com/crm/2007/WebServices:donotfax, http://schemas.microsoft.com/crm/2007/WebServices:donotphone, http://schemas.microsoft.com/crm/2007/WebServices:donotpostalmail, http://schemas.microsoft.com/crm/2007/WebServices:effort, http://schemas.microsoft.com/crm/2007/WebServices:exchangeentryid, http://schemas.microsoft.com/crm/2007/WebServices:participationtypemask, http://schemas.microsoft.com/crm/2007/WebServices:partyid, http://schemas.microsoft.com/crm/2007/WebServices:resourcespecid, http://schemas.microsoft.com/crm/2007/WebServices:scheduledend, http://schemas.microsoft.com/crm/2007/WebServices:scheduledstart");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2007/WebServices:activityid, http://schemas.microsoft.com/crm/2007/WebServices:activitypartyid, http://schemas.microsoft.com/crm/2007/WebServices:addressused, http://schemas.microsoft.com/crm/2007/WebServices:donotemail, http://schemas.microsoft.com/crm/2007/WebServices:donotfax, http://schemas.microsoft.com/crm/2007/WebServices:donotphone, http://schemas.microsoft.com/crm/2007/WebServices:donotpostalmail, http://schemas.microsoft.com/crm/2007/WebServices:effort, http://schemas.microsoft.com/crm/2007/WebServices:exchangeentryid, http://schemas.microsoft.com/crm/2007/WebServices:participationtypemask, http://schemas.microsoft.com/crm/2007/WebServices:partyid, http://schemas.microsoft.com/crm/2007/WebServices:resourcespecid, http://schemas.microsoft.com/crm/2007/WebServices:scheduledend, http://schemas.microsoft.com/crm/2007/WebServices:scheduledstart");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations12, ref readerCount12);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a CrmDateTime. The attributes IsNull, date and time are matched under id2_Item,
        /// and the element's text goes into Value. Neither the text nor the date and time
        /// attributes are parsed, so malformed dates pass through unchanged for later code to
        /// handle.
        /// </summary>
        private MobileCrm.DynamicsCrm.CrmDateTime Read18_CrmDateTime(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id47_CrmDateTime) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.CrmDateTime o = new MobileCrm.DynamicsCrm.CrmDateTime();
            // Indexes 0, 1 and 2 mark IsNull, date and time, in the order the attribute branches
            // test them.
            bool[] paramsRead8 = new bool[4];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead8[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id48_IsNull) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    // IsNullSpecified is set together with IsNull, so the object records that the
                    // attribute was present; IsNull="false" sets IsNull to false and
                    // IsNullSpecified to true.
                    o.IsNull = System.Xml.XmlConvert.ToBoolean(Reader.Value);
                    o.IsNullSpecified = true;
                    paramsRead8[0] = true;
                }
                else if (((paramsRead8[1] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id49_date) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    // date and time are copied from Reader.Value as written, so their format is
                    // whatever the document uses.
                    o.date = Reader.Value;
                    paramsRead8[1] = true;
                }
                else if (((paramsRead8[2] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id50_time) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.time = Reader.Value;
                    paramsRead8[2] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":IsNull, :date, :time");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations13 = 0;
            int readerCount13 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                // tmp51 is reset to null on every pass, so text read on a later pass replaces
                // Value instead of adding to what an earlier pass read.
                string tmp51 = null;
                // A child element has no place inside a CrmDateTime; it is reported, and only
                // text-like nodes feed Value.
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    UnknownNode((object)o, "");
                }
                else if (((Reader.NodeType == System.Xml.XmlNodeType.Text) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.CDATA) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.Whitespace) 
                            || (Reader.NodeType == System.Xml.XmlNodeType.SignificantWhitespace))))) {
                    // The base class's ReadString is used here, taking the string built so far and
                    // a flag, rather than Reader.ReadString as in the numeric readers.
                    tmp51 = ReadString(tmp51, false);
                    o.Value = tmp51;
                }
                else {
                    UnknownNode((object)o, "");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations13, ref readerCount13);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a Lookup: four attributes under id2_Item (IsNull, name, type and dsc) and the
        /// element text as a Guid in Value. dsc is parsed as an Int32 and sets dscSpecified, so
        /// dsc="5" gives dsc 5 with dscSpecified true, while a missing dsc leaves both untouched.
        /// The same reader fills activityparty's three lookups and LookupProperty's value.
        /// </summary>
        private MobileCrm.DynamicsCrm.Lookup Read13_Lookup(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id51_Lookup) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.Lookup o = new MobileCrm.DynamicsCrm.Lookup();
            // Indexes 0 to 3 mark IsNull, name, type and dsc, in the order of the attribute
            // branches.
            bool[] paramsRead9 = new bool[5];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead9[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id48_IsNull) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.IsNull = System.Xml.XmlConvert.ToBoolean(Reader.Value);
                    o.IsNullSpecified = true;
                    paramsRead9[0] = true;
                }
                else if (((paramsRead9[1] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id52_name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    // name and type are kept as plain strings; type is not checked against any
                    // list of entity names.
                    o.name = Reader.Value;
                    paramsRead9[1] = true;
                }
                else if (((paramsRead9[2] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id53_type) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.type = Reader.Value;
                    paramsRead9[2] = true;
                }
                else if (((paramsRead9[3] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id54_dsc) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    // XmlConvert.ToInt32 throws on text that is not an integer and on values
                    // outside the Int32 range, such as 3000000000, which ends the whole read.
                    o.dsc = System.Xml.XmlConvert.ToInt32(Reader.Value);
                    o.dscSpecified = true;
                    paramsRead9[3] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":IsNull, :name, :type, :dsc");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations14 = 0;
            int readerCount14 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                // A Lookup holds only text, so a nested element is reported and the text branch is
                // the only one that sets Value.
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    UnknownNode((object)o, "");
                }
                else if (((Reader.NodeType == System.Xml.XmlNodeType.Text) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.CDATA) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.Whitespace) 
                            || (Reader.NodeType == System.Xml.XmlNodeType.SignificantWhitespace))))) {
                    // The text is read with Reader.ReadString and parsed by XmlConvert.ToGuid;
                    // text that is not a Guid throws a FormatException, and an element with no
                    // text leaves Value at its default.
                    o.Value = System.Xml.XmlConvert.ToGuid(Reader.ReadString());
                }
                else {
                    UnknownNode((object)o, "");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations14, ref readerCount14);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a Picklist from the attributes IsNull and name, both under id2_Item, and from
        /// element text parsed as an Int32. Text 3 gives Value 3, and text that is not an integer
        /// throws. It serves activityparty's participationtypemask and PicklistProperty's value.
        /// </summary>
        private MobileCrm.DynamicsCrm.Picklist Read17_Picklist(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id55_Picklist) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.Picklist o = new MobileCrm.DynamicsCrm.Picklist();
            // Indexes 0 and 1 mark IsNull and name, so each attribute is taken once.
            bool[] paramsRead10 = new bool[3];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead10[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id48_IsNull) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.IsNull = System.Xml.XmlConvert.ToBoolean(Reader.Value);
                    o.IsNullSpecified = true;
                    paramsRead10[0] = true;
                }
                else if (((paramsRead10[1] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id52_name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    // name is kept as the attribute's string, separate from the numeric Value read
                    // from the text.
                    o.name = Reader.Value;
                    paramsRead10[1] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":IsNull, :name");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations15 = 0;
            int readerCount15 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    UnknownNode((object)o, "");
                }
                else if (((Reader.NodeType == System.Xml.XmlNodeType.Text) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.CDATA) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.Whitespace) 
                            || (Reader.NodeType == System.Xml.XmlNodeType.SignificantWhitespace))))) {
                    // ToInt32 parses invariant-culture integer text; a decimal point or a
                    // thousands separator makes it throw.
                    o.Value = System.Xml.XmlConvert.ToInt32(Reader.ReadString());
                }
                else {
                    UnknownNode((object)o, "");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations15, ref readerCount15);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a CrmFloat from the attributes IsNull and formattedvalue and from element text
        /// parsed as a double. formattedvalue is stored as a string beside the parsed number, and
        /// nothing compares the two. It is used for activityparty's effort and for
        /// CrmFloatProperty's value.
        /// </summary>
        private MobileCrm.DynamicsCrm.CrmFloat Read16_CrmFloat(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id56_CrmFloat) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.CrmFloat o = new MobileCrm.DynamicsCrm.CrmFloat();
            // Indexes 0 and 1 mark IsNull and formattedvalue; a third attribute of either name
            // never reaches these branches, because XML forbids duplicate attributes on one
            // element.
            bool[] paramsRead11 = new bool[3];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead11[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id48_IsNull) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.IsNull = System.Xml.XmlConvert.ToBoolean(Reader.Value);
                    o.IsNullSpecified = true;
                    paramsRead11[0] = true;
                }
                else if (((paramsRead11[1] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id57_formattedvalue) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    // The formatted text is copied as written, without locale handling.
                    o.formattedvalue = Reader.Value;
                    paramsRead11[1] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":IsNull, :formattedvalue");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations16 = 0;
            int readerCount16 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    UnknownNode((object)o, "");
                }
                else if (((Reader.NodeType == System.Xml.XmlNodeType.Text) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.CDATA) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.Whitespace) 
                            || (Reader.NodeType == System.Xml.XmlNodeType.SignificantWhitespace))))) {
                    o.Value = System.Xml.XmlConvert.ToDouble(Reader.ReadString());
                }
                else {
                    UnknownNode((object)o, "");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations16, ref readerCount16);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a CrmBoolean from the attributes IsNull and name and from element text parsed as a
        /// bool. Text true or 1 gives true and false or 0 gives false; other text throws. It fills
        /// activityparty's four donot flags and CrmBooleanProperty's value.
        /// </summary>
        private MobileCrm.DynamicsCrm.CrmBoolean Read15_CrmBoolean(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id58_CrmBoolean) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.CrmBoolean o = new MobileCrm.DynamicsCrm.CrmBoolean();
            // Indexes 0 and 1 mark IsNull and name.
            bool[] paramsRead12 = new bool[3];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead12[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id48_IsNull) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    // The IsNull attribute is parsed with the same rules as the element text, so
                    // IsNull="1" also counts as true.
                    o.IsNull = System.Xml.XmlConvert.ToBoolean(Reader.Value);
                    o.IsNullSpecified = true;
                    paramsRead12[0] = true;
                }
                else if (((paramsRead12[1] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id52_name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.name = Reader.Value;
                    paramsRead12[1] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":IsNull, :name");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations17 = 0;
            int readerCount17 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    UnknownNode((object)o, "");
                }
                else if (((Reader.NodeType == System.Xml.XmlNodeType.Text) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.CDATA) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.Whitespace) 
                            || (Reader.NodeType == System.Xml.XmlNodeType.SignificantWhitespace))))) {
                    // Reader.ReadString gathers the element's text; the parse then follows the
                    // XmlConvert.ToBoolean rules, with surrounding whitespace trimmed.
                    o.Value = System.Xml.XmlConvert.ToBoolean(Reader.ReadString());
                }
                else {
                    UnknownNode((object)o, "");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations17, ref readerCount17);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a Key, which has no attributes and whose text is a Guid stored in Value. Any
        /// attribute other than a namespace declaration is reported. Text that is not a Guid
        /// throws, and an empty element returns a Key whose Value keeps its default.
        /// </summary>
        private MobileCrm.DynamicsCrm.Key Read14_Key(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id59_Key) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            // A nil Key gives null when the caller asked for nil handling; the callers in this
            // class pass isNullable false, so this only matters if that changes.
            if (isNull) return null;
            MobileCrm.DynamicsCrm.Key o = new MobileCrm.DynamicsCrm.Key();
            while (Reader.MoveToNextAttribute()) {
                if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o);
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations18 = 0;
            int readerCount18 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    // Child elements are reported; only the text branch below sets Value.
                    UnknownNode((object)o, "");
                }
                else if (((Reader.NodeType == System.Xml.XmlNodeType.Text) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.CDATA) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.Whitespace) 
                            || (Reader.NodeType == System.Xml.XmlNodeType.SignificantWhitespace))))) {
                    // The Guid is parsed from the text read by Reader.ReadString; a
                    // FormatException from here ends the whole read.
                    o.Value = System.Xml.XmlConvert.ToGuid(Reader.ReadString());
                }
                else {
                    UnknownNode((object)o, "");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations18, ref readerCount18);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Builds a DynamicEntity from a Name attribute and a Properties wrapper. The wrapper's
        /// Property children go through the Read43_Property dispatcher, so each entry gets its
        /// concrete subclass. The same reader is used for entities inside collections, for
        /// InitializeFrom and ConvertQuote results, and for the items of a
        /// DynamicEntityArrayProperty.
        /// </summary>
        private MobileCrm.DynamicsCrm.DynamicEntity Read44_DynamicEntity(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id31_DynamicEntity) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.DynamicEntity o = new MobileCrm.DynamicsCrm.DynamicEntity();
            // Index 1 marks the Name attribute, the only flagged member here.
            bool[] paramsRead13 = new bool[2];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead13[1] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id60_Name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    // Name is taken from Reader.Value as a plain string.
                    o.Name = Reader.Value;
                    paramsRead13[1] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":Name");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations19 = 0;
            int readerCount19 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    // Properties has no read flag, so a second Properties wrapper builds a new
                    // array that replaces the first.
                    if (((object.ReferenceEquals(Reader.LocalName, id61_Properties) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                        // When ReadNull reports the wrapper as nil, Properties stays unassigned,
                        // which a caller sees differently from an empty array.
                        if (!ReadNull()) {
                            MobileCrm.DynamicsCrm.Property[] a_2 = null;
                            int ca_2 = 0;
                            if (Reader.IsEmptyElement) {
                                Reader.Skip();
                            }
                            else {
                                Reader.ReadStartElement();
                                Reader.MoveToContent();
                                int whileIterations20 = 0;
                                int readerCount20 = ReaderCount;
                                while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                                    if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                                        // Only Property in id24_Item is an item; an element such
                                        // as StringProperty used as a tag name is reported,
                                        // because the subclass comes from the type name, not the
                                        // tag.
                                        if (((object.ReferenceEquals(Reader.LocalName, id62_Property) 
                                                    && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                                            // Room is made for index ca_2 before the store; the
                                            // growth policy belongs to the base class.
                                            a_2 = ((MobileCrm.DynamicsCrm.Property[])(EnsureArrayIndex(a_2, ca_2, typeof(MobileCrm.DynamicsCrm.Property))));
                                            // Each Property is read with both flags on:
                                            // Read43_Property picks the subclass from the item's
                                            // type name, and a nil item is stored as a null entry
                                            // that still counts.
                                            a_2[ca_2++] = Read43_Property(true, true);
                                        }
                                        else {
                                            UnknownNode(null, @"http://schemas.microsoft.com/crm/2006/WebServices:Property");
                                        }
                                    }
                                    else {
                                        UnknownNode(null, @"http://schemas.microsoft.com/crm/2006/WebServices:Property");
                                    }
                                    Reader.MoveToContent();
                                    CheckReaderCount(ref whileIterations20, ref readerCount20);
                                }
                                ReadEndElement();
                            }
                            // The array is trimmed to ca_2 entries; four Property children give a
                            // four-entry array.
                            o.Properties = ((MobileCrm.DynamicsCrm.Property[])(ShrinkArray(a_2, ca_2, typeof(MobileCrm.DynamicsCrm.Property), false)));
                        }
                    }
                    else {
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Properties");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Properties");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations19, ref readerCount19);
            }
            // Closes the DynamicEntity element so its caller resumes at its own next child.
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Dispatcher for the abstract Property type. It picks one of seventeen subclass readers by
        /// type name, always in id24_Item; for example, a type name of StringProperty goes to
        /// Read20_StringProperty. An unrecognised type name throws, and an element with no type
        /// name is null if nil, otherwise the abstract-type exception.
        /// </summary>
        private MobileCrm.DynamicsCrm.Property Read43_Property(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            // Entered only when a type name is present and differs from Property; a type name of
            // Property itself, like no type name at all, ends in the nil test or the exception.
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id62_Property) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                // Every test here pairs the name with id24_Item; a subclass type name in any other
                // namespace falls through to the exception.
                if (((object.ReferenceEquals(xsiType.Name, id63_CrmFloatProperty) 
                            && object.ReferenceEquals(xsiType.Namespace, id24_Item)))) {
                    // The subclass reader is called with checkType false, since the type is
                    // already settled, and with isNullable passed through.
                    return Read42_CrmFloatProperty(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id64_CrmDecimalProperty) 
                            && object.ReferenceEquals(xsiType.Namespace, id24_Item)))) {
                    return Read41_CrmDecimalProperty(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id65_CrmBooleanProperty) 
                            && object.ReferenceEquals(xsiType.Namespace, id24_Item)))) {
                    return Read39_CrmBooleanProperty(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id66_CrmDateTimeProperty) 
                            && object.ReferenceEquals(xsiType.Namespace, id24_Item)))) {
                    return Read38_CrmDateTimeProperty(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id67_UniqueIdentifierProperty) 
                            && object.ReferenceEquals(xsiType.Namespace, id24_Item)))) {
                    return Read37_UniqueIdentifierProperty(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id68_CrmNumberProperty) 
                            && object.ReferenceEquals(xsiType.Namespace, id24_Item)))) {
                    return Read35_CrmNumberProperty(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id69_CustomerProperty) 
                            && object.ReferenceEquals(xsiType.Namespace, id24_Item)))) {
                    return Read33_CustomerProperty(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id70_DynamicEntityArrayProperty) 
                            && object.ReferenceEquals(xsiType.Namespace, id24_Item)))) {
                    // DynamicEntityArrayProperty leads back into Read44_DynamicEntity for its
                    // items, so entities may nest through properties to any depth the document
                    // has.
                    return Read32_DynamicEntityArrayProperty(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id71_EntityNameReferenceProperty) 
                            && object.ReferenceEquals(xsiType.Namespace, id24_Item)))) {
                    return Read31_EntityNameReferenceProperty(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id72_KeyProperty) 
                            && object.ReferenceEquals(xsiType.Namespace, id24_Item)))) {
                    return Read29_KeyProperty(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id73_LookupProperty) 
                            && object.ReferenceEquals(xsiType.Namespace, id24_Item)))) {
                    return Read28_LookupProperty(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id74_OwnerProperty) 
                            && object.ReferenceEquals(xsiType.Namespace, id24_Item)))) {
                    return Read27_OwnerProperty(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id75_PicklistProperty) 
                            && object.ReferenceEquals(xsiType.Namespace, id24_Item)))) {
                    return Read26_PicklistProperty(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id76_StateProperty) 
                            && object.ReferenceEquals(xsiType.Namespace, id24_Item)))) {
                    return Read25_StateProperty(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id77_StatusProperty) 
                            && object.ReferenceEquals(xsiType.Namespace, id24_Item)))) {
                    return Read24_StatusProperty(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id78_CrmMoneyProperty) 
                            && object.ReferenceEquals(xsiType.Namespace, id24_Item)))) {
                    return Read22_CrmMoneyProperty(isNullable, false);
                }
                if (((object.ReferenceEquals(xsiType.Name, id79_StringProperty) 
                            && object.ReferenceEquals(xsiType.Namespace, id24_Item)))) {
                    return Read20_StringProperty(isNullable, false);
                }
                // An unknown subclass name is an error here rather than a skipped element, so
                // adding a property type to the documents needs a new test in this list.
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            // A Property element that carries no subclass type name and is not nil cannot be built
            // and fails the read.
            throw CreateAbstractTypeException(@"Property", @"http://schemas.microsoft.com/crm/2006/WebServices");
        }
        
        /// <summary>
        /// Reads a StringProperty: a Name attribute and a single Value child in id24_Item whose
        /// text becomes the property's value. The string is kept as read, and a missing Value child
        /// leaves the default.
        /// </summary>
        private MobileCrm.DynamicsCrm.StringProperty Read20_StringProperty(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id79_StringProperty) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.StringProperty o = new MobileCrm.DynamicsCrm.StringProperty();
            // Index 0 marks the Name attribute and index 1 the Value child; the same array serves
            // both the attribute pass and the child loop.
            bool[] paramsRead14 = new bool[2];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead14[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id60_Name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.Name = Reader.Value;
                    paramsRead14[0] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":Name");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations21 = 0;
            int readerCount21 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    if (((paramsRead14[1] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id80_Value) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                        // ReadElementString returns the Value text and moves past its end tag; a
                        // Value holding child elements throws.
                        o.Value = Reader.ReadElementString();
                        paramsRead14[1] = true;
                    }
                    else {
                        // A second Value, or any other child, is reported with the expected name
                        // Value.
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations21, ref readerCount21);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a CrmMoneyProperty: a Name attribute and one Value child read by Read21_CrmMoney
        /// with type checking on, so the child's type name, if present, must be CrmMoney in
        /// id24_Item.
        /// </summary>
        private MobileCrm.DynamicsCrm.CrmMoneyProperty Read22_CrmMoneyProperty(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id78_CrmMoneyProperty) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.CrmMoneyProperty o = new MobileCrm.DynamicsCrm.CrmMoneyProperty();
            // Index 0 marks Name and index 1 the Value child.
            bool[] paramsRead15 = new bool[2];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead15[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id60_Name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.Name = Reader.Value;
                    paramsRead15[0] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":Name");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations22 = 0;
            int readerCount22 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    if (((paramsRead15[1] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id80_Value) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                        // isNullable false: a nil marker on Value is not examined, and a CrmMoney
                        // object is still built.
                        o.Value = Read21_CrmMoney(false, true);
                        paramsRead15[1] = true;
                    }
                    else {
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations22, ref readerCount22);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a CrmMoney from the attributes IsNull and formattedvalue and from element text
        /// parsed as a decimal. Text 12.50 gives 12.50, while text in exponent form such as 1E3
        /// throws, because XmlConvert.ToDecimal does not accept an exponent.
        /// </summary>
        private MobileCrm.DynamicsCrm.CrmMoney Read21_CrmMoney(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id81_CrmMoney) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.CrmMoney o = new MobileCrm.DynamicsCrm.CrmMoney();
            // Indexes 0 and 1 mark IsNull and formattedvalue.
            bool[] paramsRead16 = new bool[3];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead16[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id48_IsNull) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.IsNull = System.Xml.XmlConvert.ToBoolean(Reader.Value);
                    o.IsNullSpecified = true;
                    paramsRead16[0] = true;
                }
                else if (((paramsRead16[1] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id57_formattedvalue) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    // The formatted text is stored as written and is not reconciled with the
                    // parsed Value.
                    o.formattedvalue = Reader.Value;
                    paramsRead16[1] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":IsNull, :formattedvalue");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations23 = 0;
            int readerCount23 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    UnknownNode((object)o, "");
                }
                else if (((Reader.NodeType == System.Xml.XmlNodeType.Text) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.CDATA) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.Whitespace) 
                            || (Reader.NodeType == System.Xml.XmlNodeType.SignificantWhitespace))))) {
                    // ToDecimal reads invariant-culture text; a comma as the decimal separator
                    // throws and ends the read.
                    o.Value = System.Xml.XmlConvert.ToDecimal(Reader.ReadString());
                }
                else {
                    UnknownNode((object)o, "");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations23, ref readerCount23);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a StatusProperty: a Name attribute and one Value child read by Read23_Status,
        /// which yields the numeric status with its name.
        /// </summary>
        private MobileCrm.DynamicsCrm.StatusProperty Read24_StatusProperty(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id77_StatusProperty) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.StatusProperty o = new MobileCrm.DynamicsCrm.StatusProperty();
            // Index 0 marks Name and index 1 the Value child.
            bool[] paramsRead17 = new bool[2];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead17[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id60_Name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.Name = Reader.Value;
                    paramsRead17[0] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":Name");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations24 = 0;
            int readerCount24 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    if (((paramsRead17[1] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id80_Value) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                        // The Value child is type-checked against Status in id24_Item and is not
                        // nil-checked.
                        o.Value = Read23_Status(false, true);
                        paramsRead17[1] = true;
                    }
                    else {
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations24, ref readerCount24);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a Status from the attributes IsNull and name and from element text parsed as an
        /// Int32. Text 1 with name="Active" gives Value 1 and name Active; non-integer text throws.
        /// </summary>
        private MobileCrm.DynamicsCrm.Status Read23_Status(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id82_Status) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.Status o = new MobileCrm.DynamicsCrm.Status();
            // Indexes 0 and 1 mark IsNull and name.
            bool[] paramsRead18 = new bool[3];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead18[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id48_IsNull) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.IsNull = System.Xml.XmlConvert.ToBoolean(Reader.Value);
                    o.IsNullSpecified = true;
                    paramsRead18[0] = true;
                }
                else if (((paramsRead18[1] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id52_name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.name = Reader.Value;
                    paramsRead18[1] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":IsNull, :name");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations25 = 0;
            int readerCount25 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    UnknownNode((object)o, "");
                }
                else if (((Reader.NodeType == System.Xml.XmlNodeType.Text) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.CDATA) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.Whitespace) 
                            || (Reader.NodeType == System.Xml.XmlNodeType.SignificantWhitespace))))) {
                    // The integer comes from Reader.ReadString and XmlConvert.ToInt32; an
                    // out-of-range value throws an exception rather than wrapping.
                    o.Value = System.Xml.XmlConvert.ToInt32(Reader.ReadString());
                }
                else {
                    UnknownNode((object)o, "");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations25, ref readerCount25);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a StateProperty: a Name attribute and a Value child whose text is kept as a
        /// string. Unlike StatusProperty, the value is neither a nested object nor a number.
        /// </summary>
        private MobileCrm.DynamicsCrm.StateProperty Read25_StateProperty(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id76_StateProperty) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.StateProperty o = new MobileCrm.DynamicsCrm.StateProperty();
            // Index 0 marks Name and index 1 the Value child.
            bool[] paramsRead19 = new bool[2];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead19[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id60_Name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.Name = Reader.Value;
                    paramsRead19[0] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":Name");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations26 = 0;
            int readerCount26 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    if (((paramsRead19[1] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id80_Value) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                        // The state is taken as element text with ReadElementString, so a Value
                        // with nested elements throws.
                        o.Value = Reader.ReadElementString();
                        paramsRead19[1] = true;
                    }
                    else {
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations26, ref readerCount26);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a PicklistProperty: a Name attribute and one Value child read by Read17_Picklist,
        /// so the value carries both the numeric option and its name attribute.
        /// </summary>
        private MobileCrm.DynamicsCrm.PicklistProperty Read26_PicklistProperty(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id75_PicklistProperty) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.PicklistProperty o = new MobileCrm.DynamicsCrm.PicklistProperty();
            // Index 0 marks Name and index 1 the Value child.
            bool[] paramsRead20 = new bool[2];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead20[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id60_Name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.Name = Reader.Value;
                    paramsRead20[0] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":Name");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations27 = 0;
            int readerCount27 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    if (((paramsRead20[1] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id80_Value) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                        // The Picklist child's text must be an integer; its type name, if present,
                        // must be Picklist in id24_Item.
                        o.Value = Read17_Picklist(false, true);
                        paramsRead20[1] = true;
                    }
                    else {
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations27, ref readerCount27);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads an OwnerProperty: a Name attribute and one Value child read by Read10_Owner, which
        /// gives the owner's Guid together with its name, type and dsc attributes.
        /// </summary>
        private MobileCrm.DynamicsCrm.OwnerProperty Read27_OwnerProperty(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id74_OwnerProperty) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.OwnerProperty o = new MobileCrm.DynamicsCrm.OwnerProperty();
            // Index 0 marks Name and index 1 the Value child.
            bool[] paramsRead21 = new bool[2];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead21[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id60_Name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.Name = Reader.Value;
                    paramsRead21[0] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":Name");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations28 = 0;
            int readerCount28 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    if (((paramsRead21[1] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id80_Value) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                        // Type checking is on for the child, and nil checking is off.
                        o.Value = Read10_Owner(false, true);
                        paramsRead21[1] = true;
                    }
                    else {
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations28, ref readerCount28);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads an Owner with the same layout as Lookup: IsNull, name, type and dsc attributes
        /// under id2_Item, and a Guid in the element text. dsc="0" sets dsc to 0 and dscSpecified
        /// to true, so a present zero can be told apart from a missing attribute.
        /// </summary>
        private MobileCrm.DynamicsCrm.Owner Read10_Owner(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id83_Owner) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.Owner o = new MobileCrm.DynamicsCrm.Owner();
            // Indexes 0 to 3 mark IsNull, name, type and dsc.
            bool[] paramsRead22 = new bool[5];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead22[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id48_IsNull) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.IsNull = System.Xml.XmlConvert.ToBoolean(Reader.Value);
                    o.IsNullSpecified = true;
                    paramsRead22[0] = true;
                }
                else if (((paramsRead22[1] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id52_name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.name = Reader.Value;
                    paramsRead22[1] = true;
                }
                else if (((paramsRead22[2] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id53_type) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    // type is kept as the raw attribute string.
                    o.type = Reader.Value;
                    paramsRead22[2] = true;
                }
                else if (((paramsRead22[3] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id54_dsc) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    // The Int32 parse throws on non-numeric or out-of-range text, which stops the
                    // read.
                    o.dsc = System.Xml.XmlConvert.ToInt32(Reader.Value);
                    o.dscSpecified = true;
                    paramsRead22[3] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":IsNull, :name, :type, :dsc");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations29 = 0;
            int readerCount29 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    UnknownNode((object)o, "");
                }
                else if (((Reader.NodeType == System.Xml.XmlNodeType.Text) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.CDATA) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.Whitespace) 
                            || (Reader.NodeType == System.Xml.XmlNodeType.SignificantWhitespace))))) {
                    // Text that is not a Guid throws a FormatException; an empty Owner element
                    // returns before this point with Value at its default.
                    o.Value = System.Xml.XmlConvert.ToGuid(Reader.ReadString());
                }
                else {
                    UnknownNode((object)o, "");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations29, ref readerCount29);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a LookupProperty: a Name attribute and one Value child read by Read13_Lookup, the
        /// same reader used for activityparty's lookups.
        /// </summary>
        private MobileCrm.DynamicsCrm.LookupProperty Read28_LookupProperty(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id73_LookupProperty) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.LookupProperty o = new MobileCrm.DynamicsCrm.LookupProperty();
            // Index 0 marks Name and index 1 the Value child.
            bool[] paramsRead23 = new bool[2];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead23[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id60_Name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.Name = Reader.Value;
                    paramsRead23[0] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":Name");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations30 = 0;
            int readerCount30 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    if (((paramsRead23[1] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id80_Value) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                        // The Lookup child is type-checked against Lookup in id24_Item; its dsc
                        // and the other attributes are read there.
                        o.Value = Read13_Lookup(false, true);
                        paramsRead23[1] = true;
                    }
                    else {
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations30, ref readerCount30);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a KeyProperty: a Name attribute and one Value child read by Read14_Key, whose text
        /// is the record's Guid.
        /// </summary>
        private MobileCrm.DynamicsCrm.KeyProperty Read29_KeyProperty(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id72_KeyProperty) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.KeyProperty o = new MobileCrm.DynamicsCrm.KeyProperty();
            // Index 0 marks Name and index 1 the Value child.
            bool[] paramsRead24 = new bool[2];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead24[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id60_Name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.Name = Reader.Value;
                    paramsRead24[0] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":Name");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations31 = 0;
            int readerCount31 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    if (((paramsRead24[1] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id80_Value) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                        // Read14_Key reports any attribute on the Value child, because Key defines
                        // none.
                        o.Value = Read14_Key(false, true);
                        paramsRead24[1] = true;
                    }
                    else {
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations31, ref readerCount31);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads an EntityNameReferenceProperty: a Name attribute and one Value child read by
        /// Read30_EntityNameReference, which keeps the referenced name as text.
        /// </summary>
        private MobileCrm.DynamicsCrm.EntityNameReferenceProperty Read31_EntityNameReferenceProperty(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id71_EntityNameReferenceProperty) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.EntityNameReferenceProperty o = new MobileCrm.DynamicsCrm.EntityNameReferenceProperty();
            // Index 0 marks Name and index 1 the Value child.
            bool[] paramsRead25 = new bool[2];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead25[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id60_Name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.Name = Reader.Value;
                    paramsRead25[0] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":Name");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations32 = 0;
            int readerCount32 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    if (((paramsRead25[1] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id80_Value) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                        // The child must be typed EntityNameReference in id24_Item if a type name
                        // is given.
                        o.Value = Read30_EntityNameReference(false, true);
                        paramsRead25[1] = true;
                    }
                    else {
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations32, ref readerCount32);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads an EntityNameReference from an IsNull attribute and the element text, kept as a
        /// string. As in CrmDateTime, text read on a later pass replaces Value rather than being
        /// appended to it.
        /// </summary>
        private MobileCrm.DynamicsCrm.EntityNameReference Read30_EntityNameReference(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id84_EntityNameReference) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.EntityNameReference o = new MobileCrm.DynamicsCrm.EntityNameReference();
            // Index 0 marks IsNull, the only attribute this type accepts.
            bool[] paramsRead26 = new bool[2];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead26[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id48_IsNull) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.IsNull = System.Xml.XmlConvert.ToBoolean(Reader.Value);
                    o.IsNullSpecified = true;
                    paramsRead26[0] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":IsNull");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations33 = 0;
            int readerCount33 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                // tmp57 is reset on each pass, so each text run starts from null when passed to
                // the base ReadString.
                string tmp57 = null;
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    UnknownNode((object)o, "");
                }
                else if (((Reader.NodeType == System.Xml.XmlNodeType.Text) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.CDATA) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.Whitespace) 
                            || (Reader.NodeType == System.Xml.XmlNodeType.SignificantWhitespace))))) {
                    // The base ReadString is used, as in Read18_CrmDateTime; the text is not
                    // converted.
                    tmp57 = ReadString(tmp57, false);
                    o.Value = tmp57;
                }
                else {
                    UnknownNode((object)o, "");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations33, ref readerCount33);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a DynamicEntityArrayProperty: a Name attribute and a Value wrapper whose
        /// DynamicEntity children are each read by Read44_DynamicEntity. Because those entities can
        /// hold further array properties, this method and Read44 can call each other to whatever
        /// depth the document nests.
        /// </summary>
        private MobileCrm.DynamicsCrm.DynamicEntityArrayProperty Read32_DynamicEntityArrayProperty(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id70_DynamicEntityArrayProperty) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.DynamicEntityArrayProperty o = new MobileCrm.DynamicsCrm.DynamicEntityArrayProperty();
            // Index 0 marks Name; the Value wrapper has no flag, so a second wrapper replaces the
            // array from the first.
            bool[] paramsRead27 = new bool[2];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead27[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id60_Name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.Name = Reader.Value;
                    paramsRead27[0] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":Name");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations34 = 0;
            int readerCount34 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    if (((object.ReferenceEquals(Reader.LocalName, id80_Value) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                        // When ReadNull reports the Value wrapper as nil, the property's Value is
                        // left unassigned.
                        if (!ReadNull()) {
                            MobileCrm.DynamicsCrm.DynamicEntity[] a_2 = null;
                            int ca_2 = 0;
                            if (Reader.IsEmptyElement) {
                                Reader.Skip();
                            }
                            else {
                                Reader.ReadStartElement();
                                Reader.MoveToContent();
                                int whileIterations35 = 0;
                                int readerCount35 = ReaderCount;
                                while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                                    if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                                        // Items must be DynamicEntity in id24_Item; any other
                                        // child of the wrapper is reported with a null owner.
                                        if (((object.ReferenceEquals(Reader.LocalName, id31_DynamicEntity) 
                                                    && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                                            a_2 = ((MobileCrm.DynamicsCrm.DynamicEntity[])(EnsureArrayIndex(a_2, ca_2, typeof(MobileCrm.DynamicsCrm.DynamicEntity))));
                                            // Items are type-checked but not nil-checked, so a nil
                                            // item still becomes a DynamicEntity.
                                            a_2[ca_2++] = Read44_DynamicEntity(false, true);
                                        }
                                        else {
                                            UnknownNode(null, @"http://schemas.microsoft.com/crm/2006/WebServices:DynamicEntity");
                                        }
                                    }
                                    else {
                                        UnknownNode(null, @"http://schemas.microsoft.com/crm/2006/WebServices:DynamicEntity");
                                    }
                                    Reader.MoveToContent();
                                    CheckReaderCount(ref whileIterations35, ref readerCount35);
                                }
                                ReadEndElement();
                            }
                            // Two DynamicEntity children give ca_2 equal to 2 and a two-entry
                            // array.
                            o.Value = ((MobileCrm.DynamicsCrm.DynamicEntity[])(ShrinkArray(a_2, ca_2, typeof(MobileCrm.DynamicsCrm.DynamicEntity), false)));
                        }
                    }
                    else {
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations34, ref readerCount34);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a CustomerProperty: a Name attribute and one Value child read by Read11_Customer,
        /// which returns the customer's Guid with its name, type and dsc.
        /// </summary>
        private MobileCrm.DynamicsCrm.CustomerProperty Read33_CustomerProperty(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id69_CustomerProperty) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.CustomerProperty o = new MobileCrm.DynamicsCrm.CustomerProperty();
            // Index 0 marks Name and index 1 the Value child.
            bool[] paramsRead28 = new bool[2];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead28[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id60_Name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.Name = Reader.Value;
                    paramsRead28[0] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":Name");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations36 = 0;
            int readerCount36 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    if (((paramsRead28[1] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id80_Value) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                        // The child's type name, if present, must be Customer in id24_Item, or the
                        // read throws.
                        o.Value = Read11_Customer(false, true);
                        paramsRead28[1] = true;
                    }
                    else {
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations36, ref readerCount36);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a Customer with the same attributes as Lookup and Owner (IsNull, name, type and
        /// dsc) and with a Guid as element text. The type attribute tells which kind of record the
        /// Guid refers to, and it is stored as given.
        /// </summary>
        private MobileCrm.DynamicsCrm.Customer Read11_Customer(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id85_Customer) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.Customer o = new MobileCrm.DynamicsCrm.Customer();
            // Indexes 0 to 3 mark IsNull, name, type and dsc.
            bool[] paramsRead29 = new bool[5];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead29[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id48_IsNull) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.IsNull = System.Xml.XmlConvert.ToBoolean(Reader.Value);
                    o.IsNullSpecified = true;
                    paramsRead29[0] = true;
                }
                else if (((paramsRead29[1] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id52_name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.name = Reader.Value;
                    paramsRead29[1] = true;
                }
                else if (((paramsRead29[2] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id53_type) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.type = Reader.Value;
                    paramsRead29[2] = true;
                }
                else if (((paramsRead29[3] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id54_dsc) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    // dscSpecified goes true only when dsc is present and parses; a parse failure
                    // throws before the flag is set.
                    o.dsc = System.Xml.XmlConvert.ToInt32(Reader.Value);
                    o.dscSpecified = true;
                    paramsRead29[3] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":IsNull, :name, :type, :dsc");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations37 = 0;
            int readerCount37 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    UnknownNode((object)o, "");
                }
                else if (((Reader.NodeType == System.Xml.XmlNodeType.Text) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.CDATA) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.Whitespace) 
                            || (Reader.NodeType == System.Xml.XmlNodeType.SignificantWhitespace))))) {
                    // The Guid is parsed from the element text; a malformed value throws and
                    // aborts the read.
                    o.Value = System.Xml.XmlConvert.ToGuid(Reader.ReadString());
                }
                else {
                    UnknownNode((object)o, "");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations37, ref readerCount37);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a CrmNumberProperty: a Name attribute and one Value child read by
        /// Read34_CrmNumber, an integer with its formatted text.
        /// </summary>
        private MobileCrm.DynamicsCrm.CrmNumberProperty Read35_CrmNumberProperty(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id68_CrmNumberProperty) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.CrmNumberProperty o = new MobileCrm.DynamicsCrm.CrmNumberProperty();
            // Index 0 marks Name and index 1 the Value child.
            bool[] paramsRead30 = new bool[2];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead30[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id60_Name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.Name = Reader.Value;
                    paramsRead30[0] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":Name");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations38 = 0;
            int readerCount38 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    if (((paramsRead30[1] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id80_Value) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                        // The CrmNumber child is type-checked and not nil-checked.
                        o.Value = Read34_CrmNumber(false, true);
                        paramsRead30[1] = true;
                    }
                    else {
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations38, ref readerCount38);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a CrmNumber from the attributes IsNull and formattedvalue and from element text
        /// parsed as an Int32. Text 42 with formattedvalue="42" gives Value 42 and formattedvalue
        /// 42; text 4.2 throws.
        /// </summary>
        private MobileCrm.DynamicsCrm.CrmNumber Read34_CrmNumber(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id86_CrmNumber) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.CrmNumber o = new MobileCrm.DynamicsCrm.CrmNumber();
            // Indexes 0 and 1 mark IsNull and formattedvalue.
            bool[] paramsRead31 = new bool[3];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead31[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id48_IsNull) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.IsNull = System.Xml.XmlConvert.ToBoolean(Reader.Value);
                    o.IsNullSpecified = true;
                    paramsRead31[0] = true;
                }
                else if (((paramsRead31[1] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id57_formattedvalue) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.formattedvalue = Reader.Value;
                    paramsRead31[1] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":IsNull, :formattedvalue");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations39 = 0;
            int readerCount39 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    UnknownNode((object)o, "");
                }
                else if (((Reader.NodeType == System.Xml.XmlNodeType.Text) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.CDATA) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.Whitespace) 
                            || (Reader.NodeType == System.Xml.XmlNodeType.SignificantWhitespace))))) {
                    // XmlConvert.ToInt32 throws on overflow, so numbers beyond Int32 cannot be
                    // read into this type.
                    o.Value = System.Xml.XmlConvert.ToInt32(Reader.ReadString());
                }
                else {
                    UnknownNode((object)o, "");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations39, ref readerCount39);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a UniqueIdentifierProperty: a Name attribute and one Value child read by
        /// Read36_UniqueIdentifier.
        /// </summary>
        private MobileCrm.DynamicsCrm.UniqueIdentifierProperty Read37_UniqueIdentifierProperty(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id67_UniqueIdentifierProperty) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.UniqueIdentifierProperty o = new MobileCrm.DynamicsCrm.UniqueIdentifierProperty();
            // Index 0 marks Name and index 1 the Value child.
            bool[] paramsRead32 = new bool[2];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead32[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id60_Name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.Name = Reader.Value;
                    paramsRead32[0] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":Name");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations40 = 0;
            int readerCount40 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    if (((paramsRead32[1] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id80_Value) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                        // The child is type-checked against UniqueIdentifier in id24_Item.
                        o.Value = Read36_UniqueIdentifier(false, true);
                        paramsRead32[1] = true;
                    }
                    else {
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations40, ref readerCount40);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a UniqueIdentifier from an IsNull attribute and a Guid in the element text. A
        /// self-closing element returns an object with Value at its default and IsNull as read from
        /// the attribute.
        /// </summary>
        private MobileCrm.DynamicsCrm.UniqueIdentifier Read36_UniqueIdentifier(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id87_UniqueIdentifier) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.UniqueIdentifier o = new MobileCrm.DynamicsCrm.UniqueIdentifier();
            // Index 0 marks IsNull, the one attribute this type accepts.
            bool[] paramsRead33 = new bool[2];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead33[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id48_IsNull) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.IsNull = System.Xml.XmlConvert.ToBoolean(Reader.Value);
                    o.IsNullSpecified = true;
                    paramsRead33[0] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":IsNull");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations41 = 0;
            int readerCount41 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    UnknownNode((object)o, "");
                }
                else if (((Reader.NodeType == System.Xml.XmlNodeType.Text) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.CDATA) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.Whitespace) 
                            || (Reader.NodeType == System.Xml.XmlNodeType.SignificantWhitespace))))) {
                    // XmlConvert.ToGuid throws a FormatException on text that is not a Guid.
                    o.Value = System.Xml.XmlConvert.ToGuid(Reader.ReadString());
                }
                else {
                    UnknownNode((object)o, "");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations41, ref readerCount41);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a CrmDateTimeProperty: a Name attribute and one Value child read by
        /// Read18_CrmDateTime, so the date stays a string all the way through.
        /// </summary>
        private MobileCrm.DynamicsCrm.CrmDateTimeProperty Read38_CrmDateTimeProperty(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id66_CrmDateTimeProperty) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.CrmDateTimeProperty o = new MobileCrm.DynamicsCrm.CrmDateTimeProperty();
            // Index 0 marks Name and index 1 the Value child.
            bool[] paramsRead34 = new bool[2];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead34[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id60_Name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.Name = Reader.Value;
                    paramsRead34[0] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":Name");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations42 = 0;
            int readerCount42 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    if (((paramsRead34[1] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id80_Value) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                        // The child's type name, if present, must be CrmDateTime in id24_Item.
                        o.Value = Read18_CrmDateTime(false, true);
                        paramsRead34[1] = true;
                    }
                    else {
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations42, ref readerCount42);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a CrmBooleanProperty: a Name attribute and one Value child read by
        /// Read15_CrmBoolean, the same reader behind activityparty's donot flags.
        /// </summary>
        private MobileCrm.DynamicsCrm.CrmBooleanProperty Read39_CrmBooleanProperty(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id65_CrmBooleanProperty) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.CrmBooleanProperty o = new MobileCrm.DynamicsCrm.CrmBooleanProperty();
            // Index 0 marks Name and index 1 the Value child.
            bool[] paramsRead35 = new bool[2];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead35[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id60_Name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.Name = Reader.Value;
                    paramsRead35[0] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":Name");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations43 = 0;
            int readerCount43 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    if (((paramsRead35[1] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id80_Value) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                        // The child is type-checked; its text must follow the XmlConvert boolean
                        // rules.
                        o.Value = Read15_CrmBoolean(false, true);
                        paramsRead35[1] = true;
                    }
                    else {
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations43, ref readerCount43);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a CrmDecimalProperty: a Name attribute and one Value child read by
        /// Read40_CrmDecimal.
        /// </summary>
        private MobileCrm.DynamicsCrm.CrmDecimalProperty Read41_CrmDecimalProperty(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id64_CrmDecimalProperty) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.CrmDecimalProperty o = new MobileCrm.DynamicsCrm.CrmDecimalProperty();
            // Index 0 marks Name and index 1 the Value child.
            bool[] paramsRead36 = new bool[2];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead36[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id60_Name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.Name = Reader.Value;
                    paramsRead36[0] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":Name");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations44 = 0;
            int readerCount44 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    if (((paramsRead36[1] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id80_Value) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                        // The child must be typed CrmDecimal in id24_Item if a type name is given.
                        o.Value = Read40_CrmDecimal(false, true);
                        paramsRead36[1] = true;
                    }
                    else {
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations44, ref readerCount44);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a CrmDecimal from the attributes IsNull and formattedvalue and from element text
        /// parsed as a decimal. It follows the same rules as CrmMoney: text 0.25 gives 0.25, and
        /// exponent forms or comma separators throw.
        /// </summary>
        private MobileCrm.DynamicsCrm.CrmDecimal Read40_CrmDecimal(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id88_CrmDecimal) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.CrmDecimal o = new MobileCrm.DynamicsCrm.CrmDecimal();
            // Indexes 0 and 1 mark IsNull and formattedvalue.
            bool[] paramsRead37 = new bool[3];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead37[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id48_IsNull) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.IsNull = System.Xml.XmlConvert.ToBoolean(Reader.Value);
                    o.IsNullSpecified = true;
                    paramsRead37[0] = true;
                }
                else if (((paramsRead37[1] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id57_formattedvalue) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.formattedvalue = Reader.Value;
                    paramsRead37[1] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":IsNull, :formattedvalue");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations45 = 0;
            int readerCount45 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    UnknownNode((object)o, "");
                }
                else if (((Reader.NodeType == System.Xml.XmlNodeType.Text) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.CDATA) 
                            || ((Reader.NodeType == System.Xml.XmlNodeType.Whitespace) 
                            || (Reader.NodeType == System.Xml.XmlNodeType.SignificantWhitespace))))) {
                    // The parse is invariant-culture, and a FormatException or OverflowException
                    // ends the read.
                    o.Value = System.Xml.XmlConvert.ToDecimal(Reader.ReadString());
                }
                else {
                    UnknownNode((object)o, "");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations45, ref readerCount45);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads a CrmFloatProperty: a Name attribute and one Value child read by Read16_CrmFloat,
        /// which parses the text as a double.
        /// </summary>
        private MobileCrm.DynamicsCrm.CrmFloatProperty Read42_CrmFloatProperty(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id63_CrmFloatProperty) 
                                    && object.ReferenceEquals(xsiType.Namespace, id24_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            if (isNull) return null;
            MobileCrm.DynamicsCrm.CrmFloatProperty o = new MobileCrm.DynamicsCrm.CrmFloatProperty();
            // Index 0 marks Name and index 1 the Value child.
            bool[] paramsRead38 = new bool[2];
            while (Reader.MoveToNextAttribute()) {
                if (((paramsRead38[0] == false) 
                            && (object.ReferenceEquals(Reader.LocalName, id60_Name) 
                            && object.ReferenceEquals(Reader.NamespaceURI, id2_Item)))) {
                    o.Name = Reader.Value;
                    paramsRead38[0] = true;
                }
                else if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o, @":Name");
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations46 = 0;
            int readerCount46 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    if (((paramsRead38[1] == false) 
                                && (object.ReferenceEquals(Reader.LocalName, id80_Value) 
                                && object.ReferenceEquals(Reader.NamespaceURI, id24_Item)))) {
                        // The child is type-checked against CrmFloat in id24_Item and is not
                        // nil-checked.
                        o.Value = Read16_CrmFloat(false, true);
                        paramsRead38[1] = true;
                    }
                    else {
                        UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                    }
                }
                else {
                    UnknownNode((object)o, @"http://schemas.microsoft.com/crm/2006/WebServices:Value");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations46, ref readerCount46);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads WinQuoteResponse, which carries no data: after the type and nil checks the result
        /// is a new empty instance, and any attributes or content are reported and skipped up to
        /// the end tag.
        /// </summary>
        private MobileCrm.DynamicsCrm.WinQuoteResponse Read48_WinQuoteResponse(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id7_WinQuoteResponse) 
                                    && object.ReferenceEquals(xsiType.Namespace, id3_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            // The nil test decides between null and an instance before the reader moves on to the
            // attributes.
            if (isNull) return null;
            MobileCrm.DynamicsCrm.WinQuoteResponse o = new MobileCrm.DynamicsCrm.WinQuoteResponse();
            while (Reader.MoveToNextAttribute()) {
                if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o);
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations47 = 0;
            int readerCount47 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    // Nothing inside is expected, so each child goes to UnknownNode, with the
                    // response as its owner.
                    UnknownNode((object)o, "");
                }
                else {
                    UnknownNode((object)o, "");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations47, ref readerCount47);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads DeleteResponse, which has nothing to fill. Its job is to confirm the type, honour
        /// nil, report anything unexpected and leave the reader after the element.
        /// </summary>
        private MobileCrm.DynamicsCrm.DeleteResponse Read49_DeleteResponse(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id6_DeleteResponse) 
                                    && object.ReferenceEquals(xsiType.Namespace, id3_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            // Null for a nil element; otherwise an empty DeleteResponse, whatever the element
            // held.
            if (isNull) return null;
            MobileCrm.DynamicsCrm.DeleteResponse o = new MobileCrm.DynamicsCrm.DeleteResponse();
            while (Reader.MoveToNextAttribute()) {
                if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o);
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations48 = 0;
            int readerCount48 = ReaderCount;
            // The loop only ends at this element's end tag or at the end of the input, draining
            // every child on the way.
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    UnknownNode((object)o, "");
                }
                else {
                    UnknownNode((object)o, "");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations48, ref readerCount48);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads CreateResponse by a shorter path than the other readers. It enters the element,
        /// reads the first child's content as a string, turns it into a Guid for o.id and reads the
        /// end tag. isNullable and checkType are not consulted, attributes are not examined, and
        /// the first child is taken without a name check.
        /// </summary>
        private MobileCrm.DynamicsCrm.CreateResponse Read78_CreateResponse(bool isNullable, bool checkType) {
            MobileCrm.DynamicsCrm.CreateResponse o = new MobileCrm.DynamicsCrm.CreateResponse();
            // ReadStartElement moves into the CreateResponse element; a self-closing element has
            // no content, so the content read on the next line then fails.
            Reader.ReadStartElement();
            // Reads the text of the element the reader is now on and moves past its end tag; the
            // child's name is not compared with any atom.
            string s_0 = Reader.ReadElementContentAsString();
            // The Guid constructor throws a FormatException when the text is not a Guid, which
            // ends the read.
            o.id = new System.Guid(s_0);
            // Consumes the CreateResponse end tag; a second child before it would make this call
            // throw.
            Reader.ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads CloseQuoteResponse, a response with no members read here. It validates the type
        /// name, returns null for nil, and otherwise returns an empty instance after draining the
        /// element.
        /// </summary>
        private MobileCrm.DynamicsCrm.CloseQuoteResponse Read50_CloseQuoteResponse(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id5_CloseQuoteResponse) 
                                    && object.ReferenceEquals(xsiType.Namespace, id3_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            // Nil handling depends on isNullable, which Read52_Response passes through from
            // Read_Response.
            if (isNull) return null;
            MobileCrm.DynamicsCrm.CloseQuoteResponse o = new MobileCrm.DynamicsCrm.CloseQuoteResponse();
            while (Reader.MoveToNextAttribute()) {
                if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o);
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations49 = 0;
            int readerCount49 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    // Any child element is reported and skipped, because CloseQuoteResponse
                    // defines none.
                    UnknownNode((object)o, "");
                }
                else {
                    UnknownNode((object)o, "");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations49, ref readerCount49);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Reads CancelSalesOrderResponse, the first subclass that Read52_Response tests. Like the
        /// other empty responses, it checks the type, honours nil, reports stray attributes and
        /// content, and reads through to the end tag.
        /// </summary>
        private MobileCrm.DynamicsCrm.CancelSalesOrderResponse Read51_CancelSalesOrderResponse(bool isNullable, bool checkType) {
            System.Xml.XmlQualifiedName xsiType = checkType ? GetXsiType() : null;
            bool isNull = false;
            if (isNullable) {
                isNull = ReadNull();
            }
            if ((checkType 
                        && ((xsiType != null) 
                            && ((object.ReferenceEquals(xsiType.Name, id4_CancelSalesOrderResponse) 
                                    && object.ReferenceEquals(xsiType.Namespace, id3_Item)) == false)))) {
                throw CreateUnknownTypeException(xsiType);
            }
            // A nil CancelSalesOrderResponse returns null here; a non-nil one always yields an
            // instance.
            if (isNull) return null;
            MobileCrm.DynamicsCrm.CancelSalesOrderResponse o = new MobileCrm.DynamicsCrm.CancelSalesOrderResponse();
            while (Reader.MoveToNextAttribute()) {
                if (!IsXmlnsAttribute(Reader.Name)) {
                    UnknownNode((object)o);
                }
            }
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return o;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();
            int whileIterations50 = 0;
            int readerCount50 = ReaderCount;
            while (((Reader.NodeType != System.Xml.XmlNodeType.EndElement) && (Reader.NodeType != System.Xml.XmlNodeType.None))) {
                if ((Reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    // Each unexpected child is handed to UnknownNode with the new object as its
                    // owner.
                    UnknownNode((object)o, "");
                }
                else {
                    UnknownNode((object)o, "");
                }
                Reader.MoveToContent();
                CheckReaderCount(ref whileIterations50, ref readerCount50);
            }
            ReadEndElement();
            return o;
        }
        
        /// <summary>
        /// Registers no callbacks; the Read methods above do all the work without any.
        /// </summary>
        protected override void InitCallbacks() {
        }
        
        /// <summary>
        /// Adds each name used by the Read methods to the reader's name table and stores the
        /// returned atom in its idNN field. NameTable.Add returns one shared instance per distinct
        /// string, the same instance the reader reports for matching names, which is what makes the
        /// ReferenceEquals tests valid. It must run against the same reader that is later read, and
        /// before any Read method. Adding a string twice is harmless and returns the same atom.
        /// </summary>
        protected override void InitIDs() {
            this.id40_effort = Reader.NameTable.Add(@"effort");
            // id3_Item, id24_Item and id17_Item hold namespace strings, not element names; every
            // match in this class tests a local name together with one of them.
            this.id3_Item = Reader.NameTable.Add(@"http://schemas.microsoft.com/crm/2007/WebServices");
            this.id14_RetrieveUserPrivilegesResponse = Reader.NameTable.Add(@"RetrieveUserPrivilegesResponse");
            this.id22_OrganizationId = Reader.NameTable.Add(@"OrganizationId");
            this.id59_Key = Reader.NameTable.Add(@"Key");
            this.id75_PicklistProperty = Reader.NameTable.Add(@"PicklistProperty");
            this.id5_CloseQuoteResponse = Reader.NameTable.Add(@"CloseQuoteResponse");
            this.id71_EntityNameReferenceProperty = Reader.NameTable.Add(@"EntityNameReferenceProperty");
            this.id39_donotpostalmail = Reader.NameTable.Add(@"donotpostalmail");
            this.id18_Depth = Reader.NameTable.Add(@"Depth");
            this.id53_type = Reader.NameTable.Add(@"type");
            this.id28_Version = Reader.NameTable.Add(@"Version");
            this.id80_Value = Reader.NameTable.Add(@"Value");
            this.id60_Name = Reader.NameTable.Add(@"Name");
            this.id79_StringProperty = Reader.NameTable.Add(@"StringProperty");
            this.id21_BusinessUnitId = Reader.NameTable.Add(@"BusinessUnitId");
            this.id55_Picklist = Reader.NameTable.Add(@"Picklist");
            this.id78_CrmMoneyProperty = Reader.NameTable.Add(@"CrmMoneyProperty");
            this.id86_CrmNumber = Reader.NameTable.Add(@"CrmNumber");
            this.id83_Owner = Reader.NameTable.Add(@"Owner");
            this.id29_BusinessEntities = Reader.NameTable.Add(@"BusinessEntities");
            this.id26_MoreRecords = Reader.NameTable.Add(@"MoreRecords");
            this.id43_partyid = Reader.NameTable.Add(@"partyid");
            this.id52_name = Reader.NameTable.Add(@"name");
            this.id38_donotphone = Reader.NameTable.Add(@"donotphone");
            this.id77_StatusProperty = Reader.NameTable.Add(@"StatusProperty");
            this.id84_EntityNameReference = Reader.NameTable.Add(@"EntityNameReference");
            this.id6_DeleteResponse = Reader.NameTable.Add(@"DeleteResponse");
            this.id72_KeyProperty = Reader.NameTable.Add(@"KeyProperty");
            this.id56_CrmFloat = Reader.NameTable.Add(@"CrmFloat");
            this.id19_PrivilegeId = Reader.NameTable.Add(@"PrivilegeId");
            this.id32_activityparty = Reader.NameTable.Add(@"activityparty");
            this.id25_EntityName = Reader.NameTable.Add(@"EntityName");
            this.id54_dsc = Reader.NameTable.Add(@"dsc");
            // id24_Item is the namespace of the entity, collection and property types, kept apart
            // from id3_Item so the same local name can mean different things in each.
            this.id24_Item = Reader.NameTable.Add(@"http://schemas.microsoft.com/crm/2006/WebServices");
            this.id68_CrmNumberProperty = Reader.NameTable.Add(@"CrmNumberProperty");
            this.id49_date = Reader.NameTable.Add(@"date");
            this.id58_CrmBoolean = Reader.NameTable.Add(@"CrmBoolean");
            this.id67_UniqueIdentifierProperty = Reader.NameTable.Add(@"UniqueIdentifierProperty");
            this.id74_OwnerProperty = Reader.NameTable.Add(@"OwnerProperty");
            this.id23_BusinessEntityCollection = Reader.NameTable.Add(@"BusinessEntityCollection");
            this.id31_DynamicEntity = Reader.NameTable.Add(@"DynamicEntity");
            this.id15_RolePrivileges = Reader.NameTable.Add(@"RolePrivileges");
            this.id81_CrmMoney = Reader.NameTable.Add(@"CrmMoney");
            this.id82_Status = Reader.NameTable.Add(@"Status");
            this.id45_scheduledend = Reader.NameTable.Add(@"scheduledend");
            this.id30_BusinessEntity = Reader.NameTable.Add(@"BusinessEntity");
            this.id36_donotemail = Reader.NameTable.Add(@"donotemail");
            this.id70_DynamicEntityArrayProperty = Reader.NameTable.Add(@"DynamicEntityArrayProperty");
            this.id33_activityid = Reader.NameTable.Add(@"activityid");
            this.id66_CrmDateTimeProperty = Reader.NameTable.Add(@"CrmDateTimeProperty");
            this.id50_time = Reader.NameTable.Add(@"time");
            this.id51_Lookup = Reader.NameTable.Add(@"Lookup");
            this.id11_WinOpportunityResponse = Reader.NameTable.Add(@"WinOpportunityResponse");
            this.id16_RolePrivilege = Reader.NameTable.Add(@"RolePrivilege");
            this.id76_StateProperty = Reader.NameTable.Add(@"StateProperty");
            this.id7_WinQuoteResponse = Reader.NameTable.Add(@"WinQuoteResponse");
            this.id37_donotfax = Reader.NameTable.Add(@"donotfax");
            this.id65_CrmBooleanProperty = Reader.NameTable.Add(@"CrmBooleanProperty");
            this.id61_Properties = Reader.NameTable.Add(@"Properties");
            this.id57_formattedvalue = Reader.NameTable.Add(@"formattedvalue");
            this.id9_SetStateDynamicEntityResponse = Reader.NameTable.Add(@"SetStateDynamicEntityResponse");
            this.id42_participationtypemask = Reader.NameTable.Add(@"participationtypemask");
            this.id41_exchangeentryid = Reader.NameTable.Add(@"exchangeentryid");
            this.id46_scheduledstart = Reader.NameTable.Add(@"scheduledstart");
            // id17_Item is used only by Read3_RolePrivilege and its two children.
            this.id17_Item = Reader.NameTable.Add(@"http://schemas.microsoft.com/crm/2006/CoreTypes");
            this.id63_CrmFloatProperty = Reader.NameTable.Add(@"CrmFloatProperty");
            this.id85_Customer = Reader.NameTable.Add(@"Customer");
            this.id47_CrmDateTime = Reader.NameTable.Add(@"CrmDateTime");
            this.id44_resourcespecid = Reader.NameTable.Add(@"resourcespecid");
            this.id35_addressused = Reader.NameTable.Add(@"addressused");
            this.id69_CustomerProperty = Reader.NameTable.Add(@"CustomerProperty");
            this.id87_UniqueIdentifier = Reader.NameTable.Add(@"UniqueIdentifier");
            this.id88_CrmDecimal = Reader.NameTable.Add(@"CrmDecimal");
            this.id62_Property = Reader.NameTable.Add(@"Property");
            this.id20_UserId = Reader.NameTable.Add(@"UserId");
            this.id13_LoseOpportunityResponse = Reader.NameTable.Add(@"LoseOpportunityResponse");
            this.id64_CrmDecimalProperty = Reader.NameTable.Add(@"CrmDecimalProperty");
            this.id1_Response = Reader.NameTable.Add(@"Response");
            this.id27_PagingCookie = Reader.NameTable.Add(@"PagingCookie");
            this.id8_RetrieveMultipleResponse = Reader.NameTable.Add(@"RetrieveMultipleResponse");
            this.id10_WhoAmIResponse = Reader.NameTable.Add(@"WhoAmIResponse");
            this.id48_IsNull = Reader.NameTable.Add(@"IsNull");
            // id2_Item is added to the table like the others, so attribute namespaces compare by
            // reference too.
            this.id2_Item = Reader.NameTable.Add(@"");
            this.id12_FulfillSalesOrderResponse = Reader.NameTable.Add(@"FulfillSalesOrderResponse");
            this.id73_LookupProperty = Reader.NameTable.Add(@"LookupProperty");
            this.id34_activitypartyid = Reader.NameTable.Add(@"activitypartyid");
            this.id4_CancelSalesOrderResponse = Reader.NameTable.Add(@"CancelSalesOrderResponse");
            // The last four atoms carry numbers already used by property-type fields above; they
            // are separate fields, and each holds its own name.
            this.id75_InitializeFromResponse = Reader.NameTable.Add(@"InitializeFromResponse");
            this.id76_Entity = Reader.NameTable.Add(@"Entity");
            this.id77_ConvertQuoteToSalesOrderResponse = Reader.NameTable.Add(@"ConvertQuoteToSalesOrderResponse");
            this.id78_CreateResponse = Reader.NameTable.Add(@"CreateResponse");
        }
    }
}
