namespace DDBAC.Net
{
	/// <summary>
	/// PIN rules of a security medium, read from the options "&lt;id&gt;.PinRequirements",
	/// "&lt;id&gt;.MinPinLength", "&lt;id&gt;.MaxPinLength" and "&lt;id&gt;.PinOnlyNumeric".
	/// </summary>
	public static class BACSecurityMediaDetail
	{
		public static string GetPinRequirements(string id)
		{
			return BACConfig.GetOption(id + ".PinRequirements");
		}

		public static int GetMinPinLength(string id)
		{
			return GetNumber(id + ".MinPinLength");
		}

		public static int GetMaxPinLength(string id)
		{
			return GetNumber(id + ".MaxPinLength");
		}

		/// <summary>
		/// True when the option is "true" (any case) or "1".
		/// </summary>
		public static bool IsPinOnlyNumeric(string id)
		{
			string value = BACConfig.GetOption(id + ".PinOnlyNumeric");
			return value == "1" || string.Equals(value, "true", System.StringComparison.OrdinalIgnoreCase);
		}

		private static int GetNumber(string name)
		{
			int number;
			return int.TryParse(BACConfig.GetOption(name), out number) ? number : 0;
		}
	}
}
