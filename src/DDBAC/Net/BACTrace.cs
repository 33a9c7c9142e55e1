/*
 * Re-indents XML text for the trace. The reader drops insignificant whitespace and the writer
 * indents, so any input layout comes out the same way. Input that is not well-formed makes the
 * reader throw.
 */
using System.IO;
using System.Text;
using System.Xml;
using App.XmlNames;

namespace DDBAC.Net
{
	public static class BACTrace
	{
		/// <summary>The XML indented for the trace.</summary>
		public static string TransformXml(string xml)
		{
			XmlReaderSettings readerSettings = new XmlReaderSettings();
			readerSettings.NameTable = new InternedNameTable();
			readerSettings.IgnoreWhitespace = true;
			XmlWriterSettings writerSettings = new XmlWriterSettings();
			writerSettings.Indent = true;
			StringBuilder text = new StringBuilder();
			using (XmlReader reader = XmlReader.Create(new StringReader(xml), readerSettings))
			using (XmlWriter writer = XmlWriter.Create(text, writerSettings))
			{
				// Passing true also copies the reader's default attributes.
				writer.WriteNode(reader, true);
			}
			return text.ToString();
		}
	}
}
