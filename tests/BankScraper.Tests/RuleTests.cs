/*
 * Tests the BACWebScraper rules that the jobs rely on, mostly without a portal, plus Execute's
 * refusals against a signed-in CyraNex. RuleScraper subclasses BACWebScraper to reach its
 * protected statement filling and segment comparison and to set the contact. TanScraper asks for a
 * TAN on DKBUM and refuses whatever TAN arrives. TanProvider supplies that TAN; it is swapped into
 * the static BACBanking.DialogDataProvider for one test and restored in finally. Refusal runs
 * VerifyOrderParameters, requires a KeyValueException, and returns that exception's text for
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Collections.KeyValue;
using DDBAC.Net;
using DDBAC.Net.Swift;
using DDBAC.Web.Scraper;
using Xunit;
using static BankScraper.Tests.PortalFixture;

namespace BankScraper.Tests
{
	/// <summary>
	/// The rules the jobs rest on: order checks, statement filling and acknowledgements.
	/// </summary>
	public class RuleTests
	{
		/// <summary>
		/// Opens BACWebScraper's protected parts to the tests.
		/// </summary>
		private class RuleScraper : BACWebScraper
		{
			/// <summary>
			/// Sets the protected dialog contact; tests that need no contact pass null.
			/// </summary>
			public RuleScraper(BACContact dialogContact)
			{
				contact = dialogContact;
			}

			public static void Fill(IEnumerable<BACSwiftStatementLine> lines, BACSwiftStatement statement, DateTime startDate, DateTime endDate)
			{
				FillStatement(lines, statement, startDate, endDate);
			}

			public bool Equal(BACSegment first, BACSegment second, object[,] comparisonList)
			{
				return EqualsSegment(first, second, comparisonList);
			}
		}

		/// <summary>
		/// Asks for a TAN on DKBUM without a dialog; the bank refuses the TAN.
		/// </summary>
		private class TanScraper : RuleScraper
		{
			public TanScraper(BACContact dialogContact) : base(dialogContact)
			{
			}

			protected override void ExecuteDKBUM(BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction)
			{
				// Asks for a TAN in the middle of the order. TanProvider answers at once, and the
				// scraper then reaches FinishTwoStepTransactionImpl.
				RequestSecureAnswer(transaction, "Bitte TAN eingeben", "4711", (BACPhotoTan) null, (string) null);
			}

			public override BACMessage FinishTwoStepTransactionImpl(BACMessage aMessage, BACSecureString sTan)
			{
				// The code and text of this exception end up on the transaction acknowledgement,
				// as RefusedTanFailsTheOrder checks.
				throw new KeyValueException("9941", "TAN ungültig");
			}
		}

		private class TanProvider : BACDialogDataProvider
		{
			public override BACDialogResults QueryTAN(IntPtr owner, BACContact contact, BACChallengeResponseData responseData, BACTwoStepProcedure procedure, BACSegment order)
			{
				// Puts a TAN on the contact and reports Ok, as a user confirming the dialog would.
				contact.SetTan(new BACSecureString("123456"));
				return BACDialogResults.Ok;
			}
		}

		private static string Refusal(BACWebScraper scraper, BACSegment order, BACSegment bpd)
		{
			// CurrentValue returns the refusal text that the tests compare.
			return Assert.Throws<KeyValueException>(delegate { scraper.VerifyOrderParameters(order, bpd); }).CurrentValue();
		}

		private static BACSwiftStatementLine Line(DateTime date, decimal amount)
		{
			return new BACSwiftStatementLine { EntryDate = date, Amount = amount };
		}

		[Fact]
		public void StatementRequestLimits()
		{
			RuleScraper scraper = new RuleScraper(null);
			scraper.Ticket = new BACTicket(TextWriter.Null);
			BACSegment bpd = new BACSegment("HIKAZS", 5);
			BACSegment order = new BACSegment("HKKAZ", 5);

			// An end date before the start is refused with the timeframe text. An end date after
			// today is refused with the date text.
			order["StartDate", 1] = DateTime.Today;
			order["EndDate", 1] = DateTime.Today.AddDays(-1);
			Assert.Equal("Invalid HKSAL timeframe.", Refusal(scraper, order, bpd));
			order["EndDate", 1] = DateTime.Today.AddDays(1);
			Assert.Equal("Invalid HKSAL date.", Refusal(scraper, order, bpd));

			order["EndDate", 1] = null;
			// The start lies 100 days back with no end date. A MaxTimeframe of 90 is reported in
			// days, 95 is reported as 3 months, and 100 covers the range so the order passes.
			order["StartDate", 1] = DateTime.Today.AddDays(-100);
			bpd["SegmentParameters", "MaxTimeframe"] = 90;
			Assert.Equal("Error 9340: Time frame based request too large, max. 90 days.", Refusal(scraper, order, bpd));
			bpd["SegmentParameters", "MaxTimeframe"] = 95;
			Assert.Equal("Error 9340: Time frame based request too large, max. 3 months.", Refusal(scraper, order, bpd));
			bpd["SegmentParameters", "MaxTimeframe"] = 100;
			scraper.VerifyOrderParameters(order, bpd);

			// MaxEntries is refused when the BPD disallows it. AllAccounts true gets one text
			// while AllAccountsAllowed is unset and another once it is false.
			order["MaxEntries", 1] = 10;
			bpd["SegmentParameters", "MaxEntriesAllowed"] = false;
			Assert.Equal("Invalid HKSAL.", Refusal(scraper, order, bpd));
			order["MaxEntries", 1] = null;
			order["AllAccounts", 1] = true;
			Assert.Equal("All accounts not supported.", Refusal(scraper, order, bpd));
			bpd["SegmentParameters", "AllAccountsAllowed"] = false;
			Assert.Equal("Invalid HKSAL data.", Refusal(scraper, order, bpd));
		}

		[Fact]
		public void TransferAndIbanRequestRefusals()
		{
			BACContact contact = new BACContact();
			RuleScraper scraper = new RuleScraper(contact);
			BACSegment bpd = new BACSegment("HITUES", 1);
			// No back-dating, 30 business days ahead, two purpose lines and text key 51 are the
			// limits that the orders below are checked against.
			bpd["SegmentParameters", "BackDatableTimespanBusdays"] = 0;
			bpd["SegmentParameters", "AdvancedTimespanBusdays"] = 30;
			bpd["SegmentParameters", "MaxPurposeLines"] = 2;
			bpd["SegmentParameters", "AllowedTextKey1"] = "51";
			BACSegment order = new BACSegment("HKTUE", 1);

			Assert.Equal("Execution date missing.", Refusal(scraper, order, bpd));
			order["ExecutionDate", 1] = DateTime.Today.AddDays(-1);
			Assert.Equal("Execution date must be present or future", Refusal(scraper, order, bpd));
			order["ExecutionDate", 1] = DateTime.Today.AddDays(31);
			Assert.Equal("Execution date too far advanced, limit 30 business days.", Refusal(scraper, order, bpd));
			bpd["SegmentParameters", "BackDatableTimespanBusdays"] = 2;
			order["ExecutionDate", 1] = DateTime.Today.AddDays(1);
			Assert.Equal("Execution date too far back, limit 2 business days.", Refusal(scraper, order, bpd));
			bpd["SegmentParameters", "BackDatableTimespanBusdays"] = 0;

			// From here the execution date passes. Each following refusal needs the fields set
			// before it: text key 52 is not allowed, a third purpose line exceeds the limit of
			// two, recipient country 276 is refused, and an empty recipient bank code gets the
			// home-account text.
			order["Amount", "Value"] = 10m;
			order["TextKey", 1] = "52";
			order["OrderingAccount0", "CountryCode"] = "280";
			order["RecipientAccount0", "CountryCode"] = "280";
			order["RecipientAccount0", "BankCode"] = BankCode;
			Assert.Equal("Unsupported HKSPA.", Refusal(scraper, order, bpd));
			order["TextKey", 1] = "51";
			order["Purpose", "Line3"] = "c";
			Assert.Equal("Too many purpose lines, max. 2.", Refusal(scraper, order, bpd));
			order["Purpose", "Line3"] = null;
			order["RecipientAccount0", "CountryCode"] = "276";
			Assert.Equal("Invalid HKSPA.", Refusal(scraper, order, bpd));
			order["RecipientAccount0", "CountryCode"] = "280";
			order["RecipientAccount0", "BankCode"] = "";
			Assert.Equal("Home account, call bank support.", Refusal(scraper, order, bpd));
			order["RecipientAccount0", "BankCode"] = BankCode;
			scraper.VerifyOrderParameters(order, bpd);

			// An order type that the BPD does not list is refused. An institute name or a BIC is
			// refused while the BPD marks it as not due. The order passes only once an IBAN is
			// set.
			BACSegment hieka = new BACSegment("HIEKAS", 1);
			hieka["Parameter", "AllowedOrderType1"] = "A";
			hieka["Parameter", "Angabe_des_Institutsnamens_faellig"] = false;
			hieka["Parameter", "Angabe_des_BIC_faellig"] = false;
			hieka["Parameter", "Check_of_IBAN/BIC_combination_faellig"] = true;
			BACSegment hkeka = new BACSegment("HKEKA", 1);
			hkeka["OrderType", 1] = "B";
			Assert.Equal("Requesting IBAN not supported in HKIBN.", Refusal(scraper, hkeka, hieka));
			hkeka["OrderType", 1] = "A";
			hkeka["InstituteName", 1] = "Bank";
			Assert.Equal("Invalid HKIBN.", Refusal(scraper, hkeka, hieka));
			hkeka["InstituteName", 1] = null;
			hkeka["BIC", 1] = "GARBDEFFXXX";
			Assert.Equal("Invalid HKIBN.", Refusal(scraper, hkeka, hieka));
			hkeka["BIC", 1] = null;
			Assert.Equal("Invalid HKIBN.", Refusal(scraper, hkeka, hieka));
			hkeka["IBAN", 1] = Tagesgeld;
			scraper.VerifyOrderParameters(hkeka, hieka);
		}

		[Fact]
		public void RefusedTanFailsTheOrder()
		{
			BACContact contact = new BACContact();
			contact.BankCode = BankCode;
			// A DIBUMS entry in BankData and an HKKAR for Tagesgeld are enough for Execute to take
			// a DKBUM order without signing in.
			contact.BankData.Add(new BACSegment("DIBUMS", 1));
			BACSegment upd = new BACSegment("HKKAR", 6);
			upd["KTV", "KIK-Cp"] = Tagesgeld;
			upd["KTV", "KIK-Land"] = BankCode;
			contact.Accounts.Add(new BACAccount(contact, upd));
			// The provider is static and shared, so the previous one is kept and restored in
			// finally.
			BACDialogDataProvider provider = BACBanking.DialogDataProvider;
			BACBanking.DialogDataProvider = new TanProvider();
			try
			{
				BACMessage answer = new TanScraper(contact).Execute(Order("DKBUM", Tagesgeld));

				// The refusal shows on both levels: 9999 on the message, and the exception's own
				// code on the transaction.
				Assert.Equal("9999", answer.Acknowledgement["Response1", "Code"]);
				Assert.Equal("9941", answer.Transactions[0].Acknowledgement["Response1", "Code"]);
			}
			finally
			{
				BACBanking.DialogDataProvider = provider;
			}
		}

		[Fact]
		public void SegmentsDifferWhenOnlyOneHasAValue()
		{
			RuleScraper scraper = new RuleScraper(null);
			BACSegment first = new BACSegment("HIUMS", 2);
			BACSegment second = new BACSegment("HIUMS", 2);
			// The list holds pairs of group and field to compare. A value present on only one side
			// makes the segments unequal, whichever argument order is used.
			object[,] amount = { { "Buchung:1", "Betrag" } };
			second["Buchung:1", "Betrag"] = 10m;

			Assert.False(scraper.Equal(first, second, amount));
			Assert.False(scraper.Equal(second, first, amount));
			first["Buchung:1", "Betrag"] = 10m;
			Assert.True(scraper.Equal(first, second, amount));
		}

		[Fact]
		public void FillStatementSplitsBookingsAroundTheRange()
		{
			DateTime start = new DateTime(2026, 1, 10);
			DateTime end = new DateTime(2026, 1, 20);
			BACSwiftStatement statement = new BACSwiftStatement { ClosingBalanceAmount = 500 };
			BACSwiftStatementLine inside = Line(start.AddDays(1), 100);

			// Trace: the closing balance 500 less the booking after the end (50) gives the range's
			// closing balance 450. Less the inside booking (100) gives the opening balance 350.
			// The booking before the start changes no balance but sets the opening date, and only
			// the inside line is kept.
			RuleScraper.Fill(new BACSwiftStatementLine[] { Line(end.AddDays(1), 50), inside, Line(start.AddDays(-5), 30) }, statement, start, end);

			Assert.Equal(350, statement.OpeningBalanceAmount);
			Assert.Equal(450, statement.ClosingBalanceAmount);
			Assert.Equal(start.AddDays(-5), statement.OpeningBalanceDate);
			Assert.Equal(start.AddDays(1), statement.ClosingBalanceDate);
			Assert.Equal(1, statement.StatementLines.Count);
			Assert.Same(inside, statement.StatementLines[0]);

			BACSwiftStatement open = new BACSwiftStatement { ClosingBalanceAmount = 500 };
			// MinValue for both dates keeps every line. 500 less 100 gives an opening balance of
			// 400, the opening date is one day before the booking, and the closing date is the
			// booking's date.
			RuleScraper.Fill(new BACSwiftStatementLine[] { inside }, open, DateTime.MinValue, DateTime.MinValue);
			Assert.Equal(400, open.OpeningBalanceAmount);
			Assert.Equal(start, open.OpeningBalanceDate);
			Assert.Equal(start.AddDays(1), open.ClosingBalanceDate);
		}

		[Fact]
		public void SortedInsertKeepsArrivalOrderOnOneDay()
		{
			BACSwiftStatementLine first = Line(new DateTime(2026, 3, 2), 1);
			BACSwiftStatementLine second = Line(new DateTime(2026, 3, 2), 2);
			BACSwiftStatementLine earlier = Line(new DateTime(2026, 3, 1), 3);
			List<BACSwiftStatementLine> lines = new List<BACSwiftStatementLine>();

			// Lines on the same date keep their arrival order, and a line with an earlier date
			// goes before them.
			foreach (BACSwiftStatementLine line in new BACSwiftStatementLine[] { first, second, earlier })
				BACWebScraper.InsertStatementLineSorted(lines, line);

			Assert.Equal(new BACSwiftStatementLine[] { earlier, first, second }, lines);
		}

		[Fact]
		public void AcknowledgementsWrapCutAndListProcedures()
		{
			RuleScraper scraper = new RuleScraper(null);
			string text = "Dies ist eine lange Meldung der Bank, die nicht in eine einzige Zeile der Rueckmeldung passt.";
			string parameter = "0123456789012345678901234567890123456789";

			// Each row holds a code, a text and an optional parameter. A text too long for one
			// entry is split at a space into Response1 and Response2, each at most 80 characters,
			// with the code repeated on the continuation. That shifts the next row to Response3,
			// whose parameter is cut to 35 characters.
			BACSegment plain = scraper.BuildAcknowledgementWithProcedures(null, new string[,] { { "0020", text, null }, { "3040", "Warnung", parameter } });

			Assert.Equal("HIRMS", plain.Type);
			Assert.Equal("0020", plain["Response2", "Code"]);
			Assert.Equal(text, plain["Response1", "Text"] + " " + plain["Response2", "Text"]);
			Assert.True(((string) plain["Response1", "Text"]).Length <= 80);
			Assert.Equal("3040", plain["Response3", "Code"]);
			Assert.Equal(parameter.Substring(0, 35), plain["Response3", "Parameter1"]);

			BACSegments bpd = new BACSegments();
			BACSegment hitans = new BACSegment("HITANS", 6);
			hitans["TwoStepProcedure1", "SecurityFunction"] = 912;
			hitans["TwoStepProcedure2", "SecurityFunction"] = 920;
			bpd.Add(hitans);

			// With two-step procedures in the BPD, an AuthTan entry follows the given row. Its
			// parameters list each procedure's security function in order.
			BACSegment withTan = scraper.BuildAcknowledgementWithProcedures(new BACTwoStepProcedures(bpd), new string[,] { { "0020", "In Ordnung" } });

			Assert.Equal("AuthTan", withTan["Response2", "Code"]);
			Assert.Equal(912, withTan["Response2", "Parameter1"]);
			Assert.Equal(920, withTan["Response2", "Parameter2"]);
		}
	}

	/// <summary>
	/// Execute's refusals, against a scraper signed in at the portal stand-in.
	/// </summary>
	[Collection("Portal")]
	public class ExecuteRuleTests
	{
		/// <summary>
		/// A refusal means 9999 on the message, the given code and text on the transaction, and no
		/// response segments.
		/// </summary>
		private static void AssertRefused(BACMessage answer, string code, string text)
		{
			Assert.Equal("9999", answer.Acknowledgement["Response1", "Code"]);
			Assert.Equal(code, answer.Transactions[0].Acknowledgement["Response1", "Code"]);
			Assert.Equal(text, answer.Transactions[0].Acknowledgement["Response1", "Text"]);
			Assert.Empty(answer.Transactions[0].ResponseSegments);
		}

		[Fact]
		public void ExecuteRefusesWhatTheContactOrTheBpdDoesNotOffer()
		{
			BACContact contact;
			BACMessage answer;
			CyraNex scraper = Connect(Pin, out contact, out answer);

			// An IBAN without a contract, an order type the account does not offer, and MaxEntries
			// on DKBKU each fail with their own code and text.
			AssertRefused(scraper.Execute(Order("DKBUM", "DE02500309009999999999")), "9999", "No account found or HKXYZ order.");
			AssertRefused(scraper.Execute(Order("HKKAZ", Tagesgeld)), "9999", "Specified account does not supply feature HKXYZ.");
			BACSegment dkbku = Order("DKBKU", Tagesgeld);
			dkbku["MaxEntries", 1] = 5;
			AssertRefused(scraper.Execute(dkbku), "DDBAC.Err.-3", "Invalid HKSAL.");

			// Through the IDialog interface, PIN change, locking and suspending each throw
			// NotSupportedException.
			IDialog dialog = scraper;
			Assert.Throws<NotSupportedException>(delegate { dialog.ChangePin(new BACSecureString("87654321")); });
			Assert.Throws<NotSupportedException>(delegate { dialog.LockContact(); });
			Assert.Throws<NotSupportedException>(delegate { dialog.SuspendDialog(); });
		}
	}
}
