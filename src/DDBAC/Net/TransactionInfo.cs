namespace DDBAC.Net
{
	/// <summary>
	/// The business transaction a BPD parameter segment offers: HISALS offers HKSAL, DIBUMS
	/// offers DKBUM. OrderType is null for a segment that is no parameter segment.
	/// </summary>
	public class TransactionInfo
	{
		private string mOrderType;
		private int mVersion;

		public TransactionInfo(BACSegment bpd)
		{
			string type = bpd.Type;
			if (type.Length == 6 && type[1] == 'I' && type[5] == 'S')
				mOrderType = type[0] + "K" + type.Substring(2, 3);
			mVersion = bpd.Version;
		}

		public string OrderType => mOrderType;
		public int Version => mVersion;
	}
}
