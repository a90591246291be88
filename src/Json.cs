/*
 * Writes Film and Par records as JSON text by hand, routing strings through S, numbers through N
 * and booleans through B so that every value gets the same escaping and culture-independent
 * formatting. Film and Par each produce one object, and Lista joins already serialized items into
 * an array. Par carries the comparison results for two items, with -1 marking a measurement not
 * made; the serializer leaves those sub-objects out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Dubblettkoll
{
    public static class Json
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string S(string s)
        {
            if (s == null) return "null";
            var sb = new StringBuilder("\"");
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': break;
                    case '\t': sb.Append("\\t"); break;
                    case '\u2028': sb.Append("\\u2028"); break;
                    case '\u2029': sb.Append("\\u2029"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Rounds to dec places, then formats with a decimal point in any culture, no trailing
        /// zeros and at most 6 decimals; NaN and infinities become null. Math.Round sends halves to
        /// even, so N(2.5, 0) gives "2".
        /// </summary>
        public static string N(double x, int dec = 3) =>
            double.IsNaN(x) || double.IsInfinity(x) ? "null" : Math.Round(x, dec).ToString("0.######", Inv);

        public static string B(bool b) => b ? "true" : "false";

        /// <summary>
        /// Key order is fixed. video and ljud are written as null when the stream is absent, while
        /// dok and tumme are omitted unless they apply; the thumbnail goes inline as a JPEG data
        /// URI.
        /// </summary>
        public static string Film(Film f, bool medTumme)
        {
            var sb = new StringBuilder("{");
            sb.Append("\"id\":").Append(f.Id);
            sb.Append(",\"typ\":").Append(S(f.Typ));
            sb.Append(",\"namn\":").Append(S(f.Namn));
            sb.Append(",\"rel\":").Append(S(f.Rel));
            sb.Append(",\"vag\":").Append(S(f.Vag));
            sb.Append(",\"storlek\":").Append(f.Storlek);
            // An unset time (default DateTime) is written as null.
            sb.Append(",\"andrad\":").Append(S(f.Andrad == default ? null : f.Andrad.ToString("yyyy-MM-dd HH:mm:ss", Inv)));
            sb.Append(",\"fas\":").Append(f.Fas);
            sb.Append(",\"fel\":").Append(S(f.Fel));
            sb.Append(",\"djupfel\":").Append(S(f.DjupFel));
            sb.Append(",\"langd\":").Append(N(f.LangdSek, 2));
            sb.Append(",\"kbps\":").Append(f.Kbps);
            if (f.HarVideo)
                sb.Append(",\"video\":{\"kodek\":").Append(S(f.VKodek)).Append(",\"w\":").Append(f.Bredd).Append(",\"h\":").Append(f.Hojd)
                  .Append(",\"fps\":").Append(N(f.Fps)).Append(",\"dar\":").Append(N(f.Dar, 4)).Append('}');
            else sb.Append(",\"video\":null");
            if (f.HarLjud)
                sb.Append(",\"ljud\":{\"kodek\":").Append(S(f.AKodek)).Append(",\"hz\":").Append(f.Hz)
                  .Append(",\"kanaler\":").Append(S(f.Kanaler)).Append(",\"tyst\":").Append(B(f.LjudTyst)).Append('}');
            else sb.Append(",\"ljud\":null");
            sb.Append(",\"kant\":[").Append(f.CX).Append(',').Append(f.CY).Append(',').Append(f.CW).Append(',').Append(f.CH).Append(']');
            sb.Append(",\"autoRef\":").Append(N(f.AutoRef, 2));
            sb.Append(",\"ref\":").Append(N(f.RefTid, 2));
            sb.Append(",\"refManuell\":").Append(B(f.RefManuell));
            sb.Append(",\"refEnfargad\":").Append(B(f.RefEnfargad));
            sb.Append(",\"prov\":").Append(f.N);
            sb.Append(",\"sha\":").Append(S(f.Sha));
            if (f.Typ == "dok")
                sb.Append(",\"dok\":{\"ord\":").Append(f.Ord).Append(",\"sidor\":").Append(f.Sidor).Append(",\"enhet\":").Append(S(f.SidEnhet))
                  .Append(",\"forhand\":").Append(S(f.Forhand)).Append(",\"fel\":").Append(S(f.TextFel)).Append('}');
            if (medTumme && f.Tumme != null) sb.Append(",\"tumme\":\"data:image/jpeg;base64,").Append(Convert.ToBase64String(f.Tumme)).Append('"');
            return sb.Append('}').ToString();
        }

        /// <summary>
        /// Sub-objects appear only when measured: insp needs a status or a positive overlap, and
        /// ifilm, text and ljud need a value of at least 0.
        /// </summary>
        public static string Par(Par p)
        {
            var sb = new StringBuilder("{");
            sb.Append("\"a\":").Append(p.A).Append(",\"b\":").Append(p.B);
            sb.Append(",\"bild\":").Append(N(p.Bild, 4));
            sb.Append(",\"vy\":").Append(N(p.Vy, 4));
            sb.Append(",\"identisk\":").Append(B(p.Identisk));
            if (p.Insp != null || p.InspOverlapp > 0)
            {
                sb.Append(",\"insp\":{\"status\":").Append(S(p.Insp)).Append(",\"off\":").Append(N(p.InspOff, 1))
                  .Append(",\"overlapp\":").Append(N(p.InspOverlapp, 1)).Append(",\"r\":").Append(N(p.InspR))
                  .Append(",\"utseende\":").Append(N(p.InspUtseende))
                  .Append(",\"monster\":").Append(N(p.InspMonster)).Append(",\"aktiva\":").Append(p.InspAktiva).Append('}');
            }
            if (p.IFilm >= 0) sb.Append(",\"ifilm\":{\"r\":").Append(N(p.IFilm, 4)).Append(",\"t\":").Append(N(p.IFilmTid, 2)).Append(",\"unik\":").Append(B(p.IFilmUnik)).Append('}');
            if (p.TextSim >= 0) sb.Append(",\"text\":{\"sim\":").Append(N(p.TextSim, 4)).Append(",\"inn\":").Append(N(p.TextInn, 4)).Append(",\"mindre\":").Append(p.TextMindre).Append('}');
            if (p.LjudSim >= 0) sb.Append(",\"ljud\":{\"sim\":").Append(N(p.LjudSim, 4)).Append(",\"off\":").Append(N(p.LjudOff, 2))
                                   .Append(",\"overlapp\":").Append(N(p.LjudOverlapp, 1)).Append(",\"db\":").Append(N(p.LjudDb, 1)).Append('}');
            return sb.Append('}').ToString();
        }

        public static string Lista(IEnumerable<string> delar) => "[" + string.Join(",", delar) + "]";
    }

    /// <summary>
    /// Comparison results for items A and B; fields initialised to -1 stay -1 until that comparison
    /// has been made.
    /// </summary>
    public class Par
    {
        public int A, B;
        /// <summary>
        /// Builds one 64-bit key for an unordered pair, with the smaller index in the upper half
        /// and the larger, cast to uint so its sign cannot reach the upper half, in the lower.
        /// Nyckel(5, 3) and Nyckel(3, 5) both give 12884901893.
        /// </summary>
        public static long Nyckel(int a, int b) => a < b ? ((long)a << 32 | (uint)b) : ((long)b << 32 | (uint)a);

        public double Bild = -1, Vy = -1;
        public string Insp;
        public double InspOff, InspOverlapp, InspR, InspUtseende, InspMonster;
        public int InspAktiva;
        public double LjudSim = -1, LjudOff, LjudOverlapp, LjudDb;
        public bool Identisk;
        public double TextSim = -1, TextInn;
        public int TextMindre = -1;
        public double IFilm = -1, IFilmTid;
        public bool IFilmUnik;

        /// <summary>
        /// A pair is kept if it is identical, if either image score reaches golv, or if any
        /// inspection, audio, text or IFilm result exists.
        /// </summary>
        public bool Intressant(double golv) => Identisk || Bild >= golv || Vy >= golv || Insp != null || LjudSim >= 0 || TextSim >= 0 || IFilm >= 0;
    }
}
