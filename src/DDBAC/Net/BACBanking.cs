namespace DDBAC.Net
{
	/// <summary>
	/// Process-wide settings the host can set: the trace ticket and the provider that asks the
	/// user.
	/// </summary>
	public static class BACBanking
	{
		public static BACTicket Ticket { get; set; }
		public static BACDialogDataProvider DialogDataProvider { get; set; } = new BACDialogDataProvider();
	}
}
