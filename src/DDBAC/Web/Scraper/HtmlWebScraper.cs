using System.Net;
using HtmlAgilityPack;
using DDBAC.Net;

namespace DDBAC.Web.Scraper
{
	/// <summary>
	/// HtmlWeb with the scraper's ticket (traces and simulation), transport and current page.
	/// </summary>
	public class HtmlWebScraper : HtmlWeb
	{
		protected BACTicket m_aTicket;
		protected BACTransportItem m_aTransport;
		protected HtmlDocument currentDoc;

		public BACTicket Ticket
		{
			get
			{
				return m_aTicket;
			}
			set
			{
				m_aTicket = value;
			}
		}

		protected override BACTicket ActiveTicket
		{
			get
			{
				return m_aTicket;
			}
		}

		/// <summary>
		/// The first node xpath selects; a missing node is a scraping error.
		/// </summary>
		protected HtmlNode SafeSelectSingleNode(HtmlDocument doc, string xpath)
		{
			HtmlNode node = doc.DocumentNode.SelectSingleNode(xpath);
			if (node == null)
				BACWebScraper.ThrowScraperException("Node not found: " + xpath);
			return node;
		}

		/// <summary>
		/// Forgets cookies, the current page and the last address.
		/// </summary>
		public virtual void Reset()
		{
			m_aCookies = new CookieContainer();
			currentDoc = null;
			LastResponseUri = null;
		}
	}
}
