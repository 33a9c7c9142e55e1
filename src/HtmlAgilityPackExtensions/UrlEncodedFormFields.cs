/*
 * Builds the request body from the fields in list order as name=value pairs joined by '&', with
 * each name and value URL-encoded in the chosen encoding. For example, fields a="x y" and b="1"
 * give "a=x+y&b=1". The Content-Type names that encoding's web name, so the receiver can decode
 * the escapes.
 */
using System.Text;
using System.Web;

namespace HtmlAgilityPackExtensions
{
	/// <summary>
	/// Fields sent as an application/x-www-form-urlencoded body in the given encoding
	/// (UTF-8 when null).
	/// </summary>
	public class UrlEncodedFormFields : FormFields
	{
		private readonly Encoding m_aEncoding;

		public UrlEncodedFormFields(Encoding encoding)
		{
			m_aEncoding = encoding ?? Encoding.UTF8;
		}

		internal override string ContentType
		{
			get
			{
				return "application/x-www-form-urlencoded; charset=" + m_aEncoding.WebName;
			}
		}

		internal override byte[] GetBody()
		{
			StringBuilder body = new StringBuilder();
			foreach (FormField field in this)
			{
				if (body.Length > 0)
					body.Append('&');
				body.Append(HttpUtility.UrlEncode(field.Name, m_aEncoding)).Append('=').Append(HttpUtility.UrlEncode(field.Value, m_aEncoding));
			}
			// UrlEncode escapes every non-ASCII byte as %XX, so the encoded text is pure ASCII and
			// ASCII bytes carry it unchanged.
			return Encoding.ASCII.GetBytes(body.ToString());
		}
	}
}
