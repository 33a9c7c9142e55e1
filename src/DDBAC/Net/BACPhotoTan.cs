namespace DDBAC.Net
{
	/// <summary>
	/// A photoTAN challenge (the image bytes).
	/// </summary>
	public class BACPhotoTan
	{
		private byte[] mChallenge;

		public BACPhotoTan(byte[] challenge)
		{
			mChallenge = challenge;
		}

		public byte[] GetChallengeBytes()
		{
			return mChallenge;
		}
	}
}
