/*
 * Holds one dialog's contact and security. The message sequence number starts at 1 and only grows
 * through IncreaseNextMessageSeqNo. The sent flag and the state change only through their setters.
 */
namespace DDBAC.Net
{
	/// <summary>
	/// A dialog with the bank: its contact, security, message counter and state.
	/// </summary>
	public class BACDialog
	{
		private BACContact mContact;
		private IBACSecurity mSecurity;

		public BACDialog(BACContact contact, IBACSecurity security)
		{
			mContact = contact;
			mSecurity = security;
		}

		public BACContact Contact => mContact;
		public IBACSecurity Security => mSecurity;

		internal int NextMessageSeqNo { get; private set; } = 1;
		internal bool MessageBeenSent { get; private set; }
		internal BACDialogStates State { get; private set; }

		public void IncreaseNextMessageSeqNo()
		{
			NextMessageSeqNo++;
		}

		public void SetMessageBeenSent(bool sent)
		{
			MessageBeenSent = sent;
		}

		public void SetState(BACDialogStates state)
		{
			State = state;
		}
	}
}
