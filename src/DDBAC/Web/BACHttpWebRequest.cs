using System.Net;

namespace DDBAC.Web
{
	/// <summary>
	/// The request HtmlWeb is about to send, as PreRequest handlers see it.
	/// </summary>
	public class BACHttpWebRequest
	{
		private readonly HttpWebRequest m_aRequest;

		internal BACHttpWebRequest(HttpWebRequest request)
		{
			m_aRequest = request;
		}

		public WebHeaderCollection Headers
		{
			get
			{
				return m_aRequest.Headers;
			}
		}

		public string Accept
		{
			get
			{
				return m_aRequest.Accept;
			}
			set
			{
				m_aRequest.Accept = value;
			}
		}

		public void SetReferer(string referer)
		{
			m_aRequest.Referer = referer;
		}
	}
}
