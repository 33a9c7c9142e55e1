/*
 * Starts one portal server for the Portal test collection and gives tests the helpers that sign in
 * and build orders. The constructor gets a free loopback port from the OS and starts the server
 * there with portal.json from the output folder. It then sets BAC_HostMap so that CyraNex's
 * requests to the portal host reach that port. Dispose stops the server. Connect, Order and
 * Responses are static and are imported with using static.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DDBAC.Net;
using DDBAC.Web.Scraper;
using GarbevoPortal;
using Xunit;

namespace BankScraper.Tests
{
	/// <summary>
	/// Runs the portal stand-in on a free 127.0.0.1 port and points BAC_HostMap at it.
	/// </summary>
	public class PortalFixture : IDisposable
	{
		public const string UserId = "4711000123";
		public const string Pin = "12345678";
		public const string BankCode = "50030900";
		public const string Tagesgeld = "DE45500309001000123456";
		public const string Festgeld = "DE70500309002000123457";

		public PortalServer Portal;

		public PortalFixture()
		{
			// Port 0 makes the OS choose a free port. The probe is stopped at once so the server
			// can bind the same port.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint) probe.LocalEndpoint).Port;
			probe.Stop();
			Portal = new PortalServer(Path.Combine(AppContext.BaseDirectory, "portal.json"));
			Portal.Start(port);
			Environment.SetEnvironmentVariable("BAC_HostMap", "www.garbevo.de=http://127.0.0.1:" + port);
		}

		public void Dispose()
		{
			Portal.Stop();
		}

		private class PinSecurity : IBACSecurity
		{
			private string mPin;

			public PinSecurity(string pin)
			{
				mPin = pin;
			}

			public string getParameter(string id)
			{
				// Only parameter id 8814 gets the PIN; every other id gets null.
				return id == "8814" ? mPin : null;
			}
		}

		/// <summary>
		/// Connects a new CyraNex the way the example does and registers the HKKAR accounts.
		/// </summary>
		public static CyraNex Connect(string pin, out BACContact contact, out BACMessage answer, string userId = UserId)
		{
			contact = new BACContact();
			contact.UserID = userId;
			contact.BankCode = BankCode;
			CyraNex scraper = new CyraNex();
			answer = scraper.Connect(contact, new PinSecurity(pin));
			// Each HKKAR answer becomes a BACAccount on the contact, which later orders can then
			// name.
			foreach (BACSegment segment in Responses(answer))
			{
				if (segment.Type == "HKKAR")
					contact.Accounts.Add(new BACAccount(contact, segment));
			}
			return scraper;
		}

		public static BACSegment Order(string type, string account)
		{
			BACSegment order = new BACSegment(type, 1);
			// The account goes both into AccountIdentification and into field 6. Some tests change
			// field 6 alone.
			order["AccountIdentification", "AccountNumber"] = account;
			order["AccountIdentification", "BankCode"] = BankCode;
			order["6", 1] = account;
			return order;
		}

		public static System.Collections.Generic.List<BACSegment> Responses(BACMessage message)
		{
			// Lists the response segments of all transactions in transaction order. It is empty
			// when there are none.
			System.Collections.Generic.List<BACSegment> segments = new System.Collections.Generic.List<BACSegment>();
			foreach (BACTransaction transaction in message.Transactions)
				segments.AddRange(transaction.ResponseSegments);
			return segments;
		}
	}

	[CollectionDefinition("Portal")]
	public class PortalCollection : ICollectionFixture<PortalFixture>
	{
	}
}
