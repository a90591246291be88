/*
 * Pairwise comparison of Film objects. Bild and Vy give NCC scores on still signatures. Inspelning
 * picks candidate offsets, scores each with DifVid on per-frame difference fields, compares the
 * best against a baseline from distant offsets and checks appearance before writing a verdict into
 * Par. Rest caches period-differenced fields per film. LjudIndex holds films added through Lagg,
 * and Fraga can only find films added earlier; it votes on coarse offsets, then refines them by
 * bit error rate.
 */
using System;
using System.Collections.Generic;

namespace Dubblettkoll;

/// <summary>Parvisa matchare: NCC på visuell signatur (bild) och på difffält vid bästa offset (video)</summary>
public static class Matchning
{
    /// <summary>
    /// Minimum total motion for a frame to count as moving, in DifVid and Rorligt.
    /// </summary>
    public const double Golv = 0.0002;

    /// <returns>-1 om saknas i någon</returns>
    public static double Bild(Film a, Film b) =>
        a.Ref32 == null || b.Ref32 == null ? -1 : Signal.Ncc(a.Ref32, b.Ref32);

    /// <returns>-1 om saknas i någon; annars max NCC över alla signaturpar</returns>
    public static double Vy(Film a, Film b)
    {
        if (a.Signatur == null || b.Signatur == null) return -1;
        // Starting at -1 makes empty signature lists return the same value as a missing signature.
        double best = -1;
        foreach (var f in a.Signatur)
        foreach (var g in b.Signatur) best = Math.Max(best, Signal.Ncc(f, g));
        return best;
    }

    /// <summary>Visuell likhet i överlappande tider.
    /// Hel: (nästan) hela kortaste klippet. Del: en bit av det. Överlappet
    /// hittas via korskorrelation av log-rörelse; utseendet kontrolleras alltid.</summary>
    public static void Inspelning(Film a, Film b, Par p)
    {
        // Cleared first, so the early return below leaves no verdict.
        p.Insp = null;
        // Too short or without a difference field: no verdict at all, not even the fallback at the
        // end.
        if (a.N < 3 || b.N < 3 || a.Dif == null || b.Dif == null) return;
        // A quarter of the shorter clip, clamped to 4..20; e.g. N of 50 and 200 gives 12, and N of
        // 10 gives 4.
        int minOv = Math.Max(4, Math.Min(20, Math.Min(a.N, b.N) / 4));

        var offsets = new List<int>();
        // Every offset from -(b.N-minOv) to a.N-minOv leaves at least minOv frames of overlap;
        // e.g. 60×60 frames still qualifies.
        if ((long)a.N * b.N <= 3600L) // korta klipp: alla offsets prövas
            for (int o = -(b.N - minOv); o <= a.N - minOv; o++) offsets.Add(o);
        else
        {
            var la = new float[a.N];
            var lb = new float[b.N];
            // The 0.0001 term keeps the log finite for still frames.
            for (int t = 0; t < a.N; t++) la[t] = (float)Math.Log(0.0001 + a.RorTot[t]);
            for (int t = 0; t < b.N; t++) lb[t] = (float)Math.Log(0.0001 + b.RorTot[t]);

            var korstopp = Signal.KorsKorrelation(la, lb, minOv, 8);
            // Provisional value; it is overwritten with the baseline median once any offset
            // scores.
            p.InspR = korstopp.Count > 0 ? korstopp[0].Item2 : 0;

            // ±1 kring topparna, utom när korrelationen är för svag
            if (korstopp.Count > 0 && !(minOv >= 20 && korstopp[0].Item2 < 0.3))
            {
                foreach (var (o0, _, _) in korstopp)
                    for (int ef = -1; ef <= 1; ef++)
                        if (!offsets.Contains(o0 + ef)) offsets.Add(o0 + ef);
                if (!offsets.Contains(0)) offsets.Add(0);
            }
        }

        // Period of the film with stronger periodicity, a on ties; 0 means DifVid compares raw Dif
        // instead of Rest.
        int P = a.PeriodStyrka >= b.PeriodStyrka ? a.Period : b.Period;
        var utfall = new List<(int Off, double Monster, int Aktiva, int Ovl)>();
        foreach (int o in offsets)
        {
            var (m, naktiv, novl) = DifVid(a, b, o, minOv, P);
            if (naktiv > 0) utfall.Add((o, m, naktiv, novl));
        }
        if (utfall.Count > 0)
        {
            var bast = utfall[0];
            // Strict comparison keeps the earliest offset on ties.
            foreach (var u in utfall) if (u.Monster > bast.Monster) bast = u;

            // baslinjen vid andra offsets
            var baslinje = new List<double>();
            foreach (var u in utfall)
                if (Math.Abs(u.Off - bast.Off) > 2) baslinje.Add(u.Monster);
            // E.g. lo=-40, hi=60: i=0 gives -40+4=-36, i=1 gives -40+12=-28, and so on across the
            // range.
            if (baslinje.Count < 8)
            {
                // för få offsets: jämnt utspridda extra offsets
                int lo = -(b.N - minOv), hi = a.N - minOv;
                for (int i = 0; i < 12; i++)
                {
                    int o = lo + (int)((hi - lo) * (i + 0.5) / 12);
                    if (Math.Abs(o - bast.Off) <= 2) continue;
                    var (m, naktiv, _) = DifVid(a, b, o, minOv, P);
                    if (naktiv > 0) baslinje.Add(m);
                }
            }
            baslinje.Sort();
            // Upper median for even counts; with no baseline both values are 0.
            double medB = baslinje.Count > 0 ? baslinje[baslinje.Count / 2] : 0;
            double maxB = baslinje.Count > 0 ? baslinje[baslinje.Count - 1] : 0;

            var (Off, Monster, Aktiva, Ovl) = bast;
            // Overlap range for b's index i, with j=i+Off in a.
            int aLo = Math.Max(0, -Off), aHi = Math.Min(b.N, a.N - Off);
            double utsNcc = 0;
            int utsN = 0;
            for (int i = aLo; i < aHi; i++)
            {
                int j = i + Off;
                if (a.Enf[j] || b.Enf[i]) continue;
                // Frames are 256-value blocks of Seq.
                utsNcc += Signal.Ncc(a.Seq, j * 256, b.Seq, i * 256, 256);
                utsN++;
            }
            // With no usable frame this is 0, which fails the appearance test.
            double utseende = utsN > 0 ? utsNcc / utsN : 0;

            p.InspOff = Off;
            p.InspOverlapp = Ovl;
            p.InspMonster = Monster;
            p.InspUtseende = utseende;
            p.InspAktiva = Aktiva;
            p.InspR = medB;

            // test-diagnos
            var debug = Environment.GetEnvironmentVariable("DUBB_DEBUG");
            // The variable is read as two comma-separated substrings matched against a.Namn and
            // b.Namn.
            if (debug != null && a.Namn.Contains(debug.Split(',')[0]) &&
                b.Namn.Contains(debug.Split(',')[1]))
            {
                int m1 = 0; foreach (bool x in a.Mask) if (x) m1++;
                int m2 = 0; foreach (bool x in b.Mask) if (x) m2++;
                Console.Error.WriteLine($"DEBUG {a.Namn} {b.Namn} takt {a.Period}/{b.Period} ({a.PeriodStyrka:0.00}/{b.PeriodStyrka:0.00}) mask {m1}/{m2} bast off={bast.Off} dif={bast.Monster:0.000} nd={bast.Aktiva} n={bast.Ovl} bas={medB:0.000} tvaa={maxB:0.000} ut={utseende:0.000}");
                foreach (var u in utfall) Console.Error.Write($" {u.Off}:{u.Monster:0.00}");
                Console.Error.WriteLine();
            }

            // relativt baslinjen: R − median ≥ 0,25 och R − max ≥ 0,15
            bool insp = bast.Monster >= 0.4
                && bast.Monster * Math.Sqrt(bast.Aktiva) >= 1.2
                && bast.Monster - medB >= 0.25
                && bast.Monster - maxB >= 0.15
                && bast.Aktiva >= Math.Max(4, 0.3 * (bast.Ovl - 1))
                && utseende >= 0.75;
            // E.g. score 0.5 with 9 active frames gives 0.5×3=1.5 and passes; with 4 frames, 1.0
            // fails. With Ovl 41, at least 12 active frames are needed.
            if (insp)
            {
                int minLen = Math.Min(a.N, b.N), maxLen = Math.Max(a.N, b.N);
                // E.g. lengths 100 and 105 with Ovl 95: 95≥90 and 100≥94.5, so "hel"; with length
                // 200 it is "del"; with Ovl 50 it is "overlapp".
                if (bast.Ovl >= 0.9 * minLen)
                    p.Insp = minLen >= 0.9 * maxLen ? "hel" : "del";
                else
                    p.Insp = "overlapp";
                // Returning skips the fallback below.
                return;
            }
        }

        // Visually similar pair without a recording match: "oklar" when either clip moves in under
        // 20% of frame pairs.
        if (Math.Max(p.Bild, p.Vy) >= 0.85)
            p.Insp = Rorligt(a) < 0.2 || Rorligt(b) < 0.2 ? "oklar" : "olika";
    }

    /// <summary>Dif[t] − Dif[t−P] för perioden P, cachad per film</summary>
    static float[] Rest(Film f, int P)
    {
        // Locking the film's own dictionary makes check-and-insert atomic across threads.
        lock (f.Rest)
        {
            if (f.Rest.TryGetValue(P, out var r)) return r;
            r = new float[f.N * 256];
            // Frames t≤P stay zero; DifVid starts at 1+P and never reads them.
            for (int t = P + 1; t < f.N; t++)
                for (int d = 0; d < 256; d++)
                    r[t * 256 + d] = f.Dif[t * 256 + d] - f.Dif[(t - P) * 256 + d];
            f.Rest[P] = r;
            return r;
        }
    }

    /// <summary>Skillnad i överlappande tid vid ett offset (b[i] ↔ a[j=i+off])</summary>
    static (double Monster, int Aktiva, int Ovl) DifVid(Film a, Film b, int off, int minOv, int P)
    {
        int lo = Math.Max(0, -off), hi = Math.Min(b.N, a.N - off);
        // Too little overlap scores 0 with no active frames.
        if (hi - lo < minOv) return (0, 0, hi - lo);
        var ra = P > 0 ? Rest(a, P) : null;
        var rb = P > 0 ? Rest(b, P) : null;
        double ss = 0;
        int nAktiv = 0;
        // Both indices start at 1+P, so the i-P-1 and j-P-1 lookups stay in range.
        for (int i = Math.Max(lo, 1 + P); i < hi; i++)
        {
            int j = i + off;
            if (j < 1 + P) continue;
            if (a.Enf[j] || b.Enf[i] || a.Enf[j - 1] || b.Enf[i - 1]) continue;
            // Nearly still frames would give noisy NCC and are skipped.
            if (a.RorTot[j] < Golv || b.RorTot[i] < Golv) continue;
            if (P > 0)
            {
                if (a.Enf[j - P] || b.Enf[i - P] || a.Enf[j - P - 1] || b.Enf[i - P - 1]) continue;
                ss += Signal.Ncc(ra, j * 256, rb, i * 256, 256, a.Mask, b.Mask);
            }
            else ss += Signal.Ncc(a.Dif, j * 256, b.Dif, i * 256, 256, a.Mask, b.Mask);
            nAktiv++;
        }
        return (nAktiv > 0 ? ss / nAktiv : 0, nAktiv, hi - lo);
    }

    /// <summary>Andel bildpar med märkbar differens</summary>
    static double Rorligt(Film f)
    {
        int n = 0;
        for (int i = 1; i < f.N; i++)
            if (f.RorTot[i] >= Golv && !f.Enf[i]) n++;
        // Max(1, …) keeps N≤1 from dividing by zero.
        return (double)n / Math.Max(1, f.N - 1);
    }
}

/// <summary>Inverterat index över ljudfingerprints</summary>
public class LjudIndex
{
    /// <summary>
    /// Entries pack the film id in the high 32 bits and the frame index in the low 32.
    /// </summary>
    readonly Dictionary<uint, List<long>> idx = new();
    readonly Dictionary<int, Film> filmer = new();
    /// <summary>
    /// Lagg stops adding at 400 and Fraga ignores lists at that size, so very common hashes never
    /// vote.
    /// </summary>
    const int Tak = 400;
    /// <summary>
    /// Width of a coarse offset bucket, in frames.
    /// </summary>
    const int Hink = 8;

    /// <summary>Ljudruta över brusgolvet (−55 dB)</summary>
    static bool Ljud(Film f, int i) => f.FpDb[i] > Motor.TystDb;

    public void Lagg(Film f)
    {
        if (f.Fp == null || f.LjudTyst) return;
        filmer[f.Id] = f;
        // Only even frames are indexed, but Fraga queries every frame, so any alignment still
        // hits.
        for (int i = 0; i < f.Fp.Length; i += 2) if (Ljud(f, i))
        {
            uint h = f.Fp[i];
            if (h == 0 || h == uint.MaxValue) continue; // helnoll/fullfull
            if (!idx.TryGetValue(h, out var l)) idx[h] = l = new(2);
            if (l.Count < Tak) l.Add(((long)f.Id << 32) | (uint)i);
        }
    }

    /// <summary>Ljudmatchnings-kandidater: filmer med ≥3 träffar i samma grova offset,
    /// förfinade kring de tre bästa</summary>
    public List<(Film Film, int Off, double Ber, int Ovl, double Niva)> Fraga(Film f)
    {
        var ut = new List<(Film, int, double, int, double)>();
        if (f.Fp == null || f.LjudTyst) return ut;
        var rader = new Dictionary<long, int>(); // (film, grovt offset) → antal träffar
        for (int i = 0; i < f.Fp.Length; i++)
            if (Ljud(f, i) && idx.TryGetValue(f.Fp[i], out var l) && l.Count < Tak)
                foreach (long v in l) { int id = (int)(v >> 32); int j = (int)v;
                    if (id == f.Id) continue;
                    // FloorDiv keeps buckets uniform across zero (offset -1 → bucket -1). Casting
                    // (int) on the key restores the negative bucket.
                    long nyckel = ((long)id << 32) | (uint)FloorDiv(i - j, Hink);
                    rader.TryGetValue(nyckel, out var t); rader[nyckel] = t + 1; }

        var grov = new Dictionary<int, List<(int Stam, int Traff)>>();
        // Fewer than three votes in a bucket is treated as chance.
        foreach (var r in rader) if (r.Value >= 3)
        {
            int id = (int)(r.Key >> 32), stam = (int)r.Key;
            if (!grov.TryGetValue(id, out var l)) grov[id] = l = new();
            l.Add((stam, r.Value));
        }
        foreach (var par in grov)
        {
            var g = filmer[par.Key];
            // Buckets are sorted by descending votes; the top three are refined.
            par.Value.Sort((x, y) => y.Traff.CompareTo(x.Traff));
            int bast = 0, bastOvl = 0; double bastBer = 1;
            for (int r = 0; r < Math.Min(3, par.Value.Count); r++)
                for (int o = par.Value[r].Stam * Hink - 4; o < par.Value[r].Stam * Hink + Hink + 4; o++)
                {
                    var (ber, ovl) = Ber(f, g, o);
                    // As ovl is an integer, at least 130 frames audible in both are needed. The
                    // error start of 1 rejects a rate of 1.
                    if (ovl >= 129.1875 && ber < bastBer) { bastBer = ber; bast = o; bastOvl = ovl; }
                }
            // Accepted only at 30% differing bits or fewer.
            if (bastBer <= 0.3)
                ut.Add((g, bast, bastBer, bastOvl, Niva(f, g, bast)));
        }
        return ut;
    }

    /// <summary>Heltalsdivision avrundad nedåt även för negativ täljare</summary>
    static int FloorDiv(int a, int b) => a >= 0 ? a / b : -((-a + b - 1) / b);

    /// <summary>Bitfelsandel för g förskjuten off mot f (f[i+off] ↔ g[i]),
    /// ljudrutor i båda; normerat på överlappet</summary>
    static (double Ber, int Ovl) Ber(Film f, Film g, int off)
    {
        // Offsets follow Fraga's i-j, with f[i+off] against g[i].
        int lo = Math.Max(0, -off), hi = Math.Min(g.Fp.Length, f.Fp.Length - off);
        long a = 0; int n = 0;
        for (int i = lo; i < hi; i++) { int j = i + off;
            if (!Ljud(f, j) || !Ljud(g, i)) continue;
            a += Signal.Bitar(f.Fp[j] ^ g.Fp[i]); n++; }
        // 32 bits per frame; with no jointly audible frame the rate is 1, the worst value.
        return (n > 0 ? a / (32.0 * n) : 1, n);
    }

    /// <summary>Nivåskillnad (dB) mellan f och g, medelenergi i överlappet</summary>
    static double Niva(Film f, Film g, int off)
    {
        int lo = Math.Max(0, -off), hi = Math.Min(g.Fp.Length, f.Fp.Length - off);
        double ea = 0, eb = 0; int n = 0;
        for (int i = lo; i < hi; i++) { int j = i + off;
            if (!Ljud(f, j) || !Ljud(g, i)) continue;
            // dB values are turned into power before averaging; a positive result means f is
            // louder.
            ea += Math.Pow(10, f.FpDb[j] / 10f); eb += Math.Pow(10, g.FpDb[i] / 10f); n++; }
        // With no jointly audible frames the difference is reported as 0.
        if (n == 0 || ea <= 0 || eb <= 0) return 0;
        return 10 * Math.Log10(ea / eb);
    }
}
