using System.Collections.Generic;
using System.Xml.Linq;

namespace DDBAC.Net
{
	/// <summary>
	/// The bank user: identification, bank parameters (BPD), user parameters (UPD) and accounts.
	/// </summary>
	public class BACContact
	{
		private BACSegments mBankData = new BACSegments();
		private BACAccountData mAccountData = new BACAccountData();
		private List<BACAccount> mAccounts = new List<BACAccount>();
		private BACSecureString mTan;

		public string UserID { get; set; }
		public string BankCode { get; set; }
		public int CountryCode { get; set; } = 280;
		public int HBCIVersion { get; set; } = 300;

		public BACSegments BankData
		{
			get
			{
				return mBankData;
			}
		}

		public BACAccountData AccountData
		{
			get
			{
				return mAccountData;
			}
		}

		public List<BACAccount> Accounts
		{
			get
			{
				return mAccounts;
			}
		}

		/// <summary>
		/// The contact without secrets: identification, HBCI version and accounts.
		/// </summary>
		public string SaveToXml()
		{
			XElement accounts = new XElement("Accounts");
			foreach (BACAccount account in mAccounts)
			{
				accounts.Add(new XElement("Account", new XElement("AccountNumber", account.AccountNumber), new XElement("SubAccountNumber", account.SubAccountNumber),
					new XElement("BankCode", account.BankCode), new XElement("CountryCode", account.CountryCode), new XElement("Currency", account.Currency)));
			}
			return new XElement("Contact", new XElement("UserID", UserID), new XElement("BankCode", BankCode), new XElement("CountryCode", CountryCode),
				new XElement("HBCIVersion", HBCIVersion), accounts).ToString(SaveOptions.DisableFormatting);
		}

		/// <summary>
		/// Nothing chooses a two-step procedure yet, so this is always 999 (single step).
		/// </summary>
		public BACSecurityFunction GetActiveSecurityFunction()
		{
			return new BACSecurityFunction(999, null, null);
		}

		/// <summary>
		/// The TAN last given by the dialog data provider, or null.
		/// </summary>
		public BACSecureString GetTan()
		{
			return mTan;
		}

		internal void SetTan(BACSecureString tan)
		{
			mTan = tan;
		}

		/// <summary>
		/// The account named by the order's AccountIdentification, or null.
		/// </summary>
		public BACAccount GetExecutingAccount(BACSegment order)
		{
			string accountNumber = order["AccountIdentification", "AccountNumber"]?.ToString();
			string bankCode = order["AccountIdentification", "BankCode"]?.ToString();
			return mAccounts.Find(delegate(BACAccount account) { return account.BankCode == bankCode && BACAccount.AreEqualAccountNumbers(account.AccountNumber, accountNumber); });
		}
	}
}
