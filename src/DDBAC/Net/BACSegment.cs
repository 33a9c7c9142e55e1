using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Reporting.Errors;

namespace DDBAC.Net
{
	/// <summary>
	/// One HBCI segment: type, version, its number within the message and its data elements,
	/// addressed by group and element and kept in the order they were first set.
	/// </summary>
	public class BACSegment
	{
		private string mType;
		private int mVersion;
		private int mNumber;
		private OrderedDictionary<(string, string), object> mElements = new OrderedDictionary<(string, string), object>();

		public BACSegment(string type, int version)
		{
			mType = type;
			mVersion = version;
		}

		public string Type
		{
			get
			{
				return mType;
			}
		}

		public int Version
		{
			get
			{
				return mVersion;
			}
		}

		/// <summary>
		/// Position of the segment in its message, set by BACMessage.RenumberSegments.
		/// </summary>
		public int Number
		{
			get
			{
				return mNumber;
			}
			set
			{
				mNumber = value;
			}
		}

		/// <summary>
		/// Null when the element was never set. Setting null keeps the key, so Exists stays true.
		/// </summary>
		public object this[object group, object element]
		{
			get
			{
				object value;
				mElements.TryGetValue((group.ToString(), element.ToString()), out value);
				return value;
			}
			set
			{
				mElements[(group.ToString(), element.ToString())] = value;
			}
		}

		public bool Exists(string group, string element)
		{
			return mElements.ContainsKey((group, element));
		}

		public string GetDEString(string group, int element)
		{
			return FormatValue(this[group, element]);
		}

		public void SetDEString(string group, int element, string value)
		{
			this[group, element] = value;
		}

		/// <summary>
		/// Throws ReportingException for a type that is not 5 or 6 upper-case letters, a version
		/// below 1, or a value of a type a segment cannot carry.
		/// </summary>
		public void Verify()
		{
			if (mType == null || !Regex.IsMatch(mType, "^[A-Z]{5,6}$"))
				throw new ReportingException("Invalid segment type '" + mType + "'.");
			if (mVersion < 1)
				throw new ReportingException("Invalid version " + mVersion + " of segment " + mType + ".");
			foreach (KeyValuePair<(string, string), object> element in mElements)
			{
				object value = element.Value;
				if (value != null && !(value is string || value is bool || value is int || value is decimal || value is DateTime || value is VirtualDate || value is byte[]))
					throw new ReportingException("Invalid value type " + value.GetType().Name + " in " + mType + " " + element.Key.Item1 + "." + element.Key.Item2 + ".");
			}
		}

		/// <summary>
		/// HBCI-like line: TYPE:NUMBER:VERSION+group.element=value+...'
		/// </summary>
		public override string ToString()
		{
			StringBuilder line = new StringBuilder(mType + ":" + mNumber + ":" + mVersion);
			foreach (KeyValuePair<(string, string), object> element in mElements)
			{
				line.Append('+').Append(element.Key.Item1).Append('.').Append(element.Key.Item2).Append('=').Append(FormatValue(element.Value));
			}
			return line.Append('\'').ToString();
		}

		private static string FormatValue(object value)
		{
			if (value is DateTime)
				return ((DateTime) value).ToString("yyyyMMdd");
			if (value is bool)
				return (bool) value ? "J" : "N";
			if (value is decimal)
				return ((decimal) value).ToString(CultureInfo.InvariantCulture).Replace('.', ',');
			if (value is byte[])
				return "@" + ((byte[]) value).Length + "@";
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}
	}
}
