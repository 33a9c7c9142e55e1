using System;
using System.IO;

namespace DDBAC.Net
{
	/// <summary>
	/// Writes the trace of a session to a TextWriter; may carry a simulation that replaces
	/// the portal.
	/// </summary>
	public class BACTicket
	{
		private readonly TextWriter m_aWriter;

		public BACTicket(TextWriter writer)
		{
			m_aWriter = writer;
		}

		/// <summary>Recorded portal answers to replay instead of the network; null unless set.</summary>
		public BACSimulation Simulation { get; set; }

		public void Trace(BACMonitorTraceLevel level, string text)
		{
			Trace(level, text, null);
		}

		public void Trace(BACMonitorTraceLevel level, string text, Exception ex)
		{
			m_aWriter.WriteLine("[" + level + "] " + text);
			if (ex != null)
				m_aWriter.WriteLine(ex.ToString());
			m_aWriter.Flush();
		}

		public void TraceMessage(BACMessage message, string text)
		{
			Trace(BACMonitorTraceLevel.Transfer, text + Environment.NewLine + message);
		}
	}
}
