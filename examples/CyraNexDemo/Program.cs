/*
 * Runs the CyraNex scraper from the command line. It prints the scraper's parameters and
 * transactions, then connects with the user id and bank code on a contact and the PIN behind a
 * security object. Each HKKAR segment in the connect answer becomes an account of the contact. For
 * every account it executes HKSAL and the three DK orders, then executes HKSPA and disconnects. It
 * returns 2 for wrong usage, 1 when the connect fails, and 0 after disconnecting.
 */
using System;
using DDBAC.Net;
using DDBAC.Web;
using DDBAC.Web.Scraper;

namespace CyraNexDemo
{
	/// <summary>
	/// Does the host's part for the CyraNex scraper: makes the contact, hands in the PIN, calls
	/// the scraper and prints its answers.
	/// Usage: CyraNexDemo &lt;user id&gt; &lt;PIN&gt; &lt;bank code&gt;
	/// </summary>
	internal class Program
	{
		/// <summary>
		/// Hands out the portal PIN as parameter 8814.
		/// </summary>
		private class PinSecurity : IBACSecurity
		{
			private string mPin;

			public PinSecurity(string pin)
			{
				mPin = pin;
			}

			public string getParameter(string id)
			{
				// Any other parameter id gets null.
				return id == "8814" ? mPin : null;
			}
		}

		private static int Main(string[] args)
		{
			if (args.Length != 3)
			{
				Console.WriteLine("Usage: CyraNexDemo <user id> <PIN> <bank code>");
				return 2;
			}
			BACContact contact = new BACContact();
			contact.UserID = args[0];
			contact.BankCode = args[2];
			CyraNex scraper = new CyraNex();

			foreach (ParameterInfo parameter in scraper.Parameters)
				Console.WriteLine("Parameter " + parameter.ID + ": " + parameter.Name);
			foreach (TransactionInfo transaction in scraper.Transactions)
				Console.WriteLine("Transaction " + transaction.OrderType + " version " + transaction.Version);

			BACMessage answer = scraper.Connect(contact, new PinSecurity(args[1]));
			Print("Connect", answer);
			// Success means the worst acknowledgement code is below 9000, so warnings do not stop
			// the run.
			if (!answer.Evaluate().Success())
				return 1;
			foreach (BACTransaction transaction in answer.Transactions)
			{
				foreach (BACSegment segment in transaction.ResponseSegments)
				{
					// Only HKKAR segments become accounts, and each keeps its contact for the
					// country code.
					if (segment.Type == "HKKAR")
						contact.Accounts.Add(new BACAccount(contact, segment));
				}
			}

			foreach (BACAccount account in contact.Accounts)
			{
				BACSegment hksal = Order("HKSAL", 5, account);
				hksal["AllAccounts", 1] = false;
				Print("HKSAL " + account.AccountNumber, scraper.Execute(hksal));
				foreach (string type in new string[] { "DKBUM", "DKBKU", "DKBKD" })
				{
					BACSegment order = Order(type, 1, account);
					order["6", 1] = account.AccountNumber;
					Print(type + " " + account.AccountNumber, scraper.Execute(order));
				}
			}
			Print("HKSPA", scraper.Execute(new BACSegment("HKSPA", 1)));

			scraper.Disconnect();
			Console.WriteLine("Disconnected");
			return 0;
		}

		/// <summary>
		/// Addresses the order by account number and bank code, the same pair
		/// BACContact.GetExecutingAccount matches on.
		/// </summary>
		private static BACSegment Order(string type, int version, BACAccount account)
		{
			BACSegment order = new BACSegment(type, version);
			order["AccountIdentification", "AccountNumber"] = account.AccountNumber;
			order["AccountIdentification", "BankCode"] = account.BankCode;
			return order;
		}

		private static void Print(string title, BACMessage message)
		{
			Console.WriteLine("== " + title);
			// Acknowledgement may be null, and WriteLine then prints an empty line.
			Console.WriteLine(message.Acknowledgement);
			foreach (BACTransaction transaction in message.Transactions)
			{
				Console.WriteLine(transaction.Acknowledgement);
				foreach (BACSegment segment in transaction.ResponseSegments)
					Console.WriteLine(segment);
			}
		}
	}
}
