namespace DDBAC.Net
{
	/// <summary>
	/// The syntax description of a segment: its data elements.
	/// </summary>
	public class BACSyntaxSegment
	{
		public BACSyntaxElements SyntaxElements { get; } = new BACSyntaxElements();
	}
}
