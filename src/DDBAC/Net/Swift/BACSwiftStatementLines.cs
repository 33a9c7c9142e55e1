using System.Collections.Generic;

namespace DDBAC.Net.Swift
{
	/// <summary>The bookings of a statement, in the order they were added.</summary>
	public class BACSwiftStatementLines
	{
		private List<BACSwiftStatementLine> m_aLines = new List<BACSwiftStatementLine>();

		public int Count
		{
			get
			{
				return m_aLines.Count;
			}
		}

		public BACSwiftStatementLine this[int index]
		{
			get
			{
				return m_aLines[index];
			}
		}

		internal void Add(BACSwiftStatementLine line)
		{
			m_aLines.Add(line);
		}
	}
}
