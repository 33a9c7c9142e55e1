using System.Collections.Generic;

namespace DDBAC.Net
{
	/// <summary>
	/// The codes of a message's acknowledgement and of all its transactions' acknowledgements.
	/// </summary>
	public class BACEvaluateResult
	{
		private List<string> mCodes = new List<string>();

		internal BACEvaluateResult(BACMessage message)
		{
			AddCodes(message.Acknowledgement);
			foreach (BACTransaction transaction in message.Transactions)
			{
				AddCodes(transaction.Acknowledgement);
			}
		}

		private void AddCodes(BACSegment acknowledgement)
		{
			for (int i = 1; acknowledgement != null && acknowledgement.Exists("Response" + i, "Code"); i++)
			{
				mCodes.Add((string) acknowledgement["Response" + i, "Code"]);
			}
		}

		/// <summary>
		/// The worst (highest) code; a code that is not a number counts as 9999, none as 0.
		/// </summary>
		public int GetStatusCode()
		{
			int worst = 0;
			foreach (string text in mCodes)
			{
				int code;
				if (!int.TryParse(text, out code))
					code = 9999;
				if (code > worst)
					worst = code;
			}
			return worst;
		}

		public bool Success()
		{
			return GetStatusCode() < 9000;
		}

		/// <summary>
		/// True when an acknowledgement asks for a TAN (code 3920).
		/// </summary>
		public bool IsTanExpected()
		{
			return mCodes.Contains("3920");
		}
	}
}
