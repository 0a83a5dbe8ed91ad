/*
 * Obtains a federated security token for a user by trying identity provider URLs in turn. As a
 * last resort it reads a WS-Policy-annotated WSDL metadata document to find a suitable endpoint.
 * TryAuthenticateCustomADFS drives the attempts, and GetIdentityProviderEndpoint streams the
 * metadata through nested ReadElements calls. Policy, TransportBinding,
 * SignedEncryptedSupportingTokens, Binding and Endpoint each parse their own element and leave the
 * reader just past it. A policy is kept only if IsValidPolicy finds every type in CrmAssertions
 * among its assertions, and a port is chosen when its binding references a kept policy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Security.Cryptography;

namespace MobileCrm.Data.WebService.Crm2011
{
    internal class AdfsHelper
    {
        /// <summary>
        /// Assertion types a metadata policy must contain, at any nesting depth, for ports bound to
        /// it to be usable. Callers pass IsValidPolicy a copy because that method removes entries
        /// from the set it receives.
        /// </summary>
        static HashSet<PolicyType> CrmAssertions = new HashSet<PolicyType> { PolicyType.TransportBinding, PolicyType.SignedEncryptedSupportingTokens };

        /// <summary>
        /// Tries up to three URLs, from most to least specific: homeRealm when given (i = 2), then
        /// the STS URL from the realm lookup for userName (i = 1), then the endpoint found in the
        /// realm's metadata (i = 0). The first successful Issue returns its token. A failure is
        /// swallowed while a later step remains and rethrown on the last one. Returns null when no
        /// step yields a non-empty URL, e.g. an empty STS URL and no metadata URL.
        /// </summary>
        internal static SecurityToken TryAuthenticateCustomADFS(string authToken, string userName, string homeRealm)
        {
            // Starting index: 2 includes the homeRealm attempt, while 1 begins at the realm
            // lookup.
            int index = String.IsNullOrEmpty(homeRealm) ? 1 : 2;
            RealmInfo info = null;
            for (int i = index; i >= 0; --i)
            {
                string url = null;
                if (i == 2)
                {
                    url = homeRealm;
                }
                else if (i == 1)
                {
                    // Always runs before i = 0, so info is set whenever the metadata branch reads
                    // it; with homeRealm given, info is still null during the i = 2 attempt.
                    info = RealmInfo.Query(userName);
                    url = info.STSAuthURL;
                }
                else if (i == 0 && !String.IsNullOrEmpty(info.MetadataUrl))
                {
                    url = GetIdentityProviderEndpoint(info.MetadataUrl);
                }

                if (!String.IsNullOrEmpty(url))
                {
                    try
                    {
                        SecurityToken token = FederationService.Issue(null, url, "urn:federation:MicrosoftOnline", authToken, "http://docs.oasis-open.org/ws-sx/ws-trust/200512/Bearer");
                        return token;
                    }
                    catch
                    {
                        // && binds tighter than ||, so this rethrows on the metadata attempt, or
                        // on the STS attempt when no metadata URL leaves another try. A failed
                        // homeRealm attempt never rethrows, so control falls through to the realm
                        // lookup.
                        if (i == 0 || i == 1 && String.IsNullOrEmpty(info.MetadataUrl))
                            throw;
                    }
                }
            }

            return null;
        }

        private static string GetIdentityProviderEndpoint(string metadataUrl)
        {
            // Downloads the metadata and parses it in one forward pass, collecting qualifying
            // policies by Id, bindings by name and service ports in document order. It then
            // returns the URI of the first port whose binding references a kept policy, or null
            // when none does.
            return Http.Execute<string>(metadataUrl, true, null, null, stream =>
                {
                    var policies = new Dictionary<string, Policy>();
                    var bindings = new Dictionary<string, Binding>();
                    var endpoints = new List<Endpoint>();

                    using (var xml = XmlReader.Create(stream, new XmlReaderSettings
                            {
                                IgnoreComments = true,
                                IgnoreProcessingInstructions = true,
                                IgnoreWhitespace = true
                            }))
                    {
                        ReadElements(xml, "definitions", Namespaces.Wsdl.NamespaceUri, xml2 =>
                            {
                                if (xml2.LocalName == "Policy" && xml2.NamespaceURI == Namespaces.Wsp.NamespaceUri)
                                {
                                    var policy = Policy.Read(xml2, xml2.LocalName);
                                    // A fresh copy of CrmAssertions is made for each policy, since
                                    // IsValidPolicy consumes it. Policies that fail the check are
                                    // read but not stored, and Dictionary.Add throws on a second
                                    // stored policy with the same Id.
                                    if (policy != null && IsValidPolicy(policy, new HashSet<PolicyType>(CrmAssertions)))
                                        policies.Add(policy.Id, policy);
                                }
                                else if (xml2.LocalName == "binding" && xml2.NamespaceURI == Namespaces.Wsdl.NamespaceUri)
                                {
                                    var binding = Binding.Read(xml2);
                                    if (binding != null)
                                        bindings.Add(binding.Id, binding);
                                }
                                else if (xml2.LocalName == "service" && xml2.NamespaceURI == Namespaces.Wsdl.NamespaceUri)
                                    ReadElements(xml2, "service", Namespaces.Wsdl.NamespaceUri, xml3 =>
                                        {
                                            // Only wsdl:port children of a service are parsed;
                                            // returning false lets ReadElements skip any other
                                            // child.
                                            if (xml3.LocalName == "port" && xml3.NamespaceURI == Namespaces.Wsdl.NamespaceUri)
                                            {
                                                var endpoint = Endpoint.Read(xml3);
                                                if (endpoint != null)
                                                    endpoints.Add(endpoint);
                                                return true;
                                            }
                                            return false;
                                        });
                                else
                                    return false;
                                // Reached only after one of the branches above has consumed the
                                // whole element, so ReadElements must not skip it.
                                return true;
                            });
                    }

                    foreach (Endpoint endpoint in endpoints)
                    {
                        Binding binding;
                        // PolicyId is null when the binding had no local PolicyReference; such
                        // ports are passed over, as are ports whose binding name was never read.
                        if (bindings.TryGetValue(endpoint.Binding, out binding) && binding.PolicyId != null && policies.ContainsKey(binding.PolicyId))
                            return endpoint.Uri;
                    }

                    return null;
                });
        }

        /// <summary>
        /// Reads the start tag name/ns, then hands each child element to consumer until the
        /// matching end tag. The consumer returns true only after advancing the reader past that
        /// child; returning false leaves the reader on it, and the subtree is skipped here.
        /// ReadStartElement throws XmlException when the current element does not match name and
        /// ns.
        /// </summary>
        static void ReadElements(XmlReader xml, string name, string ns, Func<XmlReader, bool> consumer)
        {
            xml.ReadStartElement(name, ns);
            while (xml.NodeType != XmlNodeType.EndElement)
            {
                if (xml.NodeType == XmlNodeType.Element && !consumer(xml))
                    xml.Skip();
            }
            xml.ReadEndElement();
        }

        /// <summary>
        /// Values come from Enum.TryParse on element local names. Policy and All both equal 0, so
        /// an All element parses to the same value as Policy. IsValidPolicy therefore treats All as
        /// a nestable sub-policy without naming it.
        /// </summary>
        enum PolicyType
        {
            // order is important
            Policy,
            All = 0,
            ExactlyOne,
            TransportBinding,
            SignedEncryptedSupportingTokens,
            UsernameToken,
            Wss11,
        }

        /// <summary>
        /// Namespace URIs compared against NamespaceURI during parsing. Wssp11 and Wssp12 are two
        /// versions of the security policy namespace that share a prefix, so elements are told
        /// apart only by URI.
        /// </summary>
        static class Namespaces
        {
            public static class Soap12
            {
                public const string NamespaceUri = "http://schemas.xmlsoap.org/wsdl/soap12/";
                public const string Prefix = "soap12";
            }

            public static class Wsa
            {
                public const string NamespaceUri = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
                public const string Prefix = "wsa";
            }

            public static class Wsa10
            {
                public const string NamespaceUri = "http://www.w3.org/2005/08/addressing";
                public const string Prefix = "wsa10";
            }

            public static class Wsdl
            {
                public const string NamespaceUri = "http://schemas.xmlsoap.org/wsdl/";
                public const string Prefix = "wsdl";
            }

            public static class Wsp
            {
                public const string NamespaceUri = "http://schemas.xmlsoap.org/ws/2004/09/policy";
                public const string Prefix = "wsp";
            }

            public static class Wssp11
            {
                public const string NamespaceUri = "http://schemas.xmlsoap.org/ws/2005/07/securitypolicy";
                public const string Prefix = "sp";
            }

            public static class Wssp12
            {
                public const string NamespaceUri = "http://docs.oasis-open.org/ws-sx/ws-securitypolicy/200702";
                public const string Prefix = "sp";
            }

            public static class Wsu
            {
                public const string NamespaceUri = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
                public const string Prefix = "wsu";
            }
        }

        /// <summary>
        /// Node of a parsed policy tree. Type comes from the element name and Id from wsu:Id; Id is
        /// null when that attribute is absent and always null for the subclasses. Assertions holds
        /// the recognised children.
        /// </summary>
        class Policy
        {
            public PolicyType Type;
            public string Id;
            public List<Policy> Assertions;

            protected Policy(PolicyType type, string id)
            {
                Type = type;
                Id = id;
                Assertions = new List<Policy>();
            }

            /// <summary>
            /// Returns null, without moving the reader, when the local name is not a PolicyType
            /// name. Otherwise it reads the whole element named name, including its children.
            /// </summary>
            public static Policy Read(XmlReader xmlReader, string name)
            {
                PolicyType type;
                if (!Enum.TryParse(xmlReader.LocalName, out type))
                    return null;

                string id = xmlReader.GetAttribute("Id", Namespaces.Wsu.NamespaceUri);
                var policy = new Policy(type, id);
                policy.ReadAssersions(xmlReader, name);
                return policy;
            }

            /// <summary>
            /// Recognised children are wsp:Policy, wsp:All and wsp:ExactlyOne (read recursively),
            /// TransportBinding in either security policy namespace, and
            /// SignedEncryptedSupportingTokens in the 2007/02 one. These return true even when
            /// their reader yields null, because the element is already consumed; a null result is
            /// just not added. Anything else is skipped.
            /// </summary>
            void ReadAssersions(XmlReader xmlReader, string name)
            {
                ReadElements(xmlReader, name, Namespaces.Wsp.NamespaceUri, xml =>
                {
                    bool accepted = true;
                    Policy policy = null;
                    if ((xml.LocalName == "Policy" || xml.LocalName == "All" || xml.LocalName == "ExactlyOne")
                        && xml.NamespaceURI == Namespaces.Wsp.NamespaceUri)
                        policy = Policy.Read(xmlReader, xml.LocalName);
                    else if (xml.LocalName == "TransportBinding"
                        && (xml.NamespaceURI == Namespaces.Wssp11.NamespaceUri || xml.NamespaceURI == Namespaces.Wssp12.NamespaceUri))
                        policy = TransportBinding.Read(xml, xml.NamespaceURI);
                    else if (xml.LocalName == "SignedEncryptedSupportingTokens" && xml.NamespaceURI == Namespaces.Wssp12.NamespaceUri)
                        policy = SignedEncryptedSupportingTokens.Read(xml);
                    else
                        accepted = false;

                    if (policy != null)
                        Assertions.Add(policy);

                    return accepted;
                });
            }
        }

        /// <summary>
        /// TransportBinding assertion that counts only when its nested policy has both a Strict
        /// layout and IncludeTimestamp.
        /// </summary>
        class TransportBinding : Policy
        {
            public bool StrictLayout { get; set; }
            public bool IncludeTimestamp { get; set; }

            TransportBinding() : base(PolicyType.TransportBinding, null)
            {
                StrictLayout = false;
                IncludeTimestamp = false;
            }

            /// <summary>
            /// Expects TransportBinding wrapping a single wsp:Policy in namespace ns. Returns null
            /// unless both flags were seen, so a looser binding is consumed but never added as an
            /// assertion.
            /// </summary>
            public static TransportBinding Read(XmlReader xmlReader, string ns)
            {
                var binding = new TransportBinding();
                xmlReader.ReadStartElement("TransportBinding", ns);
                ReadElements(xmlReader, "Policy", Namespaces.Wsp.NamespaceUri, xml =>
                    {
                        // Layout is fully consumed here (start tag, inner wsp:Policy and end tag),
                        // so true is returned. Every child of its inner policy is skipped after
                        // the check for Strict.
                        if (xml.LocalName == "Layout" && xmlReader.NamespaceURI == ns)
                        {
                            //<wsp:Policy><wssp:Strict /></wsp:Policy>
                            xml.ReadStartElement("Layout", ns);
                            ReadElements(xml, "Policy", Namespaces.Wsp.NamespaceUri, x =>
                                {
                                    if (xml.LocalName == "Strict" && xmlReader.NamespaceURI == ns)
                                        binding.StrictLayout = true;
                                    xml.Skip();
                                    return true;
                                });
                            xml.ReadEndElement();
                            return true;
                        }
                        // IncludeTimestamp only sets a flag; returning false makes ReadElements
                        // skip the element.
                        if (xml.LocalName == "IncludeTimestamp" && xmlReader.NamespaceURI == ns)
                            binding.IncludeTimestamp = true;
                        return false;
                    });
                xmlReader.ReadEndElement();
                if (!binding.IncludeTimestamp || !binding.StrictLayout)
                    binding = null;
                return binding;
            }
        }

        class SignedEncryptedSupportingTokens : Policy
        {
            public bool UsernameToken { get; set; }

            SignedEncryptedSupportingTokens() : base(PolicyType.SignedEncryptedSupportingTokens, null)
            {
                UsernameToken = false;
            }

            /// <summary>
            /// Returns null unless the nested wsp:Policy has a UsernameToken child in the 2007/02
            /// namespace. That child's own content is not inspected and is skipped.
            /// </summary>
            public static SignedEncryptedSupportingTokens Read(XmlReader xmlReader)
            {
                var token = new SignedEncryptedSupportingTokens();

                xmlReader.ReadStartElement("SignedEncryptedSupportingTokens", Namespaces.Wssp12.NamespaceUri);
                ReadElements(xmlReader, "Policy", Namespaces.Wsp.NamespaceUri, xml =>
                {
                    if (xml.LocalName == "UsernameToken" && xmlReader.NamespaceURI == Namespaces.Wssp12.NamespaceUri)
                        token.UsernameToken = true;
                    return false;
                });
                xmlReader.ReadEndElement();

                if (!token.UsernameToken)
                    token = null;
                return token;
            }
        }

        class Binding
        {
            public string Id;
            public string PolicyId;

            Binding(string id)
            {
                Id = id;
            }

            /// <summary>
            /// Id is the binding's name attribute, which ports refer to. Every child is inspected,
            /// then skipped. For a wsp:PolicyReference, a URI such as #P1 sets PolicyId to P1,
            /// while a URI not starting with # throws. If several references are present, the last
            /// one wins.
            /// </summary>
            public static Binding Read(XmlReader xmlReader)
            {
                var id = xmlReader.GetAttribute("name");
                var binding = new Binding(id);

                ReadElements(xmlReader, "binding", Namespaces.Wsdl.NamespaceUri, xml =>
                {
                    if (xml.LocalName == "PolicyReference" && xml.NamespaceURI == Namespaces.Wsp.NamespaceUri)
                    {
                        string uri = xmlReader.GetAttribute("URI");
                        if (uri[0] == '#')
                            binding.PolicyId = uri.Remove(0, 1);
                        else
                            throw new Exception("ADFS: External policy reference is not supported.");
                    }
                    return false;
                });

                return binding;
            }
        }

        class Endpoint
        {
            public string Binding;
            public string Uri;

            Endpoint()
            {
            }

            /// <summary>
            /// The binding attribute loses everything up to its first colon, e.g. tns:B1 becomes
            /// B1, so it matches Binding.Id. The address comes from a WS-Addressing
            /// EndpointReference when present, else from the soap12:address location. With neither,
            /// null is returned and the port is not collected.
            /// </summary>
            public static Endpoint Read(XmlReader xmlReader)
            {
                var endpoint = new Endpoint();
                string binding = xmlReader.GetAttribute("binding");
                int index = binding.IndexOf(':');
                if (index != -1)
                    binding = binding.Remove(0, index + 1);
                endpoint.Binding = binding;

                string wsaEndpoint = null, soap12Endpoint = null;
                ReadElements(xmlReader, "port", Namespaces.Wsdl.NamespaceUri, xml =>
                {
                    if (xml.LocalName == "EndpointReference" &&
                        (xml.NamespaceURI == Namespaces.Wsa10.NamespaceUri || xml.NamespaceURI == Namespaces.Wsa.NamespaceUri))
                    {
                        wsaEndpoint = ReadEndpointReference(xml);
                        return true;
                    }
                    if (xml.LocalName == "address" && xml.NamespaceURI == Namespaces.Soap12.NamespaceUri)
                        soap12Endpoint = xml.GetAttribute("location");
                    return false;
                });
                endpoint.Uri = wsaEndpoint ?? soap12Endpoint;

                if (String.IsNullOrEmpty(endpoint.Uri))
                    endpoint = null;
                return endpoint;
            }
        }

        /// <summary>
        /// Checks a level's concrete assertions before descending: any in the required set are
        /// removed, and true is returned as soon as the set is empty. Sub-policies (Policy, All,
        /// ExactlyOne) are searched afterwards with the same set. Example with CrmAssertions: a
        /// Policy holding ExactlyOne → All → {TransportBinding, SignedEncryptedSupportingTokens}
        /// finds nothing at the top, recurses twice, removes both and returns true. Because the set
        /// is shared, types found at outer levels or in earlier branches stay removed for later
        /// ones.
        /// </summary>
        static bool IsValidPolicy(Policy policy, HashSet<PolicyType> requiredAssertions)
        {
            var circularSubPolicies = new List<Policy>();
            foreach (Policy assertion in policy.Assertions)
            {
                if (assertion.Type == PolicyType.Policy || assertion.Type == PolicyType.ExactlyOne)
                    circularSubPolicies.Add(assertion);
                else if (requiredAssertions.Contains(assertion.Type))
                {
                    requiredAssertions.Remove(assertion.Type);
                    if (requiredAssertions.Count == 0)
                        return true;
                }
            }

            return circularSubPolicies.Any(p => IsValidPolicy(p, requiredAssertions));
        }

        /// <summary>
        /// Reads an EndpointReference in whatever namespace the reader is on. Address children in
        /// wsa10 or wsa are read as text and others are skipped; true is returned because the
        /// reader has already moved past them.
        /// </summary>
        static string ReadEndpointReference(XmlReader xmlReader)
        {
            string wsa10Endpoint = null, wsaEndpoint = null;
            ReadElements(xmlReader, "EndpointReference", xmlReader.NamespaceURI, xml =>
            {
                if (xml.LocalName == "Address")
                {
                    if (xml.NamespaceURI == Namespaces.Wsa10.NamespaceUri)
                        wsa10Endpoint = xml.ReadElementContentAsString();
                    else if (xml.NamespaceURI == Namespaces.Wsa.NamespaceUri)
                        wsaEndpoint = xml.ReadElementContentAsString();
                    else
                        xml.Skip();
                    return true;
                }
                return false;
            });

            // Return the WS-Addressing 1.0 endpoint if both were present
            return wsa10Endpoint ?? wsaEndpoint;
        }
    }
}
