using System.Collections;
using System.Collections.Generic;

namespace HtmlAgilityPackExtensions
{
	/// <summary>
	/// Ordered form fields; a subclass decides how they are encoded into a request body.
	/// </summary>
	public abstract class FormFields : IEnumerable<FormField>
	{
		internal readonly List<FormField> m_aFields = new List<FormField>();

		public void Add(FormField field)
		{
			m_aFields.Add(field);
		}

		/// <summary>
		/// The value of the field with that name (null when none); setting changes that field
		/// or adds a new one.
		/// </summary>
		public string this[string name]
		{
			get
			{
				FormField field = m_aFields.Find(f => f.Name == name);
				return field == null ? null : field.Value;
			}
			set
			{
				FormField field = m_aFields.Find(f => f.Name == name);
				if (field == null)
					Add(new FormField(name, value));
				else
					field.Value = value;
			}
		}

		internal abstract string ContentType { get; }

		internal abstract byte[] GetBody();

		public IEnumerator<FormField> GetEnumerator()
		{
			return m_aFields.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
