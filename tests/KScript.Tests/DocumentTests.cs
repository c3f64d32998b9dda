using System.IO.Compression;
using KScript.Runtime;
using Xunit;

namespace KScript.Tests;

public class DocumentTests
{
    /// <summary>Runs an XML-form script in a fresh folder and gives back what it printed.</summary>
    internal static string Run(string dir, string body)
    {
        var output = new StringWriter();
        var host = KScriptHost.ForText(output);
        host.WorkingDirectory = dir;
        // The body is wrapped in a <kscript> root. The script's own path is main.ks.xml inside
        // dir, next to any files the test wrote there.
        new Interpreter(host).RunText("<kscript>\n" + body + "\n</kscript>", Path.Combine(dir, "main.ks.xml"));
        return output.ToString();
    }

    private static string Folder() => Directory.CreateTempSubdirectory("kscript-doc-").FullName;

    private static string Tool(string name, params string[] args)
    {
        // Only standard output is redirected. It is read to the end before WaitForExit so a full
        // pipe can't leave the child blocked while the test waits.
        using var tool = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(name, args) { RedirectStandardOutput = true })!;
        var text = tool.StandardOutput.ReadToEnd();
        tool.WaitForExit();
        return text;
    }

    private const string Report = """
        <import package="KScript.Document" />
        <KScript.Document template="report" title="Growth" author="Ada Lovelace" to="{ $to }">
          <Section title="Introduction">
            <Paragraph>Populations grow as \( N_0 e^{rt} \), as Conway showed [@conway1970].</Paragraph>
            <Math id="eq-growth">\frac{dN}{dt} = r N</Math>
            <Table caption="Counts">
              <Tr header="true">Pattern | Period</Tr>
              <Tr>Glider | 4</Tr>
            </Table>
          </Section>
          <Bibliography path="refs.bib" />
        </KScript.Document>
        """;

    private static string Save(string extension)
    {
        var dir = Folder();
        File.WriteAllText(Path.Combine(dir, "refs.bib"),
            "@article{conway1970, author = {John Conway}, title = {The Game of Life}, journal = {Scientific American}, year = {1970}}\n");
        // The value is a quoted string inside the attribute, e.g. value="'report.pdf'", so $to
        // holds the file name and not an expression.
        Run(dir, "<let name=\"to\" value=\"'report" + extension + "'\" />\n" + Report);
        return Path.Combine(dir, "report" + extension);
    }

    [Fact]
    public void ReportSavesAsPdf()
    {
        var path = Save(".pdf");
        var bytes = File.ReadAllBytes(path);
        // A PDF starts with the four bytes %PDF. Latin1 maps every byte to a character, so the
        // binary streams can't break the search for "/Type /Page".
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        Assert.Contains("/Type /Page", System.Text.Encoding.Latin1.GetString(bytes));
        // pdftotext (Debian's poppler-utils, installed by .ci/run) reads the text back.
        if (!File.Exists("/usr/bin/pdftotext")) return;
        var text = Tool("pdftotext", path, "-");
        Assert.Contains("1 Introduction", text);
        Assert.Contains("[1] J. Conway. The Game of Life.", text);
    }

    [Fact]
    public void ReportSavesAsDocxWithOmmlMaths()
    {
        var path = Save(".docx");
        using (var zip = ZipFile.OpenRead(path))
        using (var reader = new StreamReader(zip.GetEntry("word/document.xml")!.Open()))
        {
            var xml = reader.ReadToEnd();
            Assert.Contains("Introduction", xml);
            Assert.Contains("<m:oMath", xml);
            Assert.Contains("Glider", xml);
        }
        // LibreOffice (Debian's libreoffice-writer-nogui, installed by .ci/run) opens it and prints it to PDF.
        if (!File.Exists("/usr/bin/soffice") || !File.Exists("/usr/bin/pdftotext")) return;
        var dir = Path.GetDirectoryName(path)!;
        // The UserInstallation setting gives LibreOffice a profile inside the temp folder, apart
        // from the user's own. --convert-to writes report.pdf into dir under the same base name,
        // which the next line reads.
        Tool("soffice", "-env:UserInstallation=file://" + Path.Combine(dir, "lo"), "--headless", "--convert-to", "pdf", "--outdir", dir, path);
        Assert.Contains("Glider", Tool("pdftotext", Path.ChangeExtension(path, ".pdf"), "-"));
    }

    [Fact]
    public void ListItemsLaterParagraphHasOneIndentInDocx()
    {
        var dir = Folder();
        File.WriteAllText(Path.Combine(dir, "part.md"), "- item one\n\n  second paragraph\n");
        Run(dir, """
            <import package="KScript.Document" />
            <KScript.Document template="paper" title="x" to="x.docx"><Markdown path="part.md" /></KScript.Document>
            """);
        using var zip = ZipFile.OpenRead(Path.Combine(dir, "x.docx"));
        using var reader = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
        // 720 twips is 36 pt, half an inch. This is one indent level: the item's second paragraph
        // sits under its text, not one level deeper.
        Assert.Contains("<w:pPr><w:ind w:left=\"720\"/></w:pPr>", reader.ReadToEnd());
    }

    [Fact]
    public void ReportSavesAsLatex()
    {
        var tex = File.ReadAllText(Save(".tex"));
        Assert.Contains("\\section{Introduction}", tex);
        Assert.Contains("\\frac{dN}{dt}", tex);
        Assert.Contains("Conway", tex);
    }

    [Fact]
    public void GroupedBaseKeepsItsBracesInLatex()
    {
        var dir = Folder();
        Run(dir, """
            <import package="KScript.Document" />
            <KScript.Document title="x" to="x.tex"><Math>{a+b}^2</Math></KScript.Document>
            """);
        // The grouped base keeps its braces, and the bare exponent gains its own: {a+b}^2 becomes
        // {a+b}^{2}.
        Assert.Contains("{a+b}^{2}", File.ReadAllText(Path.Combine(dir, "x.tex")));
    }

    [Fact]
    public void ReportSavesAsHtmlWithMathMlAndCitation()
    {
        var html = File.ReadAllText(Save(".html"));
        Assert.Contains("<math", html);
        Assert.Contains("<mfrac>", html);
        Assert.Contains("[1]", html);
        Assert.Contains("The Game of Life", html);
    }

    [Fact]
    public void ReportSavesAsMarkdown()
    {
        var md = File.ReadAllText(Save(".md"));
        Assert.Contains("Introduction", md);
        Assert.Contains("| Glider", md);
        Assert.Contains("The Game of Life", md);
    }

    [Fact]
    public void MarkdownSourceBecomesADocument()
    {
        var dir = Folder();
        var printed = Run(dir, """
            <import package="KScript.Document" />
            <let name="doc" value="@document('# Notes&#10;&#10;Some *ideas* for the launch.')" />
            <echo>{ $doc->words() } { $doc->pages() }</echo>
            """);
        Assert.Equal("6 1", printed.Trim());
    }

    [Fact]
    public void MarkdownQuoteAndListLinesLoseTheirMarkers()
    {
        var printed = Run(Folder(), """
            <import package="KScript.Document" />
            <echo>{ @document('> line *one*&#10;> line two&#10;&#10;- item a&#10;  continued')->convert(to: html) }</echo>
            """);
        // The > markers go and the two quote lines join with one space. The list item's indented
        // continuation joins its item in the same way.
        Assert.Contains("line <em>one</em> line two", printed);
        Assert.Contains("item a continued", printed);
    }

    [Fact]
    public void BadLatexMathsIsASyntaxError()
    {
        var dir = Folder();
        var error = Assert.Throws<KScriptException>(() => Run(dir, """
            <import package="KScript.Document" />
            <KScript.Document title="x" to="x.pdf"><Math>\frac{a}{b</Math></KScript.Document>
            """));
        // When the maths doesn't parse, no output file is left behind.
        Assert.False(File.Exists(Path.Combine(dir, "x.pdf")));
        Assert.Equal("Math", error.Type);
        Assert.Contains("isn't closed", error.Message);
    }

    [Fact]
    public void StrayLatexEndIsASyntaxError()
    {
        var error = Assert.Throws<KScriptException>(() => Run(Folder(), """
            <import package="KScript.Document" />
            <KScript.Document title="x" to="x.md"><Latex>One.
            \end{itemize}
            Two.</Latex></KScript.Document>
            """));
        Assert.Equal("Syntax", error.Type);
        Assert.Contains(@"\end", error.Message);
    }

    [Fact]
    public void BibTexValuesMayHoldQuotes()
    {
        var dir = Folder();
        File.WriteAllText(Path.Combine(dir, "refs.bib"),
            "@book{ruler, title = {The 12\" Ruler}, year = 1990}\n@book{best, title = \"The {\"}Best{\"} Book\", year = 2001}\n");
        Run(dir, """
            <import package="KScript.Document" />
            <KScript.Document title="x" to="x.md"><Paragraph>See [@ruler] and [@best].</Paragraph><Bibliography path="refs.bib" /></KScript.Document>
            """);
        var md = File.ReadAllText(Path.Combine(dir, "x.md"));
        Assert.Contains("*The 12\" Ruler*. 1990.", md);
        Assert.Contains("*The \"Best\" Book*. 2001.", md);
    }

    [Fact]
    public void UnclosedBibTexEntryIsAFormatError()
    {
        var dir = Folder();
        // The entry has no closing brace. The error must name the entry's @book.
        File.WriteAllText(Path.Combine(dir, "refs.bib"), "@book{knuth1984, title = {The TeXbook}, year = 1984\n");
        var error = Assert.Throws<KScriptException>(() => Run(dir, """
            <import package="KScript.Document" />
            <KScript.Document title="x" to="x.html"><Paragraph>See [@knuth1984].</Paragraph><Bibliography path="refs.bib" /></KScript.Document>
            """));
        Assert.Equal("Format", error.Type);
        Assert.Contains("@book", error.Message);
    }
}
