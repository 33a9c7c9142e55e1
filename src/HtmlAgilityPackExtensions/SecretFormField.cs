namespace HtmlAgilityPackExtensions
{
	/// <summary>
	/// A form field whose value is masked in traces.
	/// </summary>
	public class SecretFormField : FormField
	{
		public SecretFormField(string name, string value) : base(name, value)
		{
		}
	}
}
