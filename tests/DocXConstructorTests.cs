/*
 * Tests drive DocXConstructor end to end by assembling tiny WordprocessingML bodies from string
 * helpers, passing them through Fill, and reading the output body back. Fill writes each body into
 * a new template package, calls UpdateMacros, and checks that the template file itself is left
 * unchanged. The tests cover filling content controls by their alias, keeping or dropping
 * conditional sections, spreading multi-line values over paragraphs or table rows, and how
 * IsConditionMet compares values.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Xunit;

namespace DocXConstructor.Tests
{
	public class DocXConstructorTests
	{
		static readonly XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

		static string P(string text)
		{
			return "<w:p><w:r><w:t>" + text + "</w:t></w:r></w:p>";
		}

		static string Tc(string text)
		{
			return "<w:tc>" + P(text) + "</w:tc>";
		}

		static string Sdt(string alias, string content)
		{
			// Only "<" is escaped, because a ">" is legal inside an attribute value; this keeps
			// aliases such as "IF Sum < 100" well-formed.
			return "<w:sdt><w:sdtPr><w:alias w:val=\"" + alias.Replace("<", "&lt;") + "\"/></w:sdtPr><w:sdtContent>" + content + "</w:sdtContent></w:sdt>";
		}

		// Writes a template whose main document part holds the body, fills it, and returns the output's body.
		static XElement Fill(DocXConstructor constructor, string body, string output = null)
		{
			// GetTempFileName creates an empty file, so appending ".docx" gives a fresh path that
			// Create can write a new package to.
			string input = Path.GetTempFileName() + ".docx";
			output = output ?? input + ".out.docx";
			// The nested usings dispose the writer before the document, so the XML is flushed into
			// the part before the package is saved.
			using (var document = WordprocessingDocument.Create(input, WordprocessingDocumentType.Document))
			using (var writer = new StreamWriter(document.AddMainDocumentPart().GetStream()))
				writer.Write("<w:document xmlns:w=\"" + w + "\"><w:body>" + body + "</w:body></w:document>");
			// The bytes are read after the package is closed, so the assertion after UpdateMacros
			// proves the template was only read.
			byte[] template = File.ReadAllBytes(input);
			constructor.UpdateMacros(input, output);
			Assert.Equal(template, File.ReadAllBytes(input));
			using (var document = WordprocessingDocument.Open(output, false))
				return document.MainDocumentPart.GetXDocument().Root.Element(w + "body");
		}

		static string Text(XElement element)
		{
			// Joining every w:t descendant puts text split across runs back together, so "To: "
			// plus the control's run reads "To: ACME".
			return string.Concat(element.Descendants(w + "t").Select(t => t.Value));
		}

		static string[] Paragraphs(XElement body)
		{
			// Only direct children of the body count, so paragraphs inside tables are left out.
			return body.Elements(w + "p").Select(Text).ToArray();
		}

		[Fact]
		public void FillsEachControlByItsTitle()
		{
			var constructor = new DocXConstructor();
			constructor.AddMacro("Customer", "ACME");
			// The test expects "ACME" in the output, so a repeated name keeps its first value.
			constructor.AddMacro("Customer", "Other");
			constructor.AddMacro(null, "x");
			constructor.AddMacro("Missing", null);
			// The output file already exists with other content, so the filled document must
			// replace it.
			string output = Path.GetTempFileName();
			File.WriteAllText(output, "old");
			var body = Fill(constructor, "<w:p><w:r><w:t>To: </w:t></w:r>" + Sdt("Customer", "<w:r><w:t>[Customer]</w:t></w:r>") + "</w:p>" + Sdt("Missing", P("[Missing]"))
				+ "<w:sdt><w:sdtContent>" + P("[Untitled]") + "</w:sdtContent></w:sdt><w:sdt><w:sdtPr><w:alias w:val=\"Customer\"/></w:sdtPr></w:sdt>", output);
			// A value-less macro and an untitled control each become the fixed message paragraph,
			// the latter with an empty name, while the control with no content adds no paragraph.
			Assert.Equal(new[] { "To: ACME", "МАКРОПЕРЕМЕННАЯ Missing НЕ ОЗНАЧЕНА", "МАКРОПЕРЕМЕННАЯ  НЕ ОЗНАЧЕНА" }, Paragraphs(body));
			Assert.Empty(body.Descendants(w + "sdt"));
		}

		[Fact]
		public void KeepsOnlySectionsWhoseConditionHolds()
		{
			var constructor = new DocXConstructor();
			constructor.AddMacro("Sum", "250");
			// With Sum at 250, only "IF Sum > 100" holds, and the ЕСЛИ keyword is read the same
			// way as IF.
			var body = Fill(constructor, Sdt("IF Sum > 100", P("Big")) + Sdt("ЕСЛИ Sum < 100", P("Small")) + "<w:sdt><w:sdtPr><w:alias w:val=\"IF Sum > 100\"/></w:sdtPr></w:sdt>" + P("End"));
			Assert.Equal(new[] { "Big", "End" }, Paragraphs(body));
			Assert.Empty(body.Descendants(w + "sdt"));
		}

		[Fact]
		public void GivesOneParagraphPerLine()
		{
			var constructor = new DocXConstructor();
			// Both "\r\n" and "\n" split lines, and the blank line between "a" and "b" produces no
			// paragraph.
			constructor.AddMacro("Lines", "a\r\n\r\nb\nc");
			Assert.Equal(new[] { "a", "b", "c", "End" }, Paragraphs(Fill(constructor, Sdt("Lines", P("[Lines]")) + P("End"))));
		}

		[Fact]
		public void GivesOneTableRowPerLineInEachColumn()
		{
			var constructor = new DocXConstructor();
			constructor.AddMacro("No", "1\n2\n3");
			constructor.AddMacro("Item", "Apple\nPear\nPlum\nFig");
			constructor.AddMacro("Note", "x\ny");
			// The longer Item list sets four value rows, so No leaves its fourth cell blank, and
			// no blank row remains before the spanning total row.
			var body = Fill(constructor, "<w:tbl><w:tr>" + Tc("No") + Tc("Item") + "</w:tr><w:tr>" + Sdt("No", Tc("[No]")) + Sdt("Item", Tc("[Item]"))
				+ "</w:tr><w:tr><w:tc><w:p/></w:tc><w:tc><w:p/></w:tc></w:tr><w:tr><w:tc><w:tcPr><w:gridSpan w:val=\"2\"/></w:tcPr>" + P("Итого") + "</w:tc></w:tr></w:tbl>"
				+ "<w:tbl><w:tr>" + Sdt("Note", "<w:tc><w:p/></w:tc>") + "<w:sdt><w:sdtPr><w:alias w:val=\"Empty\"/></w:sdtPr></w:sdt></w:tr></w:tbl>");
			var rows = body.Element(w + "tbl").Elements(w + "tr").Select(tr => string.Join("|", tr.Elements(w + "tc").Select(Text)));
			Assert.Equal(new[] { "No|Item", "1|Apple", "2|Pear", "3|Plum", "|Fig", "Итого" }, rows);
			// Two lines of Note give two one-cell rows, and the content-less "Empty" control adds
			// no cell.
			Assert.Equal(new[] { 1, 1 }, body.Elements(w + "tbl").Last().Elements(w + "tr").Select(tr => tr.Elements(w + "tc").Count()));
		}

		[Theory]
		[InlineData("IF Date = 2021-03-15", true)]
		[InlineData("IF Date <> 2021-03-15", false)]
		[InlineData("IF Date > 2021-03-14", true)]
		[InlineData("IF Date < 2021-03-14", false)]
		[InlineData("IF Sum = 250", true)]
		[InlineData("IF Sum <> 250", false)]
		[InlineData("ЕСЛИ Sum > 1000", false)]
		[InlineData("IF Sum < 1000", true)]
		[InlineData("IF Name = ACME", true)]
		[InlineData("IF Name <> ACME", false)]
		[InlineData("IF Name > AB", true)]
		[InlineData("IF Name < AB", false)]
		[InlineData("IF Name CONTAINS cm", true)]
		[InlineData("IF Name НЕ СОДЕРЖИТ cm", false)]
		[InlineData("IF Name contains cm", true)]
		[InlineData("IF Unknown = 250", false)]
		[InlineData("Sum = 250", false)]
		public void ComparesAsDatesNumbersOrText(string condition, bool expected)
		{
			var constructor = new DocXConstructor();
			constructor.AddMacro("Date", "2021-03-15");
			constructor.AddMacro("Sum", "250");
			constructor.AddMacro("Name", "ACME");
			// The expected results show dates and numbers compared by value, text compared by
			// character order ("ACME" > "AB"), CONTAINS matched case-insensitively in either
			// keyword case, and false for an unknown macro or a missing IF.
			Assert.Equal(expected, constructor.IsConditionMet(condition));
		}
	}
}
