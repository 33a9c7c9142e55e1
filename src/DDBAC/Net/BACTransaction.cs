namespace DDBAC.Net
{
	/// <summary>
	/// One order of a message with its answer: the response segments and the HIRMS
	/// acknowledgement, which StatusSegment names a second time.
	/// </summary>
	public class BACTransaction
	{
		private BACSegment mOrderSegment;
		private BACSegments mResponseSegments = new BACSegments();
		private BACSegment mStatusSegment;

		internal BACTransaction(BACSegment orderSegment)
		{
			mOrderSegment = orderSegment;
		}

		public BACSegment OrderSegment
		{
			get
			{
				return mOrderSegment;
			}
		}

		public BACSegments ResponseSegments
		{
			get
			{
				return mResponseSegments;
			}
		}

		public BACSegment Acknowledgement
		{
			get
			{
				return mStatusSegment;
			}
			set
			{
				mStatusSegment = value;
			}
		}

		public BACSegment StatusSegment
		{
			get
			{
				return mStatusSegment;
			}
			set
			{
				mStatusSegment = value;
			}
		}
	}
}
