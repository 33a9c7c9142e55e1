namespace DDBAC.Net
{
	/// <summary>
	/// Hands out the user's secrets by id, e.g. a PIN.
	/// </summary>
	public interface IBACSecurity
	{
		string getParameter(string id);
	}
}
