/*
 * Wraps each sync-service call in an Atom entry and unwraps the reply the same way. On the way
 * out, the base class writes the normal request into a memory buffer. That buffer is
 * base64-encoded into a BodyBinary property, next to a Url built from the action and a new Guid.
 * On the way in, BodyBinary is found under entry/content/properties, decoded, and parsed as a new
 * XML document that the base reading logic consumes. BeginInvoke and ReadRawResponse both go
 * through GetInnerReader, so callers only see the inner XML.
 */
namespace MobileCrm.Data.WebService.Xrm
{
  using System;
  using System.Collections.Generic;
  using System.Xml;
  using MobileCrm.Data.WebService.Crm2011;

  public class GalraraService : XrmService
  {
    /// <summary>
    /// Sent with every call; the same dictionary instance is returned each time.
    /// </summary>
    private Dictionary<string, string> m_customHeaders = new Dictionary<string, string>
    {
      { "X-Requested-With", "XMLHttpRequest" },
      { "Content-Type", "application/xml" },
    };

    protected override IDisposable BeginInvoke(string action, object context, Action<XmlWriter, object> writeXml, out XmlReader reader)
    {
      XmlReader outerReader;
      // The inner body is fully decoded into memory before the outer response scope is disposed,
      // so the inner reader stays usable after the using block closes. That inner reader is also
      // the disposable handed back.
      using (base.BeginInvoke(action, context, writeXml, out outerReader))
        return reader = GetInnerReader(outerReader);
    }

    protected override Dictionary<string, string> GetCustomHeaders()
    {
      return m_customHeaders;
    }

    protected override string WriteRawRequest(XmlWriter writer, string action, object context, Action<XmlWriter, object> writeRequest)
    {
      const string atom = "http://www.w3.org/2005/Atom";
      const string meta = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";
      const string data = "http://schemas.microsoft.com/ado/2007/08/dataservices";
      writer.WriteStartElement("entry", atom);
      writer.WriteAttributeString("xmlns", "d", null, data);
      writer.WriteAttributeString("xmlns", "m", null, meta);

      writer.WriteStartElement("content", atom);
      writer.WriteAttributeString("type", "application/xml");

      writer.WriteStartElement("m", "properties", meta);
      // A fresh Guid is written on every call, so two identical requests still carry different
      // Guid values.
      writer.WriteElementString("d", "Url", data, "/rest/v1/data/GALRARA" + action);
      writer.WriteElementString("d", "Guid", data, Guid.NewGuid().ToString());
      using (var stream = new System.IO.MemoryStream())
      {
        XmlWriter innerWriter = XmlWriter.Create(stream);
        base.WriteRawRequest(innerWriter, action, context, writeRequest);
        innerWriter.Flush();
        stream.Flush();
        var bytes = stream.ToArray();
        // A buffer of three bytes or fewer counts as no body and is sent as an empty base64
        // string.
        if (bytes.Length <= 3)
          bytes = new byte[0];
        writer.WriteElementString("d", "BodyBinary", data, Convert.ToBase64String(bytes));
      }
      writer.WriteEndElement(); // properties
      writer.WriteEndElement(); // content
      writer.WriteEndElement(); // entry

      return null;
    }

    protected override object ReadRawResponse(XmlReader reader, Func<XmlReader, object> readResponse)
    {
      reader = GetInnerReader(reader);

      return readResponse(reader);
    }

    private XmlReader GetInnerReader(XmlReader reader)
    {
      var st = WsdlHelper.ReadXPathValue2(reader, 0, new[] { "entry", "content", "properties", "BodyBinary" });
      // This throws if the extracted text is not valid base64. The decoded bytes become a
      // standalone document, read with comments, processing instructions and whitespace dropped.
      var bytes = Convert.FromBase64String(st);
      return XmlReader.Create(new System.IO.MemoryStream(bytes), new XmlReaderSettings()
      {
        IgnoreComments = true,
        IgnoreProcessingInstructions = true,
        IgnoreWhitespace = true
      });
    }

    private static void SkipToContent(XmlReader reader)
    {
      reader.ReadStartElement("entry");
      if (SkipToElement(reader, "content"))
      {
        reader.ReadStartElement();
        if (SkipToElement(reader, "properties"))
        {
          reader.ReadStartElement();
          if (SkipToElement(reader, "BodyBinary"))
          {
            reader.ReadStartElement();
            return;
          }
        }
      }

      throw new InvalidOperationException("Invalid response");
    }

    private static bool SkipToElement(XmlReader reader, string elementName)
    {
      const XmlNodeType endElement = XmlNodeType.EndElement;
      while (reader.NodeType != endElement)
      {
        if (reader.LocalName == elementName)
          return true;
        reader.Skip();
      }
      return false;
    }
  }
}
