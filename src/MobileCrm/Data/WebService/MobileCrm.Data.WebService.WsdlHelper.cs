/*
 * Forward-only XmlReader helpers for walking service metadata. They read an organization trust
 * block's LiveEndpoint and AppliesTo, move to or past elements, unwind nested levels, and follow a
 * path of local names to an element's text. Each helper except ReadToFollowing works among
 * siblings and stops at the parent's end tag.
 */
using Renvaren.Data;
using System;
using System.Xml;

namespace MobileCrm.Data.WebService
{
	internal class WsdlHelper
	{
		/// <summary>
		/// Both outputs stay null when their elements are absent. The block's start and end tags
		/// are both consumed.
		/// </summary>
		private static void ReadOrgTrust(XmlReader reader, out string authUrl, out string authId)
		{
			authUrl = null;
			authId = null;
			reader.ReadStartElement();
			while (reader.NodeType != XmlNodeType.EndElement)
			{
				switch (reader.LocalName)
				{
				case "LiveEndpoint":
					authUrl = reader.ReadElementContentAsString();
					break;
				case "AppliesTo":
					authId = reader.ReadElementContentAsString();
					break;
				default:
					reader.Skip();
					break;
				}
			}
			reader.ReadEndElement();
		}

		/// <summary>
		/// For each level, skips the remaining siblings and consumes the end tag. Depth 2 leaves
		/// the reader after the grandparent's end tag.
		/// </summary>
		private static void ReadUntilEnd(XmlReader reader, int depth)
		{
			for (int i = 0; i < depth; i++)
			{
				while (reader.NodeType != XmlNodeType.EndElement)
				{
					reader.Skip();
				}
				reader.ReadEndElement();
			}
		}

		/// <summary>
		/// Searches siblings only and leaves the reader on the match. It returns false at the
		/// parent's end tag.
		/// </summary>
		private static bool SkipToElement(XmlReader reader, string elementName)
		{
			while (reader.NodeType != XmlNodeType.EndElement)
			{
				if (reader.LocalName == elementName)
				{
					return true;
				}
				reader.Skip();
			}
			return false;
		}

		/// <summary>
		/// Unlike SkipToElement, it descends into any depth in document order and returns false at
		/// the end of input.
		/// </summary>
		private static bool ReadToFollowing(XmlReader reader, string elementName)
		{
			while (reader.Read())
			{
				if (reader.NodeType == XmlNodeType.Element && string.Equals(elementName, reader.LocalName))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Follows path from index pos among siblings. For ("a","b","c") it enters a non-empty "a",
		/// recurses to "b", and returns the text of "c". Each entered level skips its remaining
		/// siblings and consumes its end tag, so the reader ends after "a". A missing step returns
		/// null.
		/// </summary>
		public static string ReadXPathValue2(XmlReader reader, int pos, params string[] path)
		{
			while (reader.NodeType != XmlNodeType.EndElement)
			{
				if (reader.LocalName == path[pos] && !reader.IsEmptyElement)
				{
					if (pos == path.Length - 1)
					{
						return reader.ReadElementContentAsString();
					}
					reader.ReadStartElement();
					string result = ReadXPathValue2(reader, pos + 1, path);
					while (reader.NodeType != XmlNodeType.EndElement)
					{
						reader.Skip();
					}
					reader.ReadEndElement();
					return result;
				}
				reader.Skip();
			}
			return null;
		}
	}
}
