using System.Collections.Generic;

namespace DDBAC.Net
{
	public class BACSyntaxElements : List<BACSyntaxElement>
	{
		/// <summary>
		/// The first element with that name, or null.
		/// </summary>
		public BACSyntaxElement FindElementByName(string name)
		{
			return Find(delegate(BACSyntaxElement element) { return element.Name == name; });
		}
	}
}
