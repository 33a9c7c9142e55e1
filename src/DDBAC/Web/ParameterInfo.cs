using DDBAC.Net;

namespace DDBAC.Web
{
	/// <summary>
	/// Describes a value the user has to give, such as a PIN. It lives in a namespace that
	/// encloses the scrapers so it wins over System.Reflection.ParameterInfo there.
	/// </summary>
	public class ParameterInfo
	{
		public string ID { get; set; }
		public string Name { get; set; }
		public string Info { get; set; }
		public int MinLength { get; set; }
		public int MaxLength { get; set; }
		public bool ShowCrypted { get; set; }
		public bool IsPassword { get; set; }
		public ParameterType Type { get; set; }
	}
}
