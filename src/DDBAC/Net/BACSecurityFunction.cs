namespace DDBAC.Net
{
	/// <summary>
	/// A security function: 999 is single step, others name a two-step procedure.
	/// </summary>
	public class BACSecurityFunction
	{
		private int mId;
		private BACTanMedium mTanMedium;
		private BACTwoStepProcedure mTwoStepProcedure;

		internal BACSecurityFunction(int id, BACTanMedium tanMedium, BACTwoStepProcedure twoStepProcedure)
		{
			mId = id;
			mTanMedium = tanMedium;
			mTwoStepProcedure = twoStepProcedure;
		}

		public int Id => mId;
		public BACTanMedium TanMedium => mTanMedium;
		public BACTwoStepProcedure TwoStepProcedure => mTwoStepProcedure;
	}
}
