/*
 * Names the two kinds a ParameterInfo value can have: number or string.
 */
namespace DDBAC.Net
{
	public enum ParameterType
	{
		Number,
		String
	}
}
