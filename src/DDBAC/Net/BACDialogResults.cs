/*
 * Answer of a user query; QueryTAN returns Canceled on empty input.
 */
namespace DDBAC.Net
{
	public enum BACDialogResults
	{
		Ok,
		Canceled
	}
}
