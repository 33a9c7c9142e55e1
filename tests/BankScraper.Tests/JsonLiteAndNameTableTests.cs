using System.Collections.Generic;
using App.XmlNames;
using JsonLite;
using Xunit;

namespace BankScraper.Tests
{
	public class JsonLiteAndNameTableTests
	{
		[Fact]
		public void JsonObjectReadsPathsListsAndQuotedText()
		{
			JsonObject json = JsonObject.Parse("{\"a\":{\"b\":{\"c\":\"x\"}},\"k\":\"1\",\"k\":\"2\",\"e\":[],\"q\":\"p,}q\",\"n\":\"z\"}");

			Assert.Equal("x", json.GetString("a", "b", "c"));
			Assert.Null(json.GetString("a", "b", "missing"));
			Assert.Throws<KeyNotFoundException>(delegate { json.GetValue("missing", "c"); });
			Assert.Equal("2", json.GetText("k"));
			Assert.Equal(new object[] { null }, json.GetValue("e"));
			Assert.Equal("p,}q", json.GetText("q"));
			Assert.Equal("z", json.GetText("n"));
			Assert.Null(JsonObject.Parse("{\"a\":\"b\""));
		}

		[Fact]
		public void NameTableGivesOneInstanceForEqualNames()
		{
			InternedNameTable table = new InternedNameTable();
			string first = table.GetOrAdd(new string("Konto".ToCharArray()));

			Assert.Same(first, table.GetOrAdd(new string("Konto".ToCharArray())));
		}
	}
}
