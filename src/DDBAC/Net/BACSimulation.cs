using System;
using System.Collections.Generic;
using DDBAC.Web;

namespace DDBAC.Net
{
	/// <summary>
	/// Replays recorded portal answers in order. HtmlWeb serves NextResponseData (selecting
	/// one first when none is) and then selects the following answer.
	/// </summary>
	public class BACSimulation
	{
		private readonly List<BACHttpWebResponse> m_aResponses;
		private int m_nIndex = -1;

		public BACSimulation(IEnumerable<BACHttpWebResponse> responses)
		{
			m_aResponses = new List<BACHttpWebResponse>(responses);
		}

		/// <summary>The selected answer the next request gets; null when none is selected or left.</summary>
		public BACHttpWebResponse NextResponseData
		{
			get
			{
				return m_nIndex >= 0 && m_nIndex < m_aResponses.Count ? m_aResponses[m_nIndex] : null;
			}
		}

		/// <summary>
		/// Selects the following recorded answer; when none is left, throws if required.
		/// </summary>
		public void SelectNextResponse(bool required)
		{
			m_nIndex = Math.Min(m_nIndex + 1, m_aResponses.Count);
			if (required && NextResponseData == null)
				throw new InvalidOperationException("Simulation: no recorded response left");
		}

		/// <summary>
		/// Drops the selected answer that no request has taken yet and selects the following one.
		/// </summary>
		public void SkipUntilNextResponse()
		{
			SelectNextResponse(false);
		}
	}
}
