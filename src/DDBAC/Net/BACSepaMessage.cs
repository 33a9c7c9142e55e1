using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace DDBAC.Net
{
	/// <summary>
	/// The SEPA pain XML of an order segment (["SepaPainMessage", 1]): its execution date and its
	/// transactions.
	/// </summary>
	public class BACSepaMessage
	{
		/// <summary>The date that stands for "no execution date".</summary>
		public static readonly DateTime EMPTY_SEPA_DATE = new DateTime(1999, 1, 1);

		private BACSegment m_aSegment;
		private DateTime m_aExecutionDate = EMPTY_SEPA_DATE;
		private List<XmlElement> m_aOrders = new List<XmlElement>();

		public BACSegment Segment
		{
			get
			{
				return m_aSegment;
			}
			set
			{
				m_aSegment = value;
				m_aExecutionDate = EMPTY_SEPA_DATE;
				m_aOrders = new List<XmlElement>();
				object pain = value["SepaPainMessage", 1];
				XmlDocument doc = new XmlDocument();
				if (pain is byte[])
					doc.Load(new MemoryStream((byte[]) pain));
				else if (!string.IsNullOrEmpty(pain as string))
					doc.LoadXml((string) pain);
				bool dateFound = false;
				// Local names only, so every pain version and namespace reads the same.
				foreach (XmlElement element in doc.GetElementsByTagName("*"))
				{
					if (element.LocalName == "CdtTrfTxInf" || element.LocalName == "DrctDbtTxInf")
						m_aOrders.Add(element);
					else if (element.LocalName == "ReqdExctnDt" && !dateFound)
					{
						// pain.001.001.03 holds the date itself, later versions a Dt or DtTm child.
						m_aExecutionDate = XmlConvert.ToDateTime(element.InnerText.Trim(), XmlDateTimeSerializationMode.Unspecified);
						dateFound = true;
					}
				}
			}
		}

		public DateTime ExecutionDate
		{
			get
			{
				return m_aExecutionDate;
			}
		}

		/// <summary>One entry for each credit transfer or direct debit transaction.</summary>
		public List<XmlElement> Orders
		{
			get
			{
				return m_aOrders;
			}
		}
	}
}
