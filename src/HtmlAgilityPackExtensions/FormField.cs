/*
 * Pairs a fixed name with a value that only this assembly can change, for example through the
 * FormFields indexer.
 */
namespace HtmlAgilityPackExtensions
{
	public class FormField
	{
		public FormField(string name, string value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; private set; }

		public string Value { get; internal set; }
	}
}
