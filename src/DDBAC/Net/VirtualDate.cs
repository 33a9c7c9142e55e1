using System;

namespace DDBAC.Net
{
	/// <summary>
	/// A date as HBCI carries it. A day the month does not have (such as 30 February) is allowed
	/// and makes the date virtual.
	/// </summary>
	public struct VirtualDate
	{
		private int m_nYear;
		private int m_nMonth;
		private int m_nDay;

		public VirtualDate(int year, int month, int day)
		{
			m_nYear = year;
			m_nMonth = month;
			m_nDay = day;
		}

		/// <summary>Reads the HBCI form yyyyMMdd.</summary>
		public static VirtualDate Parse(string text)
		{
			return new VirtualDate(int.Parse(text.Substring(0, 4)), int.Parse(text.Substring(4, 2)), int.Parse(text.Substring(6, 2)));
		}

		public int Day
		{
			get
			{
				return m_nDay;
			}
		}

		public bool isVirtual
		{
			get
			{
				return m_nMonth < 1 || m_nMonth > 12 || m_nDay < 1 || m_nDay > DateTime.DaysInMonth(m_nYear, m_nMonth);
			}
		}

		/// <summary>The day of the week of the real date; a virtual date has none and throws.</summary>
		public DayOfWeek DayOfWeek
		{
			get
			{
				return new DateTime(m_nYear, m_nMonth, m_nDay).DayOfWeek;
			}
		}

		public override string ToString()
		{
			return m_nYear.ToString("D4") + m_nMonth.ToString("D2") + m_nDay.ToString("D2");
		}
	}
}
