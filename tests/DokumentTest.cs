/*
 * Checks Dokument.Las on small files built in a fresh temp folder: a PDF made with PdfPig, Office
 * and OpenDocument zip packages made through Media, and RTF, HTML and text files written directly.
 * Each case compares the extracted text and, where given, the unit count and unit name. The second
 * test checks the messages for a legacy format, a broken package and a PDF without text.
 */
using System.IO;
using System.Threading;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace Dubblettkoll.Tests;

public class DokumentTest
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    readonly string mapp = Media.NyMapp();

    (string text, int enheter, string enhet, string fel) Las(string namn) =>
        Dokument.Las(Path.Combine(mapp, namn), CancellationToken.None);

    string W(string namn, string innehall) { File.WriteAllText(Path.Combine(mapp, namn), innehall); return namn; }

    [Fact]
    public void TextenLasesUrVarjeFormat()
    {
        var b = new PdfDocumentBuilder();
        var typsnitt = b.AddStandard14Font(Standard14Font.Helvetica);
        b.AddPage(PageSize.A4).AddText("Katten sitter pa bryggan", 12, new PdfPoint(40, 700), typsnitt);
        // The second page is empty: the count becomes 2, and the expected text ends in one line
        // break per page.
        b.AddPage(PageSize.A4);
        File.WriteAllBytes(Path.Combine(mapp, "a.pdf"), b.Build());
        Media.Docx(Path.Combine(mapp, "a.docx"), "Katten sitter på bryggan");
        // Cells with t="s" are indexes into sharedStrings, the second string is split over two
        // runs, and the third cell is the plain number 42.
        Media.Zip(Path.Combine(mapp, "a.xlsx"),
            ("xl/sharedStrings.xml", "<sst><si><t>Katten</t></si><si><r><t>sitter </t></r><r><t>på</t></r></si></sst>"),
            ("xl/worksheets/sheet1.xml", "<worksheet><sheetData><row><c t=\"s\"><v>0</v></c><c t=\"s\"><v>1</v></c><c><v>42</v></c></row></sheetData></worksheet>"));
        // slide2 is stored first, yet the expected text starts with slide1's.
        Media.Zip(Path.Combine(mapp, "a.pptx"),
            ("ppt/slides/slide2.xml", "<p:sld xmlns:p=\"p\" xmlns:a=\"a\"><a:p><a:r><a:t>bryggan</a:t></a:r></a:p></p:sld>"),
            ("ppt/slides/slide1.xml", "<p:sld xmlns:p=\"p\" xmlns:a=\"a\"><a:p><a:r><a:t>Katten sitter</a:t></a:r></a:p></p:sld>"));
        Media.Zip(Path.Combine(mapp, "a.odt"),
            ("content.xml", "<office:document-content xmlns:office=\"o\" xmlns:text=\"t\"><text:p>Katten<text:s/>sitter</text:p><text:h>på bryggan</text:h></office:document-content>"));

        Assert.Equal(("Katten sitter pa bryggan \n\n", 2, "sidor"), Utan4(Las("a.pdf")));
        Assert.Equal(("Katten sitter på bryggan\n", 1, "sidor"), Utan4(Las("a.docx")));
        Assert.Equal(("Katten sitter på 42 \n", 1, "blad"), Utan4(Las("a.xlsx")));
        Assert.Equal(("Katten sitter\nbryggan\n", 2, "bilder"), Utan4(Las("a.pptx")));
        Assert.Equal("Katten sitter\npå bryggan\n", Las("a.odt").text);
        Assert.Equal("Katten sitter på\nbryggan", Las(W("a.rtf",
            @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}{\*\generator Ord;}Katten sitter p\'e5\par br\u121?ggan}")).text);
        // The style and script contents are dropped and the entity is decoded; Trim ignores
        // surrounding whitespace.
        Assert.Equal("Katten  sitter  på\nbryggan", Las(W("a.html",
            "<html><head><style>p{}</style><script>var x;</script></head><body><p>Katten <b>sitter</b> p&aring;</p>bryggan</body></html>")).text.Trim());
        // The byte order mark is removed.
        Assert.Equal("Katten sitter", Las(W("a.txt", "\uFEFFKatten sitter")).text);
    }

    static (string, int, string) Utan4((string t, int n, string e, string fel) r) { Assert.Null(r.fel); return (r.t, r.n, r.e); }

    [Fact]
    public void GamlaOchSkadadeFilerGerSittMeddelande()
    {
        Assert.Equal("Gammalt Office-format: texten läses inte, bara identiska filer hittas", Las(W("a.doc", "gammal")).fel);
        Assert.Equal("Filen är skadad eller inte det format namnet säger", Las(W("b.docx", "ingen zip")).fel);
        // A broken file gives no text, only the message.
        Assert.Null(Las("b.docx").text);
        var b = new PdfDocumentBuilder();
        b.AddPage(PageSize.A4);
        File.WriteAllBytes(Path.Combine(mapp, "tom.pdf"), b.Build());
        Assert.StartsWith("Ingen text i pdf:en", Las("tom.pdf").fel);
    }
}
