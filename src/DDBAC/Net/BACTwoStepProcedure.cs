/*
 * Holds one security-function number, which BACTwoStepProcedures reads from a HITANS segment; it
 * is never changed afterwards.
 */
namespace DDBAC.Net
{
	public class BACTwoStepProcedure
	{
		private int mSecurityFunction;

		internal BACTwoStepProcedure(int securityFunction)
		{
			mSecurityFunction = securityFunction;
		}

		public int SecurityFunction => mSecurityFunction;
	}
}
