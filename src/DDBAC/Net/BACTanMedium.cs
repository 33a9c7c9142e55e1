/*
 * TAN medium whose name is read back through TANMediumBezeichnung.
 */
namespace DDBAC.Net
{
	public class BACTanMedium
	{
		private string mName;

		internal BACTanMedium(string name)
		{
			mName = name;
		}

		public string TANMediumBezeichnung => mName;
	}
}
