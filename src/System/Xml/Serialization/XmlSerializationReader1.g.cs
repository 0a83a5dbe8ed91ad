namespace System.Xml.Serialization
{
    using System.Xml;
    using System.Xml.Serialization;
    public class XmlSerializationReader1
    {
        private System.Xml.XmlReader m_reader;

        public System.Xml.XmlReader Reader { get { return m_reader; } set { m_reader = value; InitIDs(); } }

        protected virtual void InitCallbacks() { }
        protected virtual void InitIDs() { }
        protected System.Xml.XmlQualifiedName GetXsiType() {
            string type = m_reader.GetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance");
            if (type == null)
                return null;

            type = m_reader.NameTable.Add(type);
            if (type.IndexOf(':') < 0) {
                string ns = m_reader.NamespaceURI;
                if (string.IsNullOrEmpty(ns))
                    ns = "http://schemas.microsoft.com/crm/2007/WebServices";

                ns = m_reader.NameTable.Add(ns);
                return new XmlQualifiedName(type, ns);
            }
            return new XmlQualifiedName(type);
        }

        protected bool ReadNull() {
            if (m_reader.GetAttribute("nil", "http://www.w3.org/2001/XMLSchema-instance") != null || m_reader.GetAttribute("null", "http://www.w3.org/2001/XMLSchema-instance") != null) {
                m_reader.Read();
                return true;
            }
            else
                return false;
        }

        protected string ReadString(string value, bool trim) {
            string strVal = Reader.ReadString();
            if (strVal != null && trim)
                strVal = strVal.Trim();
            if (value == null || value.Length == 0)
                return strVal;
            else
                return value + strVal;
        }

        protected Exception CreateUnknownTypeException(XmlQualifiedName name) { return new InvalidOperationException("Unknown XML Node " + name); }
        protected Exception CreateUnknownNodeException() { return new InvalidOperationException("Unknown XML Node "); }
        protected Exception CreateAbstractTypeException(string name, string ns) { return new InvalidOperationException("Unknown XML Node " + ns + ":" + name); }
        protected Exception CreateUnknownConstantException(string name, System.Type type) { return new InvalidOperationException("Unknown XML Constant " + type + ":" + name); }
        protected bool IsXmlnsAttribute(string name) { return false; }
        protected void UnknownNode(object parsedObject, string text) { }
        protected void UnknownNode(object parsedObject) { }

        protected int ReaderCount { get { return 1; } }
        protected void CheckReaderCount(ref int r1, ref int r2) {}
        protected void ReadEndElement() { Reader.ReadEndElement(); }

        protected object EnsureArrayIndex(System.Array entityArray, int lastIdx, System.Type arrayType) {
            if (entityArray != null && entityArray.Length > lastIdx)
                return entityArray;

            System.Array newArray = System.Array.CreateInstance(arrayType, lastIdx + 10);
            if (entityArray != null)
                System.Array.Copy(entityArray, newArray, entityArray.Length);
            return newArray;
        }
        protected object ShrinkArray(System.Array source, int length, System.Type elementType, bool flag) {
            System.Array newArray = System.Array.CreateInstance(elementType, length);
            if (source != null)
                System.Array.Copy(source, newArray, System.Math.Min(source.Length, length));
            return newArray;
        }
    }
}
