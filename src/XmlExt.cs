/*
 * Extension methods that expose XmlDocument and XmlNode properties, and the attribute at a given
 * index, as method calls.
 */
using System;
using System.Xml;

internal static class XmlExt
{
	public static XmlNameTable NameTable(this XmlDocument @this)
	{
		return @this.NameTable;
	}

	public static string InnerText(this XmlNode element)
	{
		return element.InnerText;
	}

	public static string InnerXml(this XmlNode element)
	{
		return element.InnerXml;
	}

	public static XmlAttribute Attribute(this XmlNode element, int index)
	{
		return element.Attributes[index];
	}
}
