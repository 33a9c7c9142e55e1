using System;

namespace DDBAC.Net
{
	/// <summary>
	/// Options come from environment variables named BAC_&lt;name&gt;.
	/// </summary>
	public static class BACConfig
	{
		/// <summary>HTTP timeout in ms from option "Timeout", 100000 when unset.</summary>
		public static int Timeout
		{
			get
			{
				string value = GetOption("Timeout");
				return value == null ? 100000 : Convert.ToInt32(value);
			}
		}

		/// <summary>The option's value, null when unset.</summary>
		public static string GetOption(string name)
		{
			return Environment.GetEnvironmentVariable("BAC_" + name);
		}
	}
}
