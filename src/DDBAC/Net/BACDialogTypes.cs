/*
 * Dialog kinds; NewClosed, the first, is the enum's default value.
 */
namespace DDBAC.Net
{
	public enum BACDialogTypes
	{
		NewClosed,
		Anonymous,
		AnonymousClosed
	}
}
