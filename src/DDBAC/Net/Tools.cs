using System.Net;
using System.Net.Security;
using System.Text;

namespace DDBAC.Net
{
	public static class Tools
	{
		/// <summary>
		/// HTTP defaults: no "Expect: 100-continue", legacy code pages for page charsets, and
		/// only server certificates without SSL policy errors are accepted.
		/// </summary>
		public static void PrepareHttpRequest()
		{
			ServicePointManager.Expect100Continue = false;
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;
		}

		/// <summary>
		/// Characters ISO-8859-1 lacks become '?'; with escape, the HBCI syntax characters
		/// + : ' ? @ get a '?' in front.
		/// </summary>
		public static string ConvertStringToHBCI(string text, bool escape)
		{
			StringBuilder result = new StringBuilder(text.Length);
			foreach (char c in text)
			{
				if (c > '\u00FF')
					result.Append('?');
				else
				{
					if (escape && "+:'?@".IndexOf(c) >= 0)
						result.Append('?');
					result.Append(c);
				}
			}
			return result.ToString();
		}
	}
}
