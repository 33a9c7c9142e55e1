// Stand-in that plays the www.garbevo.de online-savings portal for CyraNex on 127.0.0.1 (HttpListener).
// Every answer is computed from the data file (customers, contracts, bookings) and the cookie session.
// It does not do: TLS, redirects, session expiry, account locks (5120), transfers, or any page
// CyraNex does not call; sessions live in memory only.
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Web;

namespace GarbevoPortal
{
	public class PortalServer
	{
		const string Base = "/portal/unser-online-banking/onlinesparen/";
		const string Data = Base + "meine_anlagen/inline_content_";
		static readonly string[] Pages = { "kundendaten", "persoenl", "konto", "account_uebersicht2" };
		static readonly NumberFormatInfo German = new NumberFormatInfo { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };
		static readonly JsonSerializerOptions Options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

#pragma warning disable CS0649 // the data classes are filled by the JSON reader
		class Booking { public DateTime Date; public decimal Amount; public string Text; }
		class Contract { public string Product, Iban, KKStatementId, AccountNumber; public List<Booking> Bookings = new List<Booking>(); }
		class Customer { public string Id, Pin, Name; public List<Contract> Contracts = new List<Contract>(); }
		class Portal { public List<Customer> Customers = new List<Customer>(); }
#pragma warning restore CS0649
		class Session { public string Token; public Customer User; }

		readonly List<Customer> customers;
		readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
		HttpListener listener;

		public PortalServer(string dataFile)
		{
			JsonSerializerOptions read = new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true };
			customers = JsonSerializer.Deserialize<Portal>(File.ReadAllText(dataFile), read).Customers;
		}

		public int SignedInSessions
		{
			get
			{
				lock (sessions)
					return sessions.Values.Count(s => s.User != null);
			}
		}

		public void Start(int port)
		{
			HttpListener l = listener = new HttpListener();
			l.Prefixes.Add("http://127.0.0.1:" + port + "/");
			l.Start();
			new Thread(() =>
			{
				while (l.IsListening)
				{
					try
					{
						HttpListenerContext ctx = l.GetContext();
						ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
					}
					catch (Exception)
					{
					}
				}
			}) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			listener?.Close();
			listener = null;
		}

		void Handle(HttpListenerContext ctx)
		{
			HttpListenerRequest req = ctx.Request;
			string path = req.Url.AbsolutePath, page = path.StartsWith(Data) ? path.Substring(Data.Length).Replace(".jsp", "") : null;
			string id = req.Cookies["JSESSIONID"]?.Value;
			Session s;
			lock (sessions)
				s = id != null && sessions.TryGetValue(id, out Session found) ? found : null;
			try
			{
				string post = req.HttpMethod == "POST" ? new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd() : null;
				if (post == null && path == Base + "index_onlinesparen.jsp")
				{
					if (s == null)
					{
						id = Guid.NewGuid().ToString("N").ToUpperInvariant();
						s = new Session { Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) };
						lock (sessions)
							sessions[id] = s;
						ctx.Response.AppendHeader("Set-Cookie", "JSESSIONID=" + id + "; Path=/; HttpOnly");
					}
					Send(ctx, 200, "text/html", "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Online-Sparen</title></head><body>"
						+ "<form action=\"login.jsp\" method=\"post\"><input type=\"hidden\" name=\"token\" value=\"" + s.Token + "\">"
						+ "<input type=\"text\" name=\"login_type\"><input type=\"password\" name=\"password\"><button type=\"submit\">Anmelden</button></form></body></html>");
				}
				else if (post != null && path == Base + "login.jsp")
					Json(ctx, Login(s, HttpUtility.ParseQueryString(post)));
				else if (post != null && path == "/portal/feedback/survey.jsp")
				{
					if (HttpUtility.ParseQueryString(post)["operation"] != "FEEDBACK")
						Json(ctx, Error("Unbekannte Aktion."));
					else
					{
						if (s != null)
							lock (sessions)
								sessions.Remove(id);
						Json(ctx, new { STATUS = "OK" });
					}
				}
				else if (post == null && Pages.Contains(page))
					Json(ctx, s?.User == null ? Error("Bitte melden Sie sich an.") : Page(s.User, page, req.QueryString["KKStatementId"]));
				else
					Send(ctx, 404, "text/plain", "Nicht gefunden");
			}
			catch (Exception e)
			{
				Send(ctx, 500, "text/plain", e.Message);
			}
		}

		object Login(Session s, NameValueCollection form)
		{
			if (s == null || form["token"] != s.Token)
				return Error("Die Sitzung ist ungültig. Bitte laden Sie die Seite neu.");
			Customer c = customers.Find(x => x.Id == form["login_type"]);
			if (c == null)
				return new { STATUS = new Dictionary<string, object> { ["5100"] = true } };
			if (c.Pin != form["password"])
				return Error("Die PIN ist nicht korrekt.");
			lock (sessions)
				s.User = c;
			return new { STATUS = new { KUNDENNUMMER = c.Id } };
		}

		static object Page(Customer c, string page, string statementId)
		{
			if (page == "kundendaten")
				return new { STATUS = new { KUNDENNUMMER = c.Id, WERT = c.Name, VERTRAEGE = c.Contracts.Count.ToString() } };
			if (page == "persoenl")
				return new { STATUS = new { WERT = c.Name } };
			if (page == "konto")
			{
				return new { STATUS = new { items = c.Contracts.Select(k => new { IBAN = k.Iban, k.KKStatementId, KONTONUMMER = k.AccountNumber, KONTOSTAND = Amount(k.Bookings.Sum(b => b.Amount)), PRODUKT = k.Product }) } };
			}
			Contract t = c.Contracts.Find(k => k.KKStatementId == statementId);
			if (t == null)
				return Error("Das Konto wurde nicht gefunden.");
			// newest first; OrderByDescending is stable, so one day's bookings keep the data order
			List<Booking> sorted = t.Bookings.OrderByDescending(b => b.Date).ToList();
			var months = sorted.GroupBy(b => b.Date.Year * 100 + b.Date.Month).ToList();
			string balance = Amount(sorted.Sum(b => b.Amount)), number = t.AccountNumber;
			Dictionary<string, object> r = new Dictionary<string, object>
			{
				["STATUS"] = new { items = new { IBAN = t.Iban, t.KKStatementId, items = months.Select(m => "Kontoauszug " + m.First().Date.Month + "/" + m.First().Date.Year + " vom " + Date(m.First().Date)) } },
				["KONTOSTAND"] = balance,
				["SALDO"] = balance,
				["DATUM"] = Date(DateTime.Today),
				["FORMATIERTE_KONTONUMMER"] = number.Substring(0, 3) + " " + number.Substring(3, 3) + " " + number.Substring(6),
				["items"] = months.Select(m => new { WAEHRUNG = "EUR", items = m.GroupBy(b => b.Date).Select(d => new { WERT = Date(d.Key), items = d.Select(b => new { WERTSTELLUNGSDATUM = Date(b.Date), BETRAG = Amount(b.Amount), BUCHUNGSTEXT = b.Text }) }) }),
			};
			if (sorted.Count > 0)
				r["MORE"] = Date(sorted[0].Date);
			return r;
		}

		static object Error(string text)
		{
			return new { STATUS = "C001", MESSAGE = new[] { new { T = text } } };
		}

		static string Amount(decimal v)
		{
			return v.ToString("#,##0.00", German);
		}

		static string Date(DateTime d)
		{
			return d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
		}

		static void Json(HttpListenerContext ctx, object o)
		{
			Send(ctx, 200, "application/json", JsonSerializer.Serialize(o, Options));
		}

		static void Send(HttpListenerContext ctx, int code, string type, string body)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(body);
			ctx.Response.StatusCode = code;
			ctx.Response.ContentType = type + "; charset=utf-8";
			ctx.Response.ContentLength64 = bytes.Length;
			ctx.Response.OutputStream.Write(bytes);
			ctx.Response.Close();
		}
	}
}
