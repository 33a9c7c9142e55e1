/*
 * Turns a savings portal's JSON endpoints into banking segments. The portal is reached by HTTP
 * with a session in the scraper base class. Login posts the user ID and the PIN parameter.
 * ProcessHKVVB then builds the account list and caches the portal's contract array in
 * response_jso_accounts. The three Execute methods reuse that cache and contract_key_selector to
 * find the contract whose key equals the requested account number, then fetch its statement by
 * KKStatementId. Every JSON call goes through RequestJson, which adds AJAX headers only for that
 * request and rejects responses that are not JSON.
 */
using DDBAC.Net;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using HtmlAgilityPack;
using System.IO;
using System.Text;
using HtmlAgilityPackExtensions;
using JsonLite;
using Collections.KeyValue;

namespace DDBAC.Web.Scraper
{
	/// <summary>
	/// Scraper for a single savings login; its state lives across calls on one instance, so
	/// ProcessHKVVB must run before the Execute methods for the account keys to agree.
	/// </summary>
	public class CyraNex : BACWebScraper
	{
		// Credentials and identification

		/// <summary>
		/// Returns all known parameters for this scraper
		/// </summary>
		/// <returns></returns>
		public override List<ParameterInfo> Parameters
		{
			get
			{
				// A new list is built on each read; the single entry's ID is the key Login passes
				// to security.getParameter, and the PIN is shown masked though IsPassword is
				// false.
				return new List<ParameterInfo>()
				{
					new ParameterInfo { ID="8814", Name="PIN des Online-Sparen-Zugangs", Info="Betreten Sie hier die PIN, die Sie mit Online-Sparen erhalten haben", MinLength=8, MaxLength=32, ShowCrypted=true, IsPassword=false },
				};
			}
		}

		/// <summary>
		/// Segments filled by RetrieveBPDs in the constructor and copied into each HKVVB response.
		/// </summary>
		private BACSegments hkvvb_response_recordset;

		/// <summary>
		/// Raw contract objects from the account list; null until ProcessHKVVB or the first Execute
		/// method fetches them.
		/// </summary>
		private object[] response_jso_accounts;

		/// <summary>
		/// Maps a contract to the account number used in HKKAR and in the Execute lookups;
		/// ProcessHKVVB may swap it, and every later lookup must use the same choice.
		/// </summary>
		private ContractKeySelector contract_key_selector;

		private delegate string ContractKeySelector(JsonObject contract);

		/// <summary>
		/// Creates an instance of a class
		/// </summary>
		public CyraNex()
		{
			hkvvb_response_recordset = new BACSegments();

			contract_key_selector = delegate(JsonObject contract)
			{
				// Default key is the IBAN with all spaces removed, so "DE12 3456 7890" becomes
				// "DE1234567890".
				return Regex.Replace(contract.GetText("IBAN"), " ", "");
			};

			// Needs the field set above, since RetrieveBPDs fills it by ref.
			RetrieveBPDs(ref hkvvb_response_recordset);
		}

		protected override void Login(BACMessage message)
		{
			// load login page where we can scan all necessary first form fields
			currentDoc = Load(@"https://www.garbevo.de/portal/unser-online-banking/onlinesparen/index_onlinesparen.jsp");
			// Returns the document unchanged.
			GenerateSNR(currentDoc);
			FormFields fields = new UrlEncodedFormFields(currentDoc.Encoding);
			// The login values are posted to the first form on the page, so its action decides the
			// target.
			HtmlNode node_login = SafeSelectSingleNode(currentDoc, @"//form[1]");
			fields["login_type"] = contact.UserID;
			// The PIN comes from the parameter declared in Parameters and is wrapped so it is
			// handled as a secret field.
			fields.Add(new SecretFormField("password", security.getParameter("8814")));

			// POST credentials and hidden fields
			JsonObject login_jso = RequestJson(fields, node_login, null, "POST", @"https://www.garbevo.de/portal/unser-online-banking/onlinesparen/index_onlinesparen.jsp");

			// Each status flag checked here aborts the login with a KeyValueException before any
			// redirect is followed.
			if (login_jso.GetBool(new string[] { "STATUS", "5100" }))
				throw new KeyValueException("Der Benutzername ist nicht korrekt.", "Bitte überprüfen Sie Ihre Eingabe.");

			if (login_jso.GetBool(new string[] { "STATUS", "5120" }))
				throw new KeyValueException("Der Benutzername ist nicht korrekt.", "Kontoverfügung einmalig gesperrt.");

			if (login_jso.GetBool(new string[] { "STATUS", "C001" }))
				throw new KeyValueException("JSON request tampered", "Bitte rufen Sie unser Online-Sparen-Serviceteam an.");

			// follow redirect
			currentDoc = Load(new Uri(LastResponseUri, @"https://www.garbevo.de/portal/unser-online-banking/onlinesparen/meine_anlagen/inline_content_kundendaten.jsp").AbsoluteUri);
		}

		/// <summary>
		/// Logout and finish business
		/// </summary>
		/// <param name="scraper"></param>
		protected override void Logout(object scraper)
		{
			// Encoding is taken from the current document, so a page must have been loaded first.
			FormFields logout_fields = new UrlEncodedFormFields(currentDoc.Encoding);
			logout_fields["operation"] = "FEEDBACK";
			// The response must still be JSON, or RequestJson throws during logout.
			RequestJson(logout_fields, null, "https://www.garbevo.de/portal/feedback/survey.jsp", "POST", @"https://www.garbevo.de/portal/unser-online-banking/onlinesparen/index_onlinesparen.jsp");
		}

		/// <summary>
		/// Puts together all known information on accounts
		/// </summary>
		/// <param name="trans_hkvvb"></param>
		protected override void ProcessHKVVB(BACTransaction trans_hkvvb)
		{
			// BPD segments are always returned, even when the steps below stop early.
			foreach (BACSegment br in hkvvb_response_recordset)
			{
				trans_hkvvb.ResponseSegments.Add(br);
			}

			// Without credentials only the BPD segments are returned; no account data is fetched.
			if (HasNoSecurity())
				return;

			trans_hkvvb.ResponseSegments.Add(BACWebScraper.AssembleHIUPA(contact));

			currentDoc = Load(new Uri(LastResponseUri, @"https://www.garbevo.de/portal/unser-online-banking/onlinesparen/meine_anlagen/inline_content_persoenl.jsp").AbsoluteUri);

			// The owner name is read straight from the page text at STATUS/WERT with Newtonsoft,
			// not through RequestJson, so no content-type check applies here.
			string kto_owner = (JsonConvert.DeserializeObject(currentDoc.Text) as JToken)["STATUS"]["WERT"].ToString();

			JsonObject accounts_jso = RequestJson(null, null, "https://www.garbevo.de/portal/unser-online-banking/onlinesparen/meine_anlagen/inline_content_konto.jsp", "GET", @"https://www.garbevo.de/portal/unser-online-banking/onlinesparen/index_onlinesparen.jsp");

			// Cached for the Execute methods so they can skip this request.
			response_jso_accounts = (object[])accounts_jso.GetValue(new string[] { "STATUS", "items" });

			Dictionary<string, object> hashed_iban_columns = new Dictionary<string, object>();

			// Checks IBAN uniqueness; on the first repeated IBAN the selector switches to
			// KKStatementId for all contracts, and the loop stops.
			foreach (JsonObject c in response_jso_accounts)
			{
				if (hashed_iban_columns.ContainsKey(c.GetText("IBAN")))
				{
					// IBAN not unique => identify contracts by their statement id
					contract_key_selector = delegate(JsonObject contract)
					{
						return contract.GetText("KKStatementId");
					};
					break;
				}
				else
				{
					hashed_iban_columns.Add(c.GetText("IBAN"), null);
				}
			}

			// Runs after the uniqueness check, so every HKKAR uses the final key kind and the
			// Execute methods compare against the same values.
			foreach (JsonObject c in response_jso_accounts)
			{
				// Block based HKKAR
				BACSegment hkkar = new BACSegment("HKKAR", 6);
				// This key becomes the account number that the Execute methods later receive and
				// compare with contract_key_selector.
				hkkar["KTV", "KIK-Cp"] = contract_key_selector(c);
				hkkar["KTV", "KIK-Land"] = contact.BankCode;
				hkkar["KTV", "KIK-Waehrg"] = "EUR";
				hkkar["7", 1] = c.GetText("KONTONUMMER");
				hkkar["8", 1] = contact.UserID;
				hkkar["12", 1] = "1";
				hkkar["13", 1] = "EUR";

				BACWebScraper.SetAccountOwner(hkkar, kto_owner);

				// Lists the transactions offered on this account.
				Utilities.AppendTransactionsToUpd(hkkar, new string[] { "HKSAL", "HKSPA", "HKSLA", "HKWDU" });

				trans_hkvvb.ResponseSegments.Add(hkkar);

				// Block based HIUPD
				BACSegment hiupd = new BACSegment("HIUPD", 6);
				hiupd["AccountIdentification", "AccountNumber"] = hkkar["KTV", "KIK-Cp"];
				hiupd["AccountIdentification", "BankCode"] = hkkar["KTV", "KIK-Land"];
				hiupd["KTV", "KIK-Waehrg"] = "EUR";
				hiupd["7", 1] = hkkar["7", 1];
				// Value throws if the balance text does not parse.
				decimal? amount = Utilities.ParseDecimal(c.GetText("KONTOSTAND").ToString());
				// The sign moves into D/C: a balance of -12.50 gives Betrag 12.50 and "D", and 0
				// gives "C".
				hiupd["BLA", "Betrag"] = Math.Abs(amount.Value);
				hiupd["BLA", "D/C"] = amount < 0 ? "D" : "C";
				hiupd["BLA", "WaehrungsCode"] = hkkar["13", 1];
				hiupd["BLA", "Datum"] = DateTime.Today;

				// HIUPD goes to balanceSegments, not into the response like HKKAR.
				balanceSegments.Add(hiupd);
			}
		}

		protected override void ExecuteDKBUM(BACSegment bpd_segment, BACAccount executing_account, BACTransaction transaction)
		{
			// Lazily loads the contract list when ProcessHKVVB did not run on this instance.
			if (response_jso_accounts == null)
			{
				JsonObject contract_objects = RequestJson(null, null, "https://www.garbevo.de/portal/unser-online-banking/onlinesparen/meine_anlagen/inline_content_konto.jsp", "GET", @"https://www.garbevo.de/portal/unser-online-banking/onlinesparen/index_onlinesparen.jsp");
				response_jso_accounts = (object[])contract_objects.GetValue(new string[] { "STATUS", "items" });
			}

			BACSegment unit = new BACSegment("HIUMS", 2);
			// Echoes field 6 of the order segment into the reply.
			unit["6", 1] = transaction.OrderSegment["6", 1];
			unit["23", 1] = "EUR";

			// Only the first contract whose key equals the account number is used; with no match
			// the segment keeps only its header fields and is still verified and added.
			foreach (JsonObject c in response_jso_accounts)
			{
				if (executing_account.AccountNumber.Equals(contract_key_selector(c)))
				{
					VirtualDate? max_date = null;

					FormFields kontoumsatzanzeige_p = new UrlEncodedFormFields(currentDoc.Encoding);
					kontoumsatzanzeige_p["KKStatementId"] = c.GetText("KKStatementId");

					JsonObject response_jso = RequestJson(kontoumsatzanzeige_p, null, "https://www.garbevo.de/portal/unser-online-banking/onlinesparen/meine_anlagen/inline_content_account_uebersicht2.jsp", "GET", @"https://www.garbevo.de/portal/unser-online-banking/onlinesparen/index_onlinesparen.jsp");
					decimal? kto_balance = Utilities.ParseDecimal(response_jso.GetText("KONTOSTAND"));

					// The opening balance is fixed at zero credit; only the date below may change.
					unit["HIS", "Betrag"] = 0;
					unit["HIS", "WaehrungsCode"] = "EUR";
					unit["HIS", "D/C"] = "C";

					// MORE, when present, sets the date; otherwise the first parsed value date is
					// used.
					if (response_jso.GetText("MORE") != null)
					{
						max_date = Utilities.ParseDate(response_jso.GetText("MORE"));
					}

					// Closing balance as an absolute amount with the sign in D/C, dated today
					// without time.
					unit["Statusrelevant", "Betrag"] = Math.Abs(kto_balance.Value);
					unit["Statusrelevant", "WaehrungsCode"] = "EUR";
					unit["Statusrelevant", "D/C"] = kto_balance.Value >= 0 ? "C" : "D";
					unit["Statusrelevant", "Datum"] = ToVirtualDate(DateTime.Now);

					// process transactions
					int tr = 0;

					// Entries are nested month, then day, then booking; the month supplies the
					// currency text and the day supplies WERT.
					foreach (JsonObject month in (object[])response_jso.GetValue(new string[] { "items" }))
					{
						string ccy = month.GetText("WAEHRUNG");

						foreach (JsonObject day in (object[])month.GetValue(new string[] { "items" }))
						{
							// Null days are skipped.
							if (day != null)
							{
								string date = day.GetText("WERT");

								foreach (JsonObject transaction_tokens in (object[])day.GetValue(new string[] { "items" }))
								{
									// The parse input is the booking's WERTSTELLUNGSDATUM, a dot,
									// the day's WERT, a space and the month currency, joined in
									// that order.
									VirtualDate? valuta_value = Utilities.ParseDate(transaction_tokens.GetText("WERTSTELLUNGSDATUM") + @"." + date + @" " + ccy);

									// The pre-increment numbers bookings from 1 across all months
									// and days, so the third booking is "Buchung:3"; the later
									// lines reuse tr and must stay after this one.
									unit["Buchung:" + (++tr), "Valuta"] = valuta_value;

									if (!max_date.HasValue)
										max_date = valuta_value;

									// A booking of -40 gives Betrag 40 and "D"; Value throws if
									// BETRAG does not parse.
									decimal? transaction_total_amount = Utilities.ParseDecimal(transaction_tokens.GetText("BETRAG"));
									unit["Buchung:" + tr, "Betrag"] = System.Math.Abs(transaction_total_amount.Value);
									unit["Buchung:" + tr, "D/C"] = transaction_total_amount.Value >= 0 ? "C" : "D";

									unit["Buchung:" + tr, "VorgangsBezeichnung"] = transaction_tokens.GetText("BUCHUNGSTEXT");
								}
							}
						}
					}

					// The HIS date stays unset when there was neither a MORE value nor any
					// booking.
					if (max_date != null)
						unit["HIS", "Datum"] = max_date.Value;

					break;
				}
			}

			unit.Verify();
			transaction.ResponseSegments.Add(unit);
		}

		protected override void ExecuteDKBKU(BACSegment bpd_segment, BACAccount executing_account, BACTransaction transaction)
		{
			// Same lazy load of the contract list as in ExecuteDKBUM.
			if (response_jso_accounts == null)
			{
				JsonObject response_jso = RequestJson(null, null, "https://www.garbevo.de/portal/unser-online-banking/onlinesparen/meine_anlagen/inline_content_konto.jsp", "GET", @"https://www.garbevo.de/portal/unser-online-banking/onlinesparen/index_onlinesparen.jsp");
				response_jso_accounts = (object[])response_jso.GetValue(new string[] { "STATUS", "items" });
			}

			BACSegment unit = new BACSegment("HIKAZ", 3);

			// Numbers the message parts; because of the break below only NachrichtTeil1 is filled.
			int response_context = 0;

			foreach (JsonObject c in response_jso_accounts)
			{
				if (contract_key_selector(c).Equals(executing_account.AccountNumber))
				{
					FormFields kontoumsatzanzeige_p = new UrlEncodedFormFields(currentDoc.Encoding);
					kontoumsatzanzeige_p["KKStatementId"] = c.GetText("KKStatementId");

					JsonObject response_jso = RequestJson(kontoumsatzanzeige_p, null, "https://www.garbevo.de/portal/unser-online-banking/onlinesparen/meine_anlagen/inline_content_account_uebersicht2.jsp", "GET", @"https://www.garbevo.de/portal/unser-online-banking/onlinesparen/index_onlinesparen.jsp");

					unit["NachrichtTeil" + (++response_context), "3"] = 1;

					StringBuilder parsed_logtext = new StringBuilder();

					// Joins STATUS/items/items with commas, so ["a","b"] becomes "a,b".
					foreach (string s in (object[])response_jso.GetValue(new string[] { "STATUS", "items", "items" }))
						parsed_logtext.Append(s).Append(',');

					// The loop leaves one trailing comma, which this removes; with no items there is
					// none.
					if (parsed_logtext.Length > 0)
						parsed_logtext.Length = parsed_logtext.Length - 1;

					unit["NachrichtTeil" + response_context, "6"] = contract_key_selector((JsonObject)response_jso.GetValue(new string[] { "STATUS", "items" }));
					unit["NachrichtTeil" + response_context, "Nachricht"] = response_jso.GetText("DATUM");
					unit["NachrichtTeil" + response_context, "NachrichtPart:1"] = parsed_logtext.ToString();

					decimal? amount = Utilities.ParseDecimal(response_jso.GetText("KONTOSTAND"));

					// The signed balance is stored as is; the Credit-Saldo fields below split it
					// into amount and D/C.
					unit["NachrichtTeil" + response_context, "Kredit-Saldo"] = amount;
					unit["NachrichtTeil" + response_context, "Kredit-WaehrungsCode"] = "EUR";
					unit["NachrichtTeil" + response_context, "Kredit-Datum"] = ToVirtualDate(DateTime.Now);

					unit["NachrichtTeil" + response_context, "Credit-Saldo-Betrag"] = Math.Abs(amount.Value);
					unit["NachrichtTeil" + response_context, "Credit-Saldo-WaehrungsCode"] = "EUR";
					unit["NachrichtTeil" + response_context, "Credit-Saldo-D/C"] = (amount.Value >= 0) ? "C" : "D";

					// Rechnungssalden
					unit["NachrichtTeil" + response_context, "Rechnungssaldo-Betrag"] = 1;
					unit["NachrichtTeil" + response_context, "Rechnungssaldo-Waehrung"] = 1;

					break;
				}
			}

			// An account with no matching contract still yields an empty verified segment.
			unit.Verify();
			transaction.ResponseSegments.Add(unit);
		}

		protected override void ExecuteDKBKD(BACSegment bpd_segment, BACAccount executing_account, BACTransaction transaction)
		{
			// Same lazy load of the contract list.
			if (response_jso_accounts == null)
			{
				JsonObject response_jso = RequestJson(null, null, "https://www.garbevo.de/portal/unser-online-banking/onlinesparen/meine_anlagen/inline_content_konto.jsp", "GET", @"https://www.garbevo.de/portal/unser-online-banking/onlinesparen/index_onlinesparen.jsp");
				response_jso_accounts = (object[])response_jso.GetValue(new string[] { "STATUS", "items" });
			}

			FormFields kontoumsaetze_p = new UrlEncodedFormFields(currentDoc.Encoding);
			// Field 6 of the order is compared as given; spaces are only removed later for the
			// output.
			string iban = transaction.OrderSegment["6", 1].ToString();
			bool bFound = false;

			foreach (JsonObject c in response_jso_accounts)
			{
				if (contract_key_selector(c).Equals(iban))
				{
					bFound = true;
					kontoumsaetze_p["KKStatementId"] = c.GetText("KKStatementId");
					break;
				}
			}

			// Unlike the other Execute methods, an unknown account throws instead of returning an
			// empty segment.
			if (!bFound)
			{
				throw new KeyValueException("JSON request tampered", "Es ist ein Fehler aufgetreten, auf den Kontoauszug aufgrund falscher Parameter nicht zugegriffen werden konnte.");
			}

			JsonObject response_jso_accountstatement = RequestJson(kontoumsaetze_p, null, "https://www.garbevo.de/portal/unser-online-banking/onlinesparen/meine_anlagen/inline_content_account_uebersicht2.jsp", "GET", @"https://www.garbevo.de/portal/unser-online-banking/onlinesparen/index_onlinesparen.jsp");

			BACSegment unit_multiple_account_statements_oneyear = new BACSegment("HIKAZ", 2);
			unit_multiple_account_statements_oneyear["6", 1] = Regex.Replace(iban, " ", "");
			unit_multiple_account_statements_oneyear["23", 1] = "EUR";

			// DATUM from the statement is stored as the message text.
			unit_multiple_account_statements_oneyear["Nachricht", 1] = response_jso_accountstatement.GetText("DATUM");

			StringBuilder kto_info_builder = new StringBuilder();
			foreach (string o in (object[])response_jso_accountstatement.GetValue(new string[] { "STATUS", "items", "items" }))
				kto_info_builder.Append(o).Append(',');

			// This drops the trailing comma in the same way.
			if (kto_info_builder.Length > 0)
				kto_info_builder.Length = kto_info_builder.Length - 1;

			// Same comma-joined STATUS/items/items list as in ExecuteDKBKU.
			unit_multiple_account_statements_oneyear["NachrichtPart:1", 1] = kto_info_builder.ToString();
			decimal? kto_balance = Utilities.ParseDecimal(response_jso_accountstatement.GetText("KONTOSTAND"));
			unit_multiple_account_statements_oneyear["11", "Betrag"] = kto_balance;
			unit_multiple_account_statements_oneyear["11", "WaehrungsCode"] = "EUR";

			unit_multiple_account_statements_oneyear["3", 1] = 1;
			// Kontostand vom
			unit_multiple_account_statements_oneyear["Kontostand", "Datum"] = ToVirtualDate(DateTime.Now);

			// letzte Zahlung vom
			unit_multiple_account_statements_oneyear["17", "Datum"] = Utilities.ParseDate(response_jso_accountstatement.GetText("MORE"));
			// The formatted account number fills the field named Kreditkartennummer.
			unit_multiple_account_statements_oneyear["17", "Kreditkartennummer"] = response_jso_accountstatement.GetText("FORMATIERTE_KONTONUMMER");

			// Belegdatum
			unit_multiple_account_statements_oneyear["17", "Belegdatum"] = ToVirtualDate(DateTime.Now);

			decimal? balance_balance = Utilities.ParseDecimal(response_jso_accountstatement.GetText("SALDO"));
			unit_multiple_account_statements_oneyear["17", "Saldo"] = balance_balance;

			// Absolute value with the sign in D/C; Value throws if KONTOSTAND did not parse.
			unit_multiple_account_statements_oneyear["Kontostand", "Betrag"] = Math.Abs(kto_balance.Value);
			unit_multiple_account_statements_oneyear["Kontostand", "WaehrungsCode"] = "EUR";
			unit_multiple_account_statements_oneyear["Kontostand", "D/C"] = kto_balance.Value >= 0 ? "C" : "D";

			unit_multiple_account_statements_oneyear.Verify();
			transaction.ResponseSegments.Add(unit_multiple_account_statements_oneyear);
		}

		/// <summary>
		/// Sends one request and returns its parsed JSON. The result is set inside the
		/// post-response handler and read after the request returns. Relative targets resolve
		/// against LastResponseUri; absolute ones pass through. Any method other than "GET" is
		/// posted.
		/// </summary>
		private JsonObject RequestJson(FormFields form_fields, HtmlNode form_action_node, string target, string method = "GET", string referer = @"https://www.garbevo.de/")
		{
			JsonObject response_jso = null;

			// Headers that make the request look like an AJAX call and set the given referer.
			HtmlWeb.PreRequestHandler pre_request_handler = delegate(BACHttpWebRequest request)
			{
				request.Headers.Add("X-Requested-With", "XMLHttpRequest");
				request.Accept = "application/json, text/javascript, */*";
				request.SetReferer(referer);
				return true;
			};

			HtmlWeb.PostResponseHandler post_response_handler = delegate(BACHttpWebRequest request, BACHttpWebResponse response, StringBuilder trace_buffer)
			{
				// A response that is not JSON fails the whole call at this point.
				if (!response.ContentType.Contains("application/json"))
				{
					throw new KeyValueException("JSON request tampered", "Unexpected content type: " + response.ContentType);
				}

				// The body is buffered so the same bytes can be written to the trace and then
				// decoded.
				MemoryStream memory = new MemoryStream();

				Stream dataStream = response.GetResponseStream();
				byte[] buffer = new byte[4096];
				int count = 0;
				while ((count = dataStream.Read(buffer, 0, buffer.Length)) > 0)
				{
					memory.Write(buffer, 0, count);
				}
				// reset pointer
				memory.Position = 0;

				byte[] memoryResponse = memory.ToArray();

				CryptoTrace.AppendNameValueCrLf(trace_buffer, "Content-Type", response.ContentType, false);
				// The raw body goes into the trace as Base64.
				CryptoTrace.AppendNameValueCrLf(trace_buffer, "Content", Convert.ToBase64String(memoryResponse), true);

				memory.Seek(0, SeekOrigin.Begin);

				// Decodes with the response's declared character set.
				StreamReader reader = new StreamReader(memory, Encoding.GetEncoding(response.CharacterSet));
				string string_content = reader.ReadToEnd();

				reader.Close();

				memory.Close();

				// A body that does not parse throws with the raw text as detail.
				response_jso = JsonObject.Parse(string_content);

				if (response_jso == null)
				{
					throw new KeyValueException("JSON request tampered", string_content);
				}
			};

			try
			{
				// The handlers are attached only for this call and detached in finally, so later
				// Load or Post calls get neither the headers nor the JSON check, even when a
				// request throws.
				this.PreRequest += pre_request_handler;
				this.PostResponse += post_response_handler;

				if (method.Equals("GET"))
				{
					if (form_fields == null)
					{
						this.Load(new Uri(LastResponseUri, target).AbsoluteUri);
					}
					else
					{
						// Builds a query string from the fields: KKStatementId=42 gives
						// "?KKStatementId=42"; the last '&' is cut off.
						StringBuilder fields_cat = new StringBuilder("?");
						foreach (FormField f in form_fields) fields_cat.Append(f.Name).Append('=').Append(f.Value).Append('&');
						fields_cat.Length = fields_cat.Length - 1;
						this.Load(new Uri(LastResponseUri, target + fields_cat.ToString()).AbsoluteUri);
					}
				}
				else
				{
					if (form_action_node == null)
					{
						this.Post(form_fields, new Uri(LastResponseUri, target).AbsoluteUri);
					}
					else
					{
						// With a form node, the node decides where the fields are posted and the
						// target is ignored.
						this.Post(form_fields, form_action_node);
					}
				}
			}
			finally
			{
				this.PreRequest -= pre_request_handler;
				this.PostResponse -= post_response_handler;
			}

			// Throws for a C001 status, so callers receive only responses without that error.
			ExploreJSONErrors(response_jso);

			return response_jso;
		}

		private static HtmlDocument GenerateSNR(HtmlDocument doc)
		{
			return doc;
		}

		/// <summary>
		/// Throws when the top-level STATUS is the string "C001", otherwise returns true. The error
		/// text joins the T field of each MESSAGE entry, or without MESSAGE uses a fixed notice
		/// plus the raw JSON.
		/// </summary>
		private static bool ExploreJSONErrors(JsonObject r)
		{
			if (r.GetValue(new string[] { "STATUS" }) as string == "C001")
			{
				if (r.HasPath(new string[] { "MESSAGE" }))
				{
					StringBuilder message = new StringBuilder(80);

					foreach (object a in (Array)r.GetValue(new string[] { "MESSAGE" }))
					{
						message.Append(((JsonObject)a).GetText("T"));
					}

					string s = message.ToString();

					throw new KeyValueException("JSON request tampered", s);
				}
				else throw new KeyValueException("JSON request tampered", "The bank requires further actions to log into the account, please log into the account on their website to complete the neccessary actions", r.ToString());
			}

			return true;
		}

		/// <summary>
		/// Drops the time of day; only year, month and day are kept.
		/// </summary>
		private static VirtualDate ToVirtualDate(DateTime date)
		{
			return new VirtualDate(date.Year, date.Month, date.Day);
		}
	}
}
