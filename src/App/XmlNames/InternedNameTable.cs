/*
 * Wraps a System.Xml NameTable behind the XmlNameTable API, forwarding all four Add and Get
 * overloads so equal names share one string instance.
 */
using System.Xml;

namespace App.XmlNames
{
	internal class InternedNameTable : XmlNameTable
	{
		private NameTable innerTable;

		internal InternedNameTable()
		{
			innerTable = new NameTable();
		}

		/// <summary>
		/// Looks up first and adds only when Get returns null; since NameTable.Add also returns an
		/// existing entry, the result equals calling Add alone.
		/// </summary>
		internal string GetOrAdd(string key)
		{
			string existing = Get(key);
			if (existing == null)
			{
				return Add(key);
			}
			return existing;
		}

		public override string Add(string key)
		{
			return innerTable.Add(key);
		}

		public override string Get(string key)
		{
			return innerTable.Get(key);
		}

		public override string Get(char[] array, int offset, int length)
		{
			return innerTable.Get(array, offset, length);
		}

		public override string Add(char[] array, int offset, int length)
		{
			return innerTable.Add(array, offset, length);
		}
	}
}
