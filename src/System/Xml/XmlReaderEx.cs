/*
 * Adds XmlReader helpers for reading simple element content. ReadElementString checks that the
 * reader is on an element, consumes its start tag, text and end tag, and hands the text gathering
 * to ReadString. ReadString concatenates consecutive textual nodes as judged by IsTextualNode.
 */
namespace System.Xml;

public static class XmlReaderEx
{
    public static DateTime ReadElementContentAsDateTime(this XmlReader reader)
    {
        // DateTime.Parse uses the current culture, so the same element text can parse differently
        // on differently configured machines.
        return DateTime.Parse(reader.ReadElementContentAsString());
    }

    public static string? ReadElementString(this XmlReader @this)
    {
        // Starts empty so that a self-closing element such as <a/> yields an empty string once the
        // reader has moved past it.
        string? result = string.Empty;
        if (@this.MoveToContent() != XmlNodeType.Element) throw new XmlException("Invalid node type");

        bool isEmptyElement = @this.IsEmptyElement;
        @this.Read();
        if (!isEmptyElement)
        {
            result = @this.ReadString();
            // For <a>hi</a> the result is "hi", and the end tag is consumed. For <a>hi<b/></a>, a
            // child element follows the text, so this throws.
            if (@this.NodeType != XmlNodeType.EndElement) throw new XmlException("Xml_UnexpectedNodeInSimpleContent");
            @this.Read();
        }
        return result;
    }

    public static string ReadString(this XmlReader @this)
    {
        if (@this.ReadState != ReadState.Interactive)
        {
            return string.Empty;
        }
        // Moves back from an attribute to its owning element so that the element checks below
        // apply.
        @this.MoveToElement();
        if (@this.NodeType == XmlNodeType.Element)
        {
            if (@this.IsEmptyElement)
                return string.Empty;
            else if (!@this.Read())
                throw new InvalidOperationException("Xml_InvalidOperation");
            else if (@this.NodeType == XmlNodeType.EndElement)
                return string.Empty;
        }
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        // Stops at the first non-textual node and leaves the reader positioned on it, so the
        // caller can check for an end tag.
        while (IsTextualNode(@this.NodeType))
        {
            stringBuilder.Append(@this.Value);
            if (!@this.Read())
                break;
        }
        return stringBuilder.ToString();
    }

    public static bool IsTextualNode(XmlNodeType nodeType)
    {
        // Returns true when the bit at position nodeType is set in the fixed mask.
        return ((24600L & (1L << (int)nodeType)) != 0L);
    }
}
