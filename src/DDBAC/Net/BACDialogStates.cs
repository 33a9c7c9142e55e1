/*
 * Dialog state; BACDialog starts at NotConnected, the enum's default.
 */
namespace DDBAC.Net
{
	public enum BACDialogStates
	{
		NotConnected,
		Connected
	}
}
