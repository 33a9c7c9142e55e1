namespace DDBAC.Net
{
	/// <summary>
	/// An account of a contact, read from its UPD segment.
	/// </summary>
	public class BACAccount
	{
		private BACContact mContact;
		private BACSegment mUpd;

		public BACAccount(BACContact contact, BACSegment upd)
		{
			mContact = contact;
			mUpd = upd;
		}

		public string AccountNumber => mUpd["KTV", "KIK-Cp"]?.ToString();
		public string BankCode => mUpd["KTV", "KIK-Land"]?.ToString();
		public string Currency => mUpd["KTV", "KIK-Waehrg"]?.ToString();
		public string SubAccountNumber => mUpd["KTV", "UnterKontoMerkmal"]?.ToString();
		public string CountryCode => mContact.CountryCode.ToString();

		/// <summary>
		/// Whether the UPD lists HKSPA among its allowed transactions.
		/// </summary>
		public bool IsSepaSupported()
		{
			for (int n = 1; mUpd.Exists("AllowedTransaction" + n, "TransactionType"); n++)
			{
				if ((mUpd["AllowedTransaction" + n, "TransactionType"] as string) == "HKSPA")
					return true;
			}
			return false;
		}

		/// <summary>
		/// The highest version of the contact's BPD parameter segment for the order: HKxxx gives
		/// HIxxxS, DKxxx gives DIxxxS. Null when the BPD has none.
		/// </summary>
		public BACSegment FindOptimalBPDSegment(string orderType)
		{
			return mContact.BankData.FindBest(orderType[0] + "I" + orderType.Substring(2) + "S");
		}

		/// <summary>
		/// Equal when the numbers differ only in leading zeros and spaces ("0012 34" equals "1234").
		/// </summary>
		public static bool AreEqualAccountNumbers(string first, string second)
		{
			if (first == null || second == null)
				return first == second;
			return first.Replace(" ", "").TrimStart('0') == second.Replace(" ", "").TrimStart('0');
		}
	}
}
