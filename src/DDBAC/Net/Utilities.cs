using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DDBAC.Net
{
	public static class Utilities
	{
		/// <summary>
		/// Splits the text at line breaks and wraps each line at spaces to at most width
		/// characters; a longer word is cut. Gives at least one line.
		/// </summary>
		public static string[] WrapText(string text, int width)
		{
			List<string> lines = new List<string>();
			foreach (string paragraph in (text ?? "").Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None))
			{
				string rest = paragraph;
				while (rest.Length > width)
				{
					int cut = rest.LastIndexOf(' ', width);
					if (cut <= 0)
					{
						lines.Add(rest.Substring(0, width));
						rest = rest.Substring(width);
					}
					else
					{
						lines.Add(rest.Substring(0, cut));
						rest = rest.Substring(cut + 1);
					}
				}
				lines.Add(rest);
			}
			return lines.ToArray();
		}

		/// <summary>The text wrapped to width, at most the first blocks lines.</summary>
		public static string[] WrapTextBlock(string text, int blocks, int width)
		{
			string[] lines = WrapText(text, width);
			if (lines.Length > blocks)
				Array.Resize(ref lines, blocks);
			return lines;
		}

		/// <summary>Puts texts[i] into the data element [groups[i], 1].</summary>
		public static void SetTextInDEs(BACSegment segment, string[] texts, string[] groups)
		{
			for (int i = 0; i < texts.Length && i < groups.Length; i++)
				segment[groups[i], 1] = texts[i];
		}

		/// <summary>The first German amount in the text ("-1.234,56 EUR"), null when none.</summary>
		public static decimal? ParseDecimal(string text)
		{
			Match match = Regex.Match(text ?? "", @"-?[0-9][0-9.]*(,[0-9]+)?");
			if (!match.Success)
				return null;
			return decimal.Parse(match.Value.Replace(".", "").Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
		}

		/// <summary>The first dd.MM.yyyy date in the text, null when none.</summary>
		public static VirtualDate? ParseDate(string text)
		{
			Match match = Regex.Match(text ?? "", @"(?<![0-9])([0-9]{2})\.([0-9]{2})\.([0-9]{4})(?![0-9])");
			if (!match.Success)
				return null;
			return new VirtualDate(int.Parse(match.Groups[3].Value), int.Parse(match.Groups[2].Value), int.Parse(match.Groups[1].Value));
		}

		/// <summary>
		/// Lists the order types as allowed in the UPD segment, as AllowedTransactionN
		/// TransactionType after the entries already there.
		/// </summary>
		public static void AppendTransactionsToUpd(BACSegment upd, string[] types)
		{
			int n = 1;
			while (upd.Exists("AllowedTransaction" + n, "TransactionType"))
				n++;
			foreach (string type in types)
				upd["AllowedTransaction" + n++, "TransactionType"] = type;
		}
	}
}
