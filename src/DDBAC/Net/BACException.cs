using System;

namespace DDBAC.Net
{
	/// <summary>
	/// A failure of a banking order; traced to the ticket at Error level when there is one.
	/// </summary>
	public class BACException : Exception
	{
		public BACException(BACTicket ticket, string message, Exception innerException) : base(message, innerException)
		{
			if (ticket != null)
				ticket.Trace(BACMonitorTraceLevel.Error, message, this);
		}

		/// <summary>
		/// The text shown to the customer.
		/// </summary>
		public string ErrorCustomerText { get; set; }

		/// <summary>
		/// The message of the failed order.
		/// </summary>
		public BACMessage Order { get; set; }
	}
}
