using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace DDBAC.Net
{
	/// <summary>
	/// IBANs for German accounts and BICs from the bank-code list embedded as DDBAC.Net.BlzInfo.txt.
	/// </summary>
	public class BlzInfo
	{
		private static readonly Lazy<Dictionary<string, string>> m_aBics = new Lazy<Dictionary<string, string>>(LoadBics);

		private static Dictionary<string, string> LoadBics()
		{
			Dictionary<string, string> bics = new Dictionary<string, string>();
			using (Stream stream = typeof(BlzInfo).Assembly.GetManifestResourceStream("DDBAC.Net.BlzInfo.txt"))
			using (StreamReader reader = new StreamReader(stream))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					string[] parts = line.Trim().Split(';');
					if (parts.Length >= 2 && !parts[0].StartsWith("#"))
						bics[parts[0].Trim()] = parts[1].Trim();
				}
			}
			return bics;
		}

		/// <summary>ISO 7064 mod 97-10 remainder of the text, letters counting A=10 to Z=35.</summary>
		private static int Mod97(string text)
		{
			int rest = 0;
			foreach (char c in text)
			{
				int value = c <= '9' ? c - '0' : c - 'A' + 10;
				rest = ((value > 9 ? rest * 100 : rest * 10) + value) % 97;
			}
			return rest;
		}

		/// <summary>
		/// The IBAN for a German (country "280") bank code and account number; an account number
		/// that already is a valid IBAN comes back without spaces. Anything else gives null.
		/// </summary>
		public string GenerateIBAN(string country, string bankCode, string accountNumber, string reserved1, string reserved2)
		{
			string account = (accountNumber ?? "").Replace(" ", "");
			if (Regex.IsMatch(account, "^[A-Z]{2}[0-9]{2}[A-Z0-9]{1,30}$") && Mod97(account.Substring(4) + account.Substring(0, 4)) == 1)
				return account;
			if (country != "280" || bankCode == null || !Regex.IsMatch(bankCode, "^[0-9]{8}$") || !Regex.IsMatch(account, "^[0-9]{1,10}$"))
				return null;
			string bban = bankCode + account.PadLeft(10, '0');
			return "DE" + (98 - Mod97(bban + "DE00")).ToString("D2") + bban;
		}

		/// <summary>
		/// The BIC of the IBAN's bank, null when the list lacks it; countryFound tells whether the
		/// list covers the IBAN's country (it holds German banks).
		/// </summary>
		public string FindBIC(string iban, ref bool countryFound)
		{
			countryFound = iban != null && iban.StartsWith("DE");
			string bic = null;
			if (countryFound && iban.Length >= 12)
				m_aBics.Value.TryGetValue(iban.Substring(4, 8), out bic);
			return bic;
		}
	}
}
