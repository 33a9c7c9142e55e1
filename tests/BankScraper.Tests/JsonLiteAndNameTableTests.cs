/*
 * Checks the JsonLite reader and the InternedNameTable. The reader cases cover nested paths,
 * missing paths, a repeated key keeping its last value, empty arrays and objects, and quoted text
 * holding commas, braces, brackets or escaped quotes. Parse must return null on input that is not
 * closed. The table must hand back one instance for equal strings.
 */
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
			// Key n comes after the tricky quoted text, to show that reading goes on correctly
			// past it.
			JsonObject json = JsonObject.Parse("{\"a\":{\"b\":{\"c\":\"x\"}},\"k\":\"1\",\"k\":\"2\",\"e\":[],\"q\":\"p,}q\",\"n\":\"z\"}");

			Assert.Equal("x", json.GetString("a", "b", "c"));
			Assert.Null(json.GetString("a", "b", "missing"));
			Assert.False(json.HasPath("missing", "c"));
			Assert.Equal("2", json.GetText("k"));
			Assert.Empty((object[]) json.GetValue("e"));
			Assert.Equal("p,}q", json.GetText("q"));
			Assert.Equal("z", json.GetText("n"));
			Assert.Null(JsonObject.Parse("{\"a\":\"b\""));
		}

		[Fact]
		public void JsonObjectReadsPrettyArraysEscapedQuotesAndEmptyObjects()
		{
			JsonObject json = JsonObject.Parse("{\"l\":[ \"a,]b\" ,\n 12 \n ],\"s\":\"x\\\",}y\",\"o\":{},\"n\":\"z\"}");

			Assert.Equal(new object[] { "a,]b", "12" }, json.GetValue("l"));
			Assert.EndsWith(",}y", json.GetText("s"));
			Assert.True(json.IsOfType(typeof(JsonObject), "o"));
			Assert.Equal("z", json.GetText("n"));
			Assert.NotNull(JsonObject.Parse(" { } "));
		}

		[Fact]
		public void NameTableGivesOneInstanceForEqualNames()
		{
			InternedNameTable table = new InternedNameTable();
			// new string builds a fresh instance each time, so the two arguments are equal text
			// but distinct objects.
			string first = table.GetOrAdd(new string("Konto".ToCharArray()));

			Assert.Same(first, table.GetOrAdd(new string("Konto".ToCharArray())));
		}
	}
}
