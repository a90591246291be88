/*
 * Extracts plain text from PDF, Office Open XML, OpenDocument, RTF, HTML and plain-text files so
 * that files whose content matches under different names can be compared. Las chooses a reader by
 * extension and turns every exception except cancellation into an error message instead of text.
 * Ord splits that text into lowercase words, and Skivor hashes each run of K consecutive words
 * into a sorted, duplicate-free array of 64-bit values. Gemensamma counts the values two such
 * arrays share. DokIndex maps hashes to the objects carrying them, so Fraga only fully compares an
 * object against those sharing at least one selected hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using UglyToad.PdfPig;

namespace Dubblettkoll
{
    // Läser texten ur vanliga dokumentformat så att filer med samma innehåll men annat namn
    // hittas.
    public static class Dokument
    {
        /// <summary>
        /// Window length in words for Skivor; a text with fewer than K words gets a single window
        /// made of all its words.
        /// </summary>
        public const int K = 4;
        /// <summary>
        /// Cap used by every reader: bytes read in LasText, and characters of accumulated text in
        /// the PDF, XML, spreadsheet and RTF loops. The loops test it before appending, so a result
        /// can run somewhat past it.
        /// </summary>
        const int MaxTecken = 20 * 1000 * 1000;

        /// <summary>
        /// Binary legacy Office extensions, matched case-insensitively; Las returns no text for
        /// these without opening the file.
        /// </summary>
        public static readonly HashSet<string> Gamla = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".doc", ".xls", ".ppt", ".dot", ".xlt", ".pps" };

        // Returnerar text, antal enheter (sidor, blad, bilder), enhetens namn och felet som gjorde att
        // ingen text gick att få. Utan text anger felet varför bara identiska filer kan hittas.
        public static (string text, int enheter, string enhet, string fel) Las(string vag, CancellationToken avbryt)
        {
            // Lowercased so that REPORT.PDF takes the same branch as report.pdf; a path without an
            // extension gives an empty string and reaches the default branch.
            string ext = Path.GetExtension(vag).ToLowerInvariant();
            if (Gamla.Contains(ext)) return (null, 0, null, "Gammalt Office-format: texten läses inte, bara identiska filer hittas");
            try
            {
                // Only the PDF, OOXML and spreadsheet readers report a unit count; the other
                // branches return 0 and null.
                switch (ext)
                {
                    case ".pdf": return Pdf(vag, avbryt);
                    case ".docx": case ".docm": case ".dotx": return Ooxml(vag, "word/", "sidor");
                    case ".xlsx": case ".xlsm": return Xlsx(vag);
                    case ".pptx": case ".pptm": case ".ppsx": return Ooxml(vag, "ppt/slides/", "bilder");
                    case ".odt": case ".ods": case ".odp": return Odf(vag);
                    case ".rtf": return (Rtf(LasText(vag)), 0, null, null);
                    case ".htm": case ".html": case ".xhtml": return (Html(LasText(vag)), 0, null, null);
                    default: return (LasText(vag), 0, null, null); // txt, xml, svg m.fl.: det är redan text
                }
            }
            catch (InvalidDataException) { return (null, 0, null, "Filen är skadad eller inte det format namnet säger"); }
            catch (Exception e) when (!(e is OperationCanceledException)) { return (null, 0, null, "Texten gick inte att läsa: " + e.Message); }
        }

        static string LasText(string vag)
        {
            byte[] b = File.ReadAllBytes(vag);
            // Only the first MaxTecken bytes are read. A UTF-8 character cut at that point is left
            // out whole: slut steps back over its continuation bytes (10xxxxxx) to its first byte.
            int slut = b.Length;
            // The loop reads b[MaxTecken] before the array is shortened, which is why Resize comes
            // last. Example: a three-byte character with its lead byte at MaxTecken-1 has a
            // continuation byte at MaxTecken, so slut steps back to MaxTecken-1 and the character
            // is left out.
            if (b.Length > MaxTecken) { slut = MaxTecken; while (slut > 0 && (b[slut] & 0xC0) == 0x80) slut--; Array.Resize(ref b, MaxTecken); }
            // A UTF-8 byte-order mark is skipped, and decoding stops at slut.
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, slut - 3);
            // UTF-16 little-endian byte-order mark.
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
            // UTF-16 big-endian byte-order mark.
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
            // A strict decoder that throws on invalid byte sequences; that failure falls back to
            // code page 28591, which gives one character per byte.
            try { return new UTF8Encoding(false, true).GetString(b, 0, slut); }
            catch (DecoderFallbackException) { return Encoding.GetEncoding(28591).GetString(b); }
        }

        static (string, int, string, string) Pdf(string vag, CancellationToken av)
        {
            // Extraction runs as a separate task so the wait below can be bounded in time.
            var uppgift = Task.Run(() => PdfText(vag, av));
            // A PDF that is not read within two minutes is reported as too slow instead of
            // blocking the caller; a cancelled scan stops waiting at once and gets no text.
            try { if (!uppgift.Wait((int)TimeSpan.FromMinutes(2).TotalMilliseconds, av)) return (null, 0, null, "Pdf:en tog för lång tid att läsa"); }
            catch (OperationCanceledException) { }
            // PdfText catches its own exceptions, so Result yields a tuple; on cancellation the
            // caller gets neither text nor an error message.
            return av.IsCancellationRequested ? (null, 0, null, null) : uppgift.Result;
        }

        static (string, int, string, string) PdfText(string vag, CancellationToken av)
        {
            try
            {
                using (var doc = PdfDocument.Open(vag))
                {
                    var sb = new StringBuilder();
                    int n = doc.NumberOfPages;
                    // The page loop stops once the text has reached MaxTecken or the scan is cancelled.
                    for (int sida = 1; sida <= n && sb.Length < MaxTecken && !av.IsCancellationRequested; sida++)
                    {
                        // Words on a page are joined by spaces and each page ends with a newline,
                        // so Ord treats page boundaries as word breaks.
                        foreach (var ord in doc.GetPage(sida).GetWords()) sb.Append(ord.Text).Append(' ');
                        sb.Append('\n');
                    }
                    string t = sb.ToString();
                    // En inskannad pdf har sidorna som bilder: ingenting att jämföra med.
                    if (t.Count(char.IsLetterOrDigit) < 3) return (null, n, "sidor", "Ingen text i pdf:en (troligen inskannad): bara identiska filer hittas");
                    return (t, n, "sidor", null);
                }
            }
            catch (Exception e)
            {
                string m = e.Message ?? "";
                // Encryption is recognised either by the exception type name or by the message,
                // compared case-insensitively.
                if (e.GetType().Name.Contains("Encrypted") || m.IndexOf("encrypt", StringComparison.OrdinalIgnoreCase) >= 0)
                    return (null, 0, null, "Pdf:en är krypterad: bara identiska filer hittas");
                return (null, 0, null, "Pdf:en gick inte att läsa: " + m);
            }
        }

        // Word, Excel och Power Point i det öppna formatet är zip-paket med xml inuti.
        static (string, int, string, string) Ooxml(string vag, string prefix, string enhet)
        {
            using (var zip = ZipFile.OpenRead(vag))
            {
                var sb = new StringBuilder();
                IEnumerable<ZipArchiveEntry> poster;
                // For Word the main body comes first, then headers, footers, footnotes and
                // endnotes in ordinal name order; any other prefix selects the numbered slide
                // parts.
                if (prefix == "word/")
                {
                    poster = zip.Entries.Where(x => x.FullName == "word/document.xml"
                        || Regex.IsMatch(x.FullName, "^word/(header|footer|footnotes|endnotes)\\d*\\.xml$"))
                        .OrderBy(x => x.FullName == "word/document.xml" ? 0 : 1).ThenBy(x => x.FullName, StringComparer.Ordinal);
                }
                else
                {
                    // Ordered by the number in the name, so slide10 follows slide9 and not slide1.
                    poster = zip.Entries.Where(x => Regex.IsMatch(x.FullName, "^ppt/slides/slide\\d+\\.xml$"))
                        .OrderBy(x => Nummer(x.FullName));
                }
                int enheter = 0;
                foreach (var p in poster)
                {
                    // Only text inside t elements counts, matched by local name so any namespace
                    // prefix works; the end of p adds a newline, and tab, br and cr each add a
                    // space.
                    using (var s = p.Open()) XmlText(s, sb, "t", new[] { "p" }, new[] { "tab", "br", "cr" });
                    enheter++;
                }
                // Only a package with no matching parts is reported; matching parts with no text
                // still yield an empty string.
                if (sb.Length == 0 && enheter == 0) return (null, 0, null, "Hittade inget innehåll i filen");
                // Word's page count comes from the Pages property, or 0 if it is missing; for
                // presentations it is the number of slide parts read.
                int sidor = prefix == "word/" ? Egenskap(zip, "Pages") : enheter;
                return (sb.ToString(), sidor, enhet, null);
            }
        }

        // Excel lagrar alla textrutor i en gemensam lista och i arket bara ett nummer.
        static (string, int, string, string) Xlsx(string vag)
        {
            using (var zip = ZipFile.OpenRead(vag))
            {
                // Shared strings in document order, so a cell's index selects its entry directly.
                var strangar = new List<string>();
                var se = zip.GetEntry("xl/sharedStrings.xml");
                if (se != null)
                {
                    using (var s = se.Open())
                    using (var xr = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, IgnoreWhitespace = false }))
                    {
                        StringBuilder aktuell = null; bool iT = false;
                        while (xr.Read())
                        {
                            // Each si starts a new entry, and text is gathered only inside t, so
                            // the runs of one rich-text si join into a single string. Whitespace
                            // nodes are kept because IgnoreWhitespace is false.
                            if (xr.NodeType == XmlNodeType.Element && xr.LocalName == "si") aktuell = new StringBuilder();
                            else if (xr.NodeType == XmlNodeType.Element && xr.LocalName == "t") iT = !xr.IsEmptyElement;
                            else if (xr.NodeType == XmlNodeType.EndElement && xr.LocalName == "t") iT = false;
                            else if ((xr.NodeType == XmlNodeType.Text || xr.NodeType == XmlNodeType.SignificantWhitespace || xr.NodeType == XmlNodeType.Whitespace) && iT && aktuell != null)
                                aktuell.Append(xr.Value);
                            else if (xr.NodeType == XmlNodeType.EndElement && xr.LocalName == "si")
                            { strangar.Add(aktuell != null ? aktuell.ToString() : ""); aktuell = null; }
                        }
                    }
                }
                var sb = new StringBuilder();
                // Sheet parts sorted by their number, as for slides.
                var blad = zip.Entries.Where(x => Regex.IsMatch(x.FullName, "^xl/worksheets/sheet\\d+\\.xml$"))
                    .OrderBy(x => Nummer(x.FullName)).ToList();
                foreach (var b in blad)
                {
                    using (var s = b.Open())
                    using (var xr = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
                    {
                        string typ = null; bool iV = false, iT = false;
                        while (xr.Read() && sb.Length < MaxTecken)
                        {
                            if (xr.NodeType == XmlNodeType.Element)
                            {
                                // A cell's t attribute stays in force until the next c element;
                                // the value s marks a shared-string index.
                                if (xr.LocalName == "c") typ = xr.GetAttribute("t");
                                else if (xr.LocalName == "v") iV = !xr.IsEmptyElement;
                                else if (xr.LocalName == "t") iT = !xr.IsEmptyElement;
                            }
                            else if (xr.NodeType == XmlNodeType.EndElement)
                            {
                                // Each row ends with a newline, so rows become separate lines.
                                if (xr.LocalName == "v") iV = false; else if (xr.LocalName == "t") iT = false;
                                else if (xr.LocalName == "row") sb.Append('\n');
                            }
                            else if (xr.NodeType == XmlNodeType.Text)
                            {
                                // Example: a cell with t="s" and value 3 appends strangar[3]. A
                                // negative, out-of-range or non-numeric value is appended as it
                                // stands. Inline strings come through the t branch.
                                if (iV) { int i; sb.Append(typ == "s" && int.TryParse(xr.Value, out i) && i >= 0 && i < strangar.Count ? strangar[i] : xr.Value).Append(' '); }
                                else if (iT) sb.Append(xr.Value).Append(' ');
                            }
                        }
                    }
                }
                // The unit count is the number of sheet parts, whether or not they held text.
                return (sb.ToString(), blad.Count, "blad", null);
            }
        }

        static (string, int, string, string) Odf(string vag)
        {
            using (var zip = ZipFile.OpenRead(vag))
            {
                var post = zip.GetEntry("content.xml");
                if (post == null) return (null, 0, null, "Hittade inget innehåll i filen");
                var sb = new StringBuilder();
                // With no text element every text node counts; the ends of p, h and table-row add
                // newlines, and tab, s and line-break each add a space.
                using (var s = post.Open()) XmlText(s, sb, null, new[] { "p", "h", "table-row" }, new[] { "tab", "s", "line-break" });
                return (sb.ToString(), 0, null, null);
            }
        }

        // Samlar texten ur en xml-fil. Finns ett textelement räknas bara text inuti det; elementen
        // i stycke avslutas med radbrytning och elementen i mellanslag ger ett mellanslag.
        static void XmlText(Stream s, StringBuilder sb, string textElement, string[] stycke, string[] mellanslag)
        {
            using (var xr = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
            {
                // djup counts the open text elements, so text is kept until the outermost one
                // closes; Math.Max keeps an unmatched end tag from driving it below zero.
                int djup = 0;
                while (xr.Read() && sb.Length < MaxTecken)
                {
                    switch (xr.NodeType)
                    {
                        case XmlNodeType.Element:
                            // Empty elements are not counted because they produce no end element
                            // to undo the increment.
                            if (textElement != null && xr.LocalName == textElement && !xr.IsEmptyElement) djup++;
                            if (Array.IndexOf(mellanslag, xr.LocalName) >= 0) sb.Append(' ');
                            break;
                        case XmlNodeType.EndElement:
                            if (textElement != null && xr.LocalName == textElement) djup = Math.Max(0, djup - 1);
                            if (Array.IndexOf(stycke, xr.LocalName) >= 0) sb.Append('\n');
                            break;
                        case XmlNodeType.Text:
                        case XmlNodeType.SignificantWhitespace:
                            if (textElement == null || djup > 0) sb.Append(xr.Value);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first element with the given local name in docProps/app.xml as an integer,
        /// or 0 when the part is absent or no such element parses.
        /// </summary>
        static int Egenskap(ZipArchive z, string namn)
        {
            var e = z.GetEntry("docProps/app.xml");
            if (e == null) return 0;
            using (var s = e.Open())
            using (var xr = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
                while (xr.Read())
                    if (xr.NodeType == XmlNodeType.Element && xr.LocalName == namn && int.TryParse(xr.ReadElementContentAsString(), out int v)) return v;
            return 0;
        }

        /// <summary>
        /// Example: ppt/slides/slide12.xml gives 12; a name with no digits before .xml gives 0.
        /// </summary>
        static int Nummer(string namn)
        {
            var m = Regex.Match(namn, "(\\d+)\\.xml$");
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }

        static string Html(string s)
        {
            // Script and style blocks are removed with their content, and comments after them, so
            // their text does not survive the generic tag removal below.
            s = Regex.Replace(s, "<(script|style)\\b.*?</\\1\\s*>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            s = Regex.Replace(s, "<!--.*?-->", " ", RegexOptions.Singleline);
            // Block-ending tags become newlines before every other tag becomes a space.
            s = Regex.Replace(s, "<(br|/p|/div|/li|/tr|/h\\d)\\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, "<[^>]+>", " ");
            // Entities are decoded last, so a decoded &lt; is never taken for a tag.
            return WebUtility.HtmlDecode(s);
        }

        // RTF blandar in metadata (fonttabell, stilmall m.m.) mitt i texten. Grupper som inleds
        // med \* eller är kända metadatagrupper hoppas över, och \'xx och \u tolkas till de tecken
        // de står för. Efter \u hoppas så många ersättningstecken över som \uc anger.
        static string Rtf(string s)
        {
            // Each { pushes the current skip state and each } restores it, so skipping stops when
            // the group that began it closes; an unmatched } clears it.
            var sb = new StringBuilder();
            var skipp = new Stack<bool>();
            bool hoppa = false;
            int uc = 1, ersatt = 0;
            var latin1 = Encoding.GetEncoding(28591);
            for (int i = 0; i < s.Length && sb.Length < MaxTecken; i++)
            {
                char c = s[i];
                if (c == '{') { skipp.Push(hoppa); }
                else if (c == '}') { hoppa = skipp.Count > 0 ? skipp.Pop() : false; }
                else if (c == '\\')
                {
                    if (i + 1 >= s.Length) break;
                    char n = s[i + 1];
                    // An escaped backslash or brace is literal text.
                    if (n == '\\' || n == '{' || n == '}') { if (!hoppa) sb.Append(n); i++; continue; }
                    // A \* destination is skipped until its group closes.
                    if (n == '*') { hoppa = true; i++; continue; }
                    if (n == '\'' && i + 3 < s.Length)
                    {
                        if (ersatt > 0) ersatt--; // det är en ersättning för ett (unicode-)tecken
                        else if (!hoppa && int.TryParse(s.Substring(i + 2, 2), System.Globalization.NumberStyles.HexNumber, null, out int b)) sb.Append(Win1252(b, latin1));
                        i += 3; continue;
                    }
                    // A control word is a run of letters, optionally followed by a signed number.
                    // Example: in "\fs24 Text", namn is fs, arg is 24, and the space is consumed,
                    // so the next pass starts at T.
                    int ord = i + 1;
                    while (ord < s.Length && char.IsLetter(s[ord])) ord++;
                    string namn = s.Substring(i + 1, ord - i - 1);
                    int slut = ord;
                    if (slut < s.Length && (s[slut] == '-' || char.IsDigit(s[slut])))
                    {
                        slut++;
                        while (slut < s.Length && char.IsDigit(s[slut])) slut++;
                    }
                    string arg = s.Substring(ord, slut - ord);
                    if (slut < s.Length && s[slut] == ' ') slut++; // en blank efter ordet hör till det
                    i = slut - 1;

                    // A backslash followed by a non-letter is a control symbol.
                    if (namn.Length == 0)
                    {
                        if (!hoppa && n != '\r' && n != '\n') sb.Append(' '); // \~ \- \_ och \<skiljetecken>
                        // Moves i onto the symbol character so the loop's increment steps past it;
                        // e.g. for \~ at position 10, ord is 11 and i becomes 11.
                        i = i < ord ? ord : i;
                        continue;
                    }
                    switch (namn)
                    {
                        // Grupper som bara beskriver formatet, inte innehåller text.
                        case "fonttbl": case "rsidtbl": case "colortbl": case "stylesheet": case "info":
                        case "pict": case "object": case "listtable": case "generator": case "themedata":
                        case "datastore": case "listoverridetable": case "latentstyles":
                            // Skipping lasts until the enclosing group closes.
                            hoppa = true; break;
                        case "page": case "line": case "sect": case "par": case "row":
                            if (!hoppa) sb.Append('\n'); break;
                        case "cell": case "tab":
                            if (!hoppa) sb.Append(' '); break;
                        case "uc":
                            int.TryParse(arg, out uc); break;
                        case "u":
                            if (!hoppa && int.TryParse(arg, out int u)) sb.Append((char)(u < 0 ? u + 65536 : u));
                            // The next uc characters or \'xx escapes are the fallback for this one
                            // and are dropped.
                            ersatt = uc; break;
                    }
                }
                else if (c != '\r' && c != '\n')
                {
                    if (ersatt > 0) ersatt--;   // ersättningstecken efter \u
                    else if (!hoppa) sb.Append(c);
                }
            }
            return sb.ToString();
        }

        static char Win1252(int b, Encoding lat)
        {
            // Codes 128–159 are looked up in the table at b-128, so 0x80 gives the euro sign;
            // positions with no Windows-1252 character keep their own code.
            if (b < 128 || b >= 160) return (char)b; // 160–255 är likadana som latin-1
            return "€\u0081‚ƒ„…†‡ˆ‰Š‹Œ\u008DŽ\u008F\u0090‘’“”•–—˜™š›œ\u009DžŸ"[b - 128];
        }

        // Orden i texten som löpande följd: bokstäver och siffror med gemener, allt annat skiljer orden åt.
        // Omformatering (radbrytningar, indrag, dubbla blanksteg) ändrar inget i följden, så
        // samma text ger samma ord även om den skrivits ut eller klistrats in igen.
        public static List<string> Ord(string text)
        {
            // Example: "Hello, World-2" gives hello, world, 2.
            var l = new List<string>();
            if (string.IsNullOrEmpty(text)) return l;
            text = text.Normalize(NormalizationForm.FormKC); // kompatibilitetstecken (ﬁ, 12½ …) skiljer inte filer åt
            var sb = new StringBuilder();
            foreach (char c in text)
            {
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
                else if (sb.Length > 0) { l.Add(sb.ToString()); sb.Clear(); }
            }
            if (sb.Length > 0) l.Add(sb.ToString());
            return l;
        }

        // Texten i fyra ords glidande fönster, som sorterade 64-bitars kontrollsummor.
        public static ulong[] Skivor(List<string> ord)
        {
            // A set, so a window that occurs more than once counts only once.
            var set = new HashSet<ulong>();
            if (ord.Count == 0) return new ulong[0];
            // Example: 3 words give one window of 3 words; 10 words with K=4 give 7 windows.
            int n = ord.Count < K ? ord.Count : K;
            for (int i = 0; i + n <= ord.Count; i++)
            {
                // FNV-1a over the UTF-16 characters, using its 64-bit offset basis and prime.
                ulong h = 14695981039346656037UL;
                for (int j = 0; j < n; j++)
                {
                    string w = ord[i + j];
                    for (int k = 0; k < w.Length; k++) { h = (h ^ w[k]) * 1099511628211UL; }
                    // A separator is mixed in after each word, so "ab c" and "a bc" hash
                    // differently.
                    h = (h ^ 31UL) * 1099511628211UL;
                }
                set.Add(h);
            }
            var a = set.ToArray();
            // Sorted ascending, which the merge in Gemensamma depends on.
            Array.Sort(a);
            return a;
        }

        /// <summary>
        /// Walks two ascending, duplicate-free arrays in one pass and counts equal values; e.g.
        /// [1,3,5] and [3,4,5] give 2.
        /// </summary>
        public static int Gemensamma(ulong[] a, ulong[] b)
        {
            int i = 0, j = 0, n = 0;
            while (i < a.Length && j < b.Length)
            {
                if (a[i] == b[j]) { n++; i++; j++; }
                else if (a[i] < b[j]) i++; else j++;
            }
            return n;
        }

        /// <summary>
        /// Builds a preview of text, stopping once at least max characters have been written.
        /// </summary>
        public static string Forhand(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Blanktecken slås ihop till ett mellanslag, radbrytningar till en radbrytning.
            var sb = new StringBuilder();
            bool styckeskifte = false, mellan = false;
            foreach (char c in text)
            {
                if (sb.Length >= max) break;
                // A newline only sets a flag; the break is written before the next visible
                // character.
                if (c == '\n') { styckeskifte = true; continue; }
                // Any other whitespace or control character, including \r, becomes a pending
                // space.
                if (char.IsWhiteSpace(c) || char.IsControl(c)) { mellan = true; continue; }
                // Separators go only between visible characters, so leading and trailing
                // whitespace vanish, and a pending newline wins over a pending space.
                if (sb.Length > 0)
                {
                    if (styckeskifte) sb.Append('\n');
                    else if (mellan) sb.Append(' ');
                }
                styckeskifte = mellan = false;
                sb.Append(c);
            }
            return Regex.Replace(sb.ToString(), "\n{3,}", "\n\n");
        }
    }

    // Index över innehållet: från kontrollsumma till de filer som har den kontrollsumman.
    public class DokIndex
    {
        /// <summary>
        /// Hashes shared by more than this many objects are left out of queries.
        /// </summary>
        const int Tak = 200;

        public void Lagg(Film f)
        {
            // Objects without hashes are never indexed.
            if (f.Skivor == null || f.Skivor.Length == 0) return;
            // Uses the same selection as Fraga, so both sides look up the same hashes for a given
            // array.
            foreach (ulong h in Urval(f.Skivor))
            {
                List<Film> l;
                if (!idx.TryGetValue(h, out l)) idx[h] = l = new List<Film>();
                // A list stops growing at Tak+1 entries; Fraga ignores lists that long, so such a
                // hash never yields candidates.
                if (l.Count <= Tak) l.Add(f); // över taket har skivan inget informationsvärde
            }
        }

        // Långa dokument använder bara var åttonde kontrollsumma (de med tre nollbitar längst ner).
        static IEnumerable<ulong> Urval(ulong[] s)
        {
            // Example: an array of 1000 hashes keeps about 125 of them; arrays under 400 are used
            // whole.
            return s.Length >= 400 ? s.Where(h => (h & 7) == 0) : s;
        }

        public List<(Film, int)> Fraga(Film f)
        {
            var ut = new List<(Film, int)>();
            if (f.Skivor == null || f.Skivor.Length == 0) return ut;
            var s = Urval(f.Skivor);
            var traff = new HashSet<Film>();
            foreach (ulong h in s)
            {
                List<Film> l;
                // Collects each candidate once and leaves out f itself.
                if (idx.TryGetValue(h, out l) && l.Count <= Tak) foreach (var g in l) if (g != f) traff.Add(g);
            }
            foreach (var g in traff)
            {
                // The exact count uses the full arrays, not just the selected hashes.
                int lika = Dokument.Gemensamma(f.Skivor, g.Skivor);
                if (lika > 0) ut.Add((g, lika));
            }
            return ut;
        }

        /// <summary>
        /// Hash to objects indexed under it; filled by Lagg and read by Fraga.
        /// </summary>
        readonly Dictionary<ulong, List<Film>> idx = new Dictionary<ulong, List<Film>>();
    }
}
