namespace DDBAC.Net
{
	public class BACAccountData
	{
		/// <summary>
		/// The user parameters (UPD); null until set.
		/// </summary>
		public BACSegments UserData { get; set; }
	}
}
