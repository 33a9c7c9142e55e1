/*
 * Declares an empty interface that IDialog.ResumeDialog takes as a parameter type.
 */
namespace DDBAC.Net
{
	public interface IBACTransport
	{
	}
}
