using System.IO;
using System.Text.RegularExpressions;

namespace DDBAC.Web
{
	/// <summary>
	/// A buffered answer: the body can be read any number of times. Live answers and the
	/// recorded answers of a BACSimulation are both of this type.
	/// </summary>
	public class BACHttpWebResponse
	{
		private readonly byte[] m_aBody;

		public BACHttpWebResponse(string contentType, byte[] body)
		{
			ContentType = contentType ?? string.Empty;
			m_aBody = body;
		}

		public string ContentType { get; private set; }

		/// <summary>
		/// The charset parameter of Content-Type; "ISO-8859-1" (the HTTP default for text)
		/// when there is none.
		/// </summary>
		public string CharacterSet
		{
			get
			{
				Match m = Regex.Match(ContentType, @"charset\s*=\s*""?([^"";\s]+)", RegexOptions.IgnoreCase);
				return m.Success ? m.Groups[1].Value : "ISO-8859-1";
			}
		}

		public Stream GetResponseStream()
		{
			return new MemoryStream(m_aBody, false);
		}
	}
}
