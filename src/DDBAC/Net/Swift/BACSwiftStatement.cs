/*
 * Holds the header fields and the opening and closing balances of one statement as settable
 * properties, with its bookings in a BACSwiftStatementLines the statement owns. The collection
 * exists from construction, so StatementLines is never null and starts empty. Add is the public
 * way to append a booking, since the collection's own Add is internal.
 */
using System;

namespace DDBAC.Net.Swift
{
	/// <summary>An account statement in the terms of an MT940 statement.</summary>
	public class BACSwiftStatement
	{
		private BACSwiftStatementLines m_aStatementLines = new BACSwiftStatementLines();

		public string TransactionReferenceNumber { get; set; }

		public string AccountIdentificationCode { get; set; }

		public string StatementNumber { get; set; }

		public decimal OpeningBalanceAmount { get; set; }

		public string OpeningBalanceCurrencyCode { get; set; }

		public DateTime OpeningBalanceDate { get; set; }

		public decimal ClosingBalanceAmount { get; set; }

		public string ClosingBalanceCurrencyCode { get; set; }

		public DateTime ClosingBalanceDate { get; set; }

		public BACSwiftStatementLines StatementLines
		{
			get
			{
				return m_aStatementLines;
			}
		}

		public void Add(BACSwiftStatementLine line)
		{
			m_aStatementLines.Add(line);
		}
	}
}
