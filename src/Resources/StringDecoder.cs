// STAND-IN: the real StringDecoder turns the ids of the code's hidden strings into their text.
// It is not part of this checkout and is not rebuilt here: every call returns a placeholder that
// only names the id (for example "#6634"), so no hidden string is decoded.
namespace Resources
{
	internal static class StringDecoder
	{
		internal static string Decode(int id)
		{
			return "#" + id;
		}
	}
}
