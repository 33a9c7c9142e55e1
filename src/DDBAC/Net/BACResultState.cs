/*
 * State for the two-argument BACMessage.Evaluate; W2Checks is its only value.
 */
namespace DDBAC.Net
{
	public enum BACResultState
	{
		W2Checks
	}
}
