namespace DDBAC.Net
{
	/// <summary>
	/// A secret such as a PIN or TAN; ToString does not show it.
	/// </summary>
	public class BACSecureString
	{
		private string mValue;

		public BACSecureString(string value)
		{
			mValue = value;
		}

		public string GetPlainString()
		{
			return mValue;
		}

		public override string ToString()
		{
			return "********";
		}
	}
}
