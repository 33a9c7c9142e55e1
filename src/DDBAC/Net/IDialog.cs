namespace DDBAC.Net
{
	/// <summary>
	/// The dialog operations a bank access offers beyond single orders.
	/// </summary>
	public interface IDialog
	{
		BACMessage LockContact();
		void ExecuteMessage(BACMessage aMessage);
		BACMessage ChangePin(BACSecureString aNewPin);
		BACMessage ChangeKeys();
		string SuspendDialog();
		void ResumeDialog(string sSuspendData, BACContact aContact, IBACSecurity aSecurity, IBACTransport aTransport, BACTicket aTicket);
		bool WasLastTransactionAsynchron { get; }
		int SessionTimeout { get; }
	}
}
