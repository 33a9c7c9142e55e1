using System;

namespace DDBAC.Net.Swift
{
	/// <summary>One booking of a statement.</summary>
	public class BACSwiftStatementLine
	{
		public DateTime EntryDate { get; set; }

		public decimal Amount { get; set; }
	}
}
