namespace DDBAC.Net
{
	/// <summary>
	/// The challenge of a TAN request (HITAN) shown to the user.
	/// </summary>
	public class BACChallengeResponseData
	{
		private string mChallenge;

		public BACChallengeResponseData(BACSegment hitan, BACSecurityFunction securityFunction)
		{
			mChallenge = hitan["ReferenceRequestSegmentAction", 1]?.ToString();
		}

		public string Challenge => mChallenge;
	}
}
