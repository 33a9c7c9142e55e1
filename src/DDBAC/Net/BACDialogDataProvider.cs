using System;

namespace DDBAC.Net
{
	/// <summary>
	/// Asks the user for data during a dialog; this one uses the console.
	/// </summary>
	public class BACDialogDataProvider
	{
		public delegate void Action();

		/// <summary>
		/// Runs the action on the calling thread.
		/// </summary>
		public virtual void RunInMainThread(Action action, object state)
		{
			action();
		}

		/// <summary>
		/// Shows the challenge, reads the TAN and gives it to the contact; Canceled on empty input.
		/// </summary>
		public virtual BACDialogResults QueryTAN(IntPtr owner, BACContact contact, BACChallengeResponseData responseData, BACTwoStepProcedure procedure, BACSegment order)
		{
			Console.WriteLine(responseData.Challenge);
			Console.Write("TAN: ");
			string tan = Console.ReadLine();
			if (string.IsNullOrEmpty(tan))
				return BACDialogResults.Canceled;
			contact.SetTan(new BACSecureString(tan));
			return BACDialogResults.Ok;
		}
	}
}
