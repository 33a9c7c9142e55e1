using System;
using System.IO;
using System.Net;
using System.Text;
using HtmlAgilityPack;
using HtmlAgilityPackExtensions;
using DDBAC.Net;

namespace DDBAC.Web
{
	/// <summary>
	/// Loads and posts pages over HttpWebRequest with one cookie container kept across
	/// requests. Option "HostMap" ("host=baseUri;...") sends requests for a host elsewhere.
	/// </summary>
	public class HtmlWeb
	{
		public delegate bool PreRequestHandler(BACHttpWebRequest request);
		public delegate void PostResponseHandler(BACHttpWebRequest request, BACHttpWebResponse response, StringBuilder trace);

		/// <summary>Request timeout in ms.</summary>
		public static int Timeout { get; set; } = 100000;

		/// <summary>Runs before sending; false cancels the request.</summary>
		public event PreRequestHandler PreRequest;
		/// <summary>Runs once the answer has arrived; may append to the trace.</summary>
		public event PostResponseHandler PostResponse;

		protected CookieContainer m_aCookies = new CookieContainer();

		/// <summary>The address of the last answered request, as it was asked for (not mapped).</summary>
		public Uri LastResponseUri { get; protected set; }

		/// <summary>The ticket that gets the traces and may hold a simulation; none here.</summary>
		protected virtual BACTicket ActiveTicket
		{
			get
			{
				return null;
			}
		}

		public HtmlDocument Load(string url)
		{
			return Send("GET", new Uri(url), null);
		}

		public HtmlDocument Post(FormFields fields, string url)
		{
			return Send("POST", new Uri(url), fields);
		}

		/// <summary>
		/// Posts to the form's action with the form's own input fields that fields does not
		/// set, followed by the given fields.
		/// </summary>
		public HtmlDocument Post(FormFields fields, HtmlNode form)
		{
			HtmlNodeCollection inputs = form.SelectNodes(".//input[@name]");
			int pos = 0;
			if (inputs != null)
				foreach (HtmlNode input in inputs)
				{
					string name = input.GetAttributeValue("name", null);
					if (!fields.m_aFields.Exists(f => f.Name == name))
						fields.m_aFields.Insert(pos++, new FormField(name, HtmlEntity.DeEntitize(input.GetAttributeValue("value", ""))));
				}
			return Send("POST", new Uri(LastResponseUri, HtmlEntity.DeEntitize(form.GetAttributeValue("action", ""))), fields);
		}

		private HtmlDocument Send(string method, Uri uri, FormFields fields)
		{
			HttpWebRequest http = (HttpWebRequest) WebRequest.Create(MapHost(uri));
			http.Method = method;
			http.Timeout = Timeout;
			http.CookieContainer = m_aCookies;
			BACHttpWebRequest request = new BACHttpWebRequest(http);
			byte[] body = null;
			if (fields != null)
			{
				http.ContentType = fields.ContentType;
				body = fields.GetBody();
			}
			if (PreRequest != null && !PreRequest(request))
				return new HtmlDocument();

			BACTicket ticket = ActiveTicket;
			StringBuilder trace = new StringBuilder();
			trace.Append(method).Append(' ').Append(http.RequestUri.AbsoluteUri).Append("\r\n");
			if (fields != null)
				foreach (FormField field in fields)
					CryptoTrace.AppendNameValueCrLf(trace, field.Name, field.Value, field is SecretFormField);
			try
			{
				BACHttpWebResponse response;
				string status = "200 (simulation)";
				if (ticket != null && ticket.Simulation != null)
				{
					BACSimulation simulation = ticket.Simulation;
					if (simulation.NextResponseData == null)
						simulation.SelectNextResponse(true);
					response = simulation.NextResponseData;
					simulation.SelectNextResponse(false);
				}
				else
				{
					if (body != null)
						using (Stream stream = http.GetRequestStream())
							stream.Write(body, 0, body.Length);
					using (HttpWebResponse answer = (HttpWebResponse) http.GetResponse())
					{
						MemoryStream memory = new MemoryStream();
						answer.GetResponseStream().CopyTo(memory);
						response = new BACHttpWebResponse(answer.ContentType, memory.ToArray());
						status = (int) answer.StatusCode + " " + answer.StatusDescription;
					}
				}
				LastResponseUri = uri;
				CryptoTrace.AppendNameValueCrLf(trace, "Status", status, false);
				CryptoTrace.AppendNameValueCrLf(trace, "Response Content-Type", response.ContentType, false);
				if (PostResponse != null)
					PostResponse(request, response, trace);

				HtmlDocument doc = new HtmlDocument();
				doc.Load(response.GetResponseStream(), Encoding.GetEncoding(response.CharacterSet));
				return doc;
			}
			finally
			{
				if (ticket != null)
					ticket.Trace(BACMonitorTraceLevel.Transfer, trace.ToString());
			}
		}

		/// <summary>
		/// A host named in option "HostMap" is replaced by its base URI; path and query stay.
		/// </summary>
		private static Uri MapHost(Uri uri)
		{
			string map = BACConfig.GetOption("HostMap");
			if (map != null)
				foreach (string pair in map.Split(';'))
				{
					int i = pair.IndexOf('=');
					if (i > 0 && string.Equals(pair.Substring(0, i).Trim(), uri.Host, StringComparison.OrdinalIgnoreCase))
						return new Uri(pair.Substring(i + 1).Trim().TrimEnd('/') + uri.PathAndQuery);
				}
			return uri;
		}
	}
}
