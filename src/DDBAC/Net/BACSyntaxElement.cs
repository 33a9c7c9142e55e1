/*
 * Named syntax element that BACSyntaxElements.FindElementByName matches exactly by name.
 */
namespace DDBAC.Net
{
	public class BACSyntaxElement
	{
		public string Name { get; set; }
	}
}
