using System;
using System.Collections;
using System.Collections.Generic;

namespace DDBAC.Net
{
	/// <summary>
	/// The two-step procedures listed by the HITANS segments among the given segments, as
	/// TwoStepProcedure1, 2, ... up to the first missing one.
	/// </summary>
	public class BACTwoStepProcedures : IEnumerable<BACTwoStepProcedure>
	{
		private List<BACTwoStepProcedure> mProcedures = new List<BACTwoStepProcedure>();

		public BACTwoStepProcedures(BACSegments segments)
		{
			foreach (BACSegment hitans in segments)
			{
				if (hitans.Type != "HITANS")
					continue;
				for (int n = 1; hitans.Exists("TwoStepProcedure" + n, "SecurityFunction"); n++)
					mProcedures.Add(new BACTwoStepProcedure(Convert.ToInt32(hitans["TwoStepProcedure" + n, "SecurityFunction"])));
			}
		}

		public int Count => mProcedures.Count;

		public IEnumerator<BACTwoStepProcedure> GetEnumerator()
		{
			return mProcedures.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
