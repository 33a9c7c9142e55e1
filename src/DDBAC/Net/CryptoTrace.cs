using System.Text;

namespace DDBAC.Net
{
	public static class CryptoTrace
	{
		/// <summary>
		/// Appends "name: value" and CRLF; with crypt the value is masked.
		/// </summary>
		public static void AppendNameValueCrLf(StringBuilder trace, string name, string value, bool crypt)
		{
			trace.Append(name).Append(": ").Append(crypt ? "********" : value).Append("\r\n");
		}
	}
}
