using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DDBAC.Net
{
	/// <summary>
	/// Ordered collection of segments, such as the bank parameters (BPD) or the answers of a
	/// transaction.
	/// </summary>
	public class BACSegments : IEnumerable<BACSegment>
	{
		private List<BACSegment> mSegments = new List<BACSegment>();
		private int mVersion;

		public int Count
		{
			get
			{
				return mSegments.Count;
			}
		}

		public BACSegment this[int index]
		{
			get
			{
				return mSegments[index];
			}
		}

		public int Version
		{
			get
			{
				return mVersion;
			}
			set
			{
				mVersion = value;
			}
		}

		public void Add(BACSegment segment)
		{
			mSegments.Add(segment);
		}

		public void Clear()
		{
			mSegments.Clear();
		}

		public int FindSegmentType(string type, int version)
		{
			return mSegments.FindIndex(delegate(BACSegment segment) { return segment.Type == type && segment.Version == version; });
		}

		/// <summary>
		/// The highest version of the segment type, or null when there is none.
		/// </summary>
		public BACSegment FindBest(string type)
		{
			BACSegment best = null;
			foreach (BACSegment segment in mSegments)
			{
				if (segment.Type == type && (best == null || segment.Version > best.Version))
					best = segment;
			}
			return best;
		}

		/// <summary>
		/// Reads the BPD text format: blank lines and lines starting with '#' are skipped, a line
		/// "TYPE:VERSION" starts a segment and a line "Group.Element=value" sets a data element of
		/// it. J and N are booleans, a whole number is an int, a value in double quotes is text as
		/// it stands and anything else is text.
		/// </summary>
		public void Load(Stream stream)
		{
			using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
			{
				BACSegment segment = null;
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					line = line.Trim();
					if (line.Length == 0 || line.StartsWith("#"))
						continue;
					int equals = line.IndexOf('=');
					if (equals < 0)
					{
						string[] head = line.Split(':');
						segment = new BACSegment(head[0], int.Parse(head[1]));
						Add(segment);
						continue;
					}
					string name = line.Substring(0, equals);
					int dot = name.IndexOf('.');
					segment[name.Substring(0, dot), name.Substring(dot + 1)] = ParseValue(line.Substring(equals + 1));
				}
			}
		}

		private static object ParseValue(string text)
		{
			int number;
			if (text.Length >= 2 && text.StartsWith("\"") && text.EndsWith("\""))
				return text.Substring(1, text.Length - 2);
			if (text == "J" || text == "N")
				return text == "J";
			if (int.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out number))
				return number;
			return text;
		}

		public IEnumerator<BACSegment> GetEnumerator()
		{
			return mSegments.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
