namespace DDBAC.Net
{
	/// <summary>Holds the content of an object (a segment) as text.</summary>
	public class BACDataObject
	{
		private string m_strContent;

		public void ReadFromObject(object source)
		{
			m_strContent = source == null ? null : source.ToString();
		}

		public string GetString()
		{
			return m_strContent;
		}
	}
}
