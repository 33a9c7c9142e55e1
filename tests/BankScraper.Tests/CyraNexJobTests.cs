/*
 * Runs CyraNex's jobs against the portal server that the shared fixture starts, with one test per
 * job: sign-in, balance, bookings, statement info, statements, SEPA data, sign-out and
 * ExecuteMessage. Most tests first call Connect with a PIN, and sometimes a user id. Connect signs
 * in and registers one account per HKKAR answer. The test then executes orders built by Order and
 * reads the replies through Responses, which gathers the response segments of every transaction.
 * All tests in the Portal collection share one server, so the amounts and accounts they expect
 * come from its data file.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DDBAC.Net;
using DDBAC.Web.Scraper;
using Xunit;
using static BankScraper.Tests.PortalFixture;

namespace BankScraper.Tests
{
	/// <summary>
	/// One test a job of CyraNex, driven against the portal stand-in as the example drives it.
	/// </summary>
	[Collection("Portal")]
	public class CyraNexJobTests
	{
		/// <summary>
		/// Used here only to read the server's count of signed-in sessions.
		/// </summary>
		private PortalFixture mFixture;

		/// <summary>
		/// xUnit passes in the one PortalFixture that the Portal collection shares.
		/// </summary>
		public CyraNexJobTests(PortalFixture fixture)
		{
			mFixture = fixture;
		}

		/// <summary>
		/// Finds the first response segment of the given type across all transactions. It returns
		/// null when nothing matches, because List.Find yields the default value.
		/// </summary>
		private static BACSegment Single(BACMessage message, string type)
		{
			return Responses(message).Find(delegate(BACSegment segment) { return segment.Type == type; });
		}

		[Fact]
		public void SignInAnswersBpdUpdAndOneAccountPerContract()
		{
			BACContact contact;
			BACMessage answer;
			Connect(Pin, out contact, out answer);

			Assert.Equal("0020", answer.Acknowledgement["Response1", "Code"]);
			Assert.Equal("0020", answer.Transactions[0].Acknowledgement["Response1", "Code"]);
			List<BACSegment> responses = Responses(answer);
			// Sign-in must deliver each of these parameter segments at least once.
			foreach (string type in new string[] { "HISALS", "HISPAS", "DIBUMS", "DIBKUS", "DIBKDS" })
				Assert.Contains(responses, delegate(BACSegment segment) { return segment.Type == type; });
			Assert.Equal(UserId, Single(answer, "HIUPA")["UserId", 1]);
			// The contracts come back as HKKAR segments in portal order, Tagesgeld before
			// Festgeld, and every one names the same owner.
			List<BACSegment> hkkar = responses.FindAll(delegate(BACSegment segment) { return segment.Type == "HKKAR"; });
			Assert.Equal(new object[] { Tagesgeld, Festgeld }, hkkar.ConvertAll(delegate(BACSegment segment) { return segment["KTV", "KIK-Cp"]; }));
			Assert.All(hkkar, delegate(BACSegment segment) { Assert.Equal("Jürgen Müller", segment["AccountOwner", 1]); });
			// Field 7 holds the last ten digits of the Tagesgeld IBAN.
			Assert.Equal("1000123456", hkkar[0]["7", 1]);
			Assert.Equal(5, contact.BankData.Count);
		}

		[Fact]
		public void WrongPinGivesThePortalsTextOnHkidn()
		{
			BACContact contact;
			BACMessage answer;
			// The portal refuses any PIN but the fixture's. The refusal sits on the HKIDN
			// transaction with the portal's own text. No HKKAR comes back, so Connect registers no
			// account.
			Connect("87654321", out contact, out answer);

			Assert.Equal("9999", answer.Acknowledgement["Response1", "Code"]);
			Assert.Equal("HKIDN", answer.Transactions[0].OrderSegment.Type);
			Assert.Equal("Die PIN ist nicht korrekt.", answer.Transactions[0].Acknowledgement["Response1", "Text"]);
			Assert.Empty(contact.Accounts);
		}

		[Fact]
		public void BalanceOfOneAccount()
		{
			BACContact contact;
			BACMessage answer;
			CyraNex scraper = Connect(Pin, out contact, out answer);
			BACSegment hksal = Order("HKSAL", Festgeld);
			// With AllAccounts false, only the named account is asked for, so exactly one HIUPD
			// comes back.
			hksal["AllAccounts", 1] = false;

			BACMessage result = scraper.Execute(hksal);

			Assert.Equal("0020", result.Transactions[0].Acknowledgement["Response1", "Code"]);
			BACSegment hiupd = Assert.Single(Responses(result));
			Assert.Equal("HIUPD", hiupd.Type);
			Assert.Equal(Festgeld, hiupd["AccountIdentification", "AccountNumber"]);
			Assert.Equal(25138.05m, hiupd["BLA", "Betrag"]);
			Assert.Equal("C", hiupd["BLA", "D/C"]);
		}

		[Fact]
		public void BookingsOfOneAccount()
		{
			BACContact contact;
			BACMessage answer;
			CyraNex scraper = Connect(Pin, out contact, out answer);

			// DKBUM puts the bookings into one HIUMS as groups Buchung:1, Buchung:2 and so on. The
			// data file holds seven for Tagesgeld, so Buchung:8 is absent.
			BACSegment hiums = Single(scraper.Execute(Order("DKBUM", Tagesgeld)), "HIUMS");

			Assert.Equal(9029.73m, hiums["Statusrelevant", "Betrag"]);
			Assert.True(hiums.Exists("Buchung:7", "Betrag"));
			Assert.False(hiums.Exists("Buchung:8", "Betrag"));
			// Booking 3 is a debit marked D and booking 1 a credit marked C; each keeps its
			// transaction text and value date.
			Assert.Equal(2.61m, hiums["Buchung:3", "Betrag"]);
			Assert.Equal("D", hiums["Buchung:3", "D/C"]);
			Assert.Equal("Kapitalertragsteuer", hiums["Buchung:3", "VorgangsBezeichnung"]);
			Assert.Equal("20261130", hiums["Buchung:3", "Valuta"].ToString());
			Assert.Equal("C", hiums["Buchung:1", "D/C"]);
			Assert.Equal("20261201", hiums["HIS", "Datum"].ToString());
		}

		[Fact]
		public void AccountWithoutBookingsHasEmptyLists()
		{
			BACContact contact;
			BACMessage answer;
			// This user has its own PIN, and its one contract has no bookings and no statements.
			CyraNex scraper = Connect("24681357", out contact, out answer, "4711000456");
			string account = "DE95500309003000123458";

			BACSegment hiums = Single(scraper.Execute(Order("DKBUM", account)), "HIUMS");
			Assert.Equal(0m, hiums["Statusrelevant", "Betrag"]);
			Assert.False(hiums.Exists("Buchung:1", "Betrag"));
			// With nothing to list, the DKBKU and DKBKD answers still hold their message parts, as
			// empty strings rather than missing fields.
			Assert.Equal("", Single(scraper.Execute(Order("DKBKU", account)), "HIKAZ")["NachrichtTeil1", "NachrichtPart:1"]);
			Assert.Equal("", Single(scraper.Execute(Order("DKBKD", account)), "HIKAZ")["NachrichtPart:1", 1]);
		}

		[Fact]
		public void OrdersFetchTheContractsWhenNoneAreCached()
		{
			BACContact contact;
			BACMessage answer;
			CyraNex scraper = Connect(Pin, out contact, out answer);
			// Reflection reaches the private response_jso_accounts cache, so that each order type
			// can run with the cache cleared.
			FieldInfo cache = typeof(CyraNex).GetField("response_jso_accounts", BindingFlags.NonPublic | BindingFlags.Instance);

			foreach (string type in new string[] { "DKBUM", "DKBKU", "DKBKD" })
			{
				// With the cache cleared, the order must fetch the contracts itself. It still
				// yields exactly one response, under message code 0010.
				cache.SetValue(scraper, null);
				BACMessage result = scraper.Execute(Order(type, Festgeld));
				Assert.Equal("0010", result.Acknowledgement["Response1", "Code"]);
				Assert.Single(Responses(result));
			}
		}

		[Fact]
		public void StatementInfoOfOneAccount()
		{
			BACContact contact;
			BACMessage answer;
			CyraNex scraper = Connect(Pin, out contact, out answer);

			BACSegment hikaz = Single(scraper.Execute(Order("DKBKU", Festgeld)), "HIKAZ");

			// DKBKU answers with a version 3 HIKAZ. Its first part lists the statement titles
			// joined by commas and carries the credit balance.
			Assert.Equal(3, hikaz.Version);
			Assert.Equal(Festgeld, hikaz["NachrichtTeil1", "6"]);
			Assert.Equal("Kontoauszug 11/2026 vom 03.11.2026,Kontoauszug 8/2026 vom 03.08.2026", hikaz["NachrichtTeil1", "NachrichtPart:1"]);
			Assert.Equal(25138.05m, hikaz["NachrichtTeil1", "Credit-Saldo-Betrag"]);
			Assert.Equal("C", hikaz["NachrichtTeil1", "Credit-Saldo-D/C"]);
		}

		[Fact]
		public void StatementOfOneAccountAndOfAnUnknownOne()
		{
			BACContact contact;
			BACMessage answer;
			CyraNex scraper = Connect(Pin, out contact, out answer);

			BACSegment hikaz = Single(scraper.Execute(Order("DKBKD", Tagesgeld)), "HIKAZ");
			// DKBKD answers with a version 2 HIKAZ. Its Nachricht field holds today's date as
			// dd.MM.yyyy, so this assertion follows the clock.
			Assert.Equal(2, hikaz.Version);
			Assert.Equal(Tagesgeld, hikaz["6", 1]);
			Assert.Equal(DateTime.Today.ToString("dd.MM.yyyy"), hikaz["Nachricht", 1]);
			Assert.Equal(9029.73m, hikaz["Kontostand", "Betrag"]);
			Assert.Equal("20261201", hikaz["17", "Datum"].ToString());
			// The account number comes back grouped three, three and four digits, separated by
			// spaces.
			Assert.Equal("100 012 3456", hikaz["17", "Kreditkartennummer"]);

			BACSegment unknown = Order("DKBKD", Tagesgeld);
			// Only field 6 is changed, to an IBAN with no contract. The call fails on the message,
			// the transaction acknowledgement carries the text checked below, and no response
			// segment is kept.
			unknown["6", 1] = "DE00500309009999999999";
			BACMessage failed = scraper.Execute(unknown);
			Assert.Equal("9999", failed.Acknowledgement["Response1", "Code"]);
			Assert.Equal("JSON request tampered", failed.Transactions[0].Acknowledgement["Response1", "Code"]);
			Assert.Empty(Responses(failed));
		}

		[Fact]
		public void SepaAccountData()
		{
			BACContact contact;
			BACMessage answer;
			CyraNex scraper = Connect(Pin, out contact, out answer);

			// HKSPA needs no account. HISPA lists the IBANs in contract order as
			// AllowedIdentifier_SEPA1 and AllowedIdentifier_SEPA2, with the BIC alongside and no
			// third entry.
			BACSegment hispa = Single(scraper.Execute(new BACSegment("HKSPA", 1)), "HISPA");

			Assert.Equal(Tagesgeld, hispa["AllowedIdentifier_SEPA1", "AccountIdentifierIBAN"]);
			Assert.Equal(Festgeld, hispa["AllowedIdentifier_SEPA2", "AccountIdentifierIBAN"]);
			Assert.Equal("GARBDEFFXXX", hispa["AllowedIdentifier_SEPA2", "AccountIdentifierBIC"]);
			Assert.False(hispa.Exists("AllowedIdentifier_SEPA3", "AccountIdentifierIBAN"));
		}

		[Fact]
		public void SignOutEndsThePortalSession()
		{
			BACContact contact;
			BACMessage answer;
			CyraNex scraper = Connect(Pin, out contact, out answer);
			// The count is read just before Disconnect, because other tests in the collection sign
			// in and never sign out. Disconnect must lower it by exactly one.
			int signedIn = mFixture.Portal.SignedInSessions;

			scraper.Disconnect();

			Assert.Equal(signedIn - 1, mFixture.Portal.SignedInSessions);
		}

		[Fact]
		public void TransactionsAndSessionTimeout()
		{
			// The offered order types, in the order CyraNex declares them.
			List<string> orders = new CyraNex().Transactions.ConvertAll(delegate(DDBAC.Net.TransactionInfo info) { return info.OrderType; });
			Assert.Equal(new string[] { "HKSAL", "HKSPA", "DKBUM", "DKBKU", "DKBKD" }, orders);

			// A new CyraNex reads BAC_CyraNex.Timeout, so the variable is set before construction
			// and cleared in finally. Without it, the timeout is 0.
			Environment.SetEnvironmentVariable("BAC_CyraNex.Timeout", "300");
			try
			{
				Assert.Equal(300, new CyraNex().SessionTimeout);
			}
			finally
			{
				Environment.SetEnvironmentVariable("BAC_CyraNex.Timeout", null);
			}
			Assert.Equal(0, new CyraNex().SessionTimeout);
		}

		[Fact]
		public void ExecuteMessageCopiesTheAnswer()
		{
			BACContact contact;
			BACMessage answer;
			CyraNex scraper = Connect(Pin, out contact, out answer);
			// ExecuteMessage writes its answer into the message passed in. The message code, the
			// transaction status and the balance segment are all read back from that same object.
			BACMessage message = new BACMessage();
			BACSegment hksal = Order("HKSAL", Tagesgeld);
			hksal["AllAccounts", 1] = false;
			message.AddTransaction(hksal);

			scraper.ExecuteMessage(message);

			Assert.Equal("0010", message.Acknowledgement["Response1", "Code"]);
			Assert.Equal("0020", message.Transactions[0].StatusSegment["Response1", "Code"]);
			Assert.Equal(9029.73m, Assert.Single(message.Transactions[0].ResponseSegments)["BLA", "Betrag"]);
		}
	}
}
