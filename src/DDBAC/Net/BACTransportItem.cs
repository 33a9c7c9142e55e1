/*
 * Declares a memberless class; HtmlWebScraper keeps an instance of it in a protected field.
 */
namespace DDBAC.Net
{
	public class BACTransportItem
	{
	}
}
