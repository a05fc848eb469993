using System.Xml;
using System.IO;

namespace Keysight.CommunicationsFabric.Protocol
{
	/// <summary>
	/// Decode XML into a nested ArgMap.
	/// </summary>
    public static class ArgMapXml
	{
		/// <summary>
		/// Decode an xml document into an ArgMap. Each element in the document
		/// becomes a nested ArgMap with the element's "name", a "text" entry
		/// with the text of the element, a "children" entry with
		/// a list of nested xml element ArgMaps, and an "attrs" entry
		/// with an ArgMap of the element's attributes.
		/// </summary>
		/// <param name="xml">text of xml document to decode</param>
		/// <returns>decoded xml document as nested ArgMap</returns>
        public static ArgMap Decode(string xml) {
			return Decode(xml, null);
		}
		
		/// <summary>
		/// Decode an xml document into an ArgMap. Each element in the document
		/// becomes a nested ArgMap with the element's "name", a "text" entry
		/// with the text of the element, a "children" entry with
		/// a list of nested xml element ArgMaps, and an "attrs" entry
		/// with an ArgMap of the element's attributes.
		/// </summary>
		/// <param name="xml">text of xml document to decode</param>
		/// <param name="fileTag">if not null, add it as "_xfile" to each element ArgMap, together with an id and line information</param>
		/// <returns>decoded xml document as nested ArgMap</returns>
        public static ArgMap Decode(string xml, string fileTag) {
			// The reader is disposed when decoding returns, so the returned map must not depend on
			// it afterwards.
			using (XmlReader reader = XmlReader.Create(new StringReader(xml))) {
				return Decode(reader, fileTag);
			}
		}
		
		/// <summary>
		/// Decode an xml document into an ArgMap. Each element in the document
		/// becomes a nested ArgMap with the element's "name", a "text" entry
		/// with the text of the element, a "children" entry with
		/// a list of nested xml element ArgMaps, and an "attrs" entry
		/// with an ArgMap of the element's attributes.
		/// </summary>
		/// <param name="stream"><see cref="Stream"/> containing an xml document to decode</param>
		/// <param name="fileTag">if not null, add it as "_xfile" to each element ArgMap, together with an id and line information</param>
		/// <returns>decoded xml document as nested ArgMap</returns>
        public static ArgMap Decode(Stream stream, string fileTag) {
			using (XmlReader reader = XmlReader.Create(stream)) {
				return Decode(reader, fileTag);
			}
		}
		
		/// <summary>
		/// Decode an xml document into an ArgMap. Each element in the document
		/// becomes a nested ArgMap with the element's "name", a "text" entry
		/// with the text of the element, a "children" entry with
		/// a list of nested xml element ArgMaps, and an "attrs" entry
		/// with an ArgMap of the element's attributes.
		/// </summary>
		/// <param name="reader">an <see cref="XmlReader"/> to read an xml document from to decode</param>
		/// <param name="fileTag">if not null, add it as "_xfile" to each element ArgMap, together with an id and line information</param>
		/// <returns>decoded xml document as nested ArgMap</returns>
		public static ArgMap Decode(XmlReader reader, string fileTag) {
			// Comments before the root element are counted so that _xid numbering continues after
			// them, even though they are not added to the result.
			var count = 0;
			do {
				// Malformed XML before the root element, or input that ends before one, gives an
				// empty map instead of an exception. Errors raised later, inside Parse, are not
				// caught here.
				try {
					if (!reader.Read()) {
						return new ArgMap();
					}
				}
				catch (XmlException) {
					return new ArgMap();
				}

				if (reader.NodeType == XmlNodeType.Comment) {
					++count;
				}
			} while (reader.NodeType != XmlNodeType.Element);
			return Parse(reader, reader.Name, fileTag, ref count);
		}
		
        private static ArgMap Parse(XmlReader reader, string name, string filetag, ref int idCount)
		{
			ArgMap result = new ArgMap();
			result.Put("name", name);
			if (filetag != null) {
				result.Put("_xfile", filetag);
				// Ids count up through elements and comments in document order. The root gets the
				// number of leading comments, for example 2 after two comments.
				result.Put("_xid", idCount++);
				// This cast requires a reader that implements IXmlLineInfo, as XmlReader.Create's
				// readers do.
				var lineInfo = (IXmlLineInfo) reader;
				if (lineInfo.HasLineInfo()) {
					result.Put("_xline", lineInfo.LineNumber);
					result.Put("_xlinepos", lineInfo.LinePosition);
				}
			}
			var children = new System.Collections.Generic.List<ArgMap>();
			result.Put("children", children);
			var attrs = new ArgMap();
			result.Put("attrs", attrs);
			// A comment node has no attributes or content, so it keeps empty children and attrs
			// and is returned at once. Its text is set by the caller.
			if (reader.NodeType == XmlNodeType.Comment) {
				return result;
			}
			for (int ndx = 0; ndx < reader.AttributeCount; ndx++) {
				reader.MoveToAttribute(ndx);
				attrs.Put(reader.Name, reader.Value);
			}
			// Moves back from the last attribute so that IsEmptyElement and Read operate on the
			// element itself.
			reader.MoveToElement();
			// A self-closing element has no end tag. Reading on here would consume siblings as its
			// children.
			if (!reader.IsEmptyElement) {
				while (reader.Read()) {
					switch (reader.NodeType) {
					case XmlNodeType.Element: {
							var child = Parse(reader, reader.Name, filetag, ref idCount);
							children.Add(child);
						}
						break;
					case XmlNodeType.Text: {
							// When text is split by child elements or CDATA, later text overwrites
							// earlier text. CDATA and whitespace nodes are not captured.
							result.Put("text", reader.Value);
						}
						break;
					case XmlNodeType.EndElement: {
							// Returning on the end tag leaves the reader at it, so the parent's
							// loop continues with the next sibling.
							return result;
						}
					case XmlNodeType.Comment: {
							var comment = Parse(reader, "XmlComment", filetag, ref idCount);
							comment.Put("text", reader.Value);
							children.Add(comment);
						}
						break;
					}
				}
			}
			return result;
		}
    }
}
