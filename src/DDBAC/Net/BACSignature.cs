namespace DDBAC.Net
{
	/// <summary>
	/// A signature of a message; its HNSHA segment carries the TAN in SecureTAN.PlainTan.
	/// </summary>
	public class BACSignature
	{
		private BACSegment mSignatureValueSegment;

		internal BACSignature(BACSegment signatureValueSegment)
		{
			mSignatureValueSegment = signatureValueSegment;
		}

		public BACSegment SignatureValueSegment
		{
			get
			{
				return mSignatureValueSegment;
			}
		}
	}
}
