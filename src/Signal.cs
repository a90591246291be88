/*
 * Turns video frames and PCM audio into numeric signatures and compares them. Signal is stateless:
 * Skala area-averages a rectangle of a square grayscale frame, and Normalisera standardises a
 * vector in place. The Ncc overloads feed cell pairs into Summor for a Pearson correlation, and
 * KorsKorrelation repeats that at every shift and keeps the best peaks. LjudAvtryck keeps state
 * across Mata calls in a ring of the last 2048 samples, and every 128th sample Berakna appends one
 * 32-bit word and one dB level.
 */
using System;
using System.Collections.Generic;

namespace Dubblettkoll;

/// <summary>Signalbehandling för avtrycken: skalning, normering, korrelation.</summary>
public static class Signal
{
    /// <summary>Samplingsfrekvensen för ljudavtrycken: 128 sampel per avtryck ger 0,0232 s.</summary>
    public const int Hz = 5512;

    /// <summary>Rektangeln (cx, cy, cw, ch) i en g×g gråskaleruta, ytmedelvärdad till ut×ut.</summary>
    public static float[] Skala(byte[] ram, int g, int cx, int cy, int cw, int ch, int ut)
    {
        var s = new float[ut * ut];
        double sx = (double)cw / ut, sy = (double)ch / ut;
        for (int oy = 0; oy < ut; oy++)
        {
            double y0 = cy + oy * sy, y1 = y0 + sy;
            for (int ox = 0; ox < ut; ox++)
            {
                double x0 = cx + ox * sx, x1 = x0 + sx, sum = 0, yta = 0;
                // Each pixel is weighted by the area it shares with the output cell; py < g and px
                // < g drop whatever lies past the right or bottom edge, and a cell wholly outside
                // the frame gets 0 through yta == 0.
                for (int py = (int)y0; py < y1 && py < g; py++)
                {
                    double wy = Math.Min(y1, py + 1) - Math.Max(y0, py);
                    for (int px = (int)x0; px < x1 && px < g; px++)
                    {
                        double w = wy * (Math.Min(x1, px + 1) - Math.Max(x0, px));
                        sum += w * ram[py * g + px]; yta += w;
                    }
                }
                s[oy * ut + ox] = yta > 0 ? (float)(sum / yta) : 0f;
            }
        }
        return s;
    }

    /// <summary>Medel 0 och varians 1 på plats; returnerar standardavvikelsen (0 för en platt följd).</summary>
    public static double Normalisera(float[] v)
    {
        double m = 0, q = 0;
        foreach (var x in v) m += x;
        m /= Math.Max(1, v.Length);
        foreach (var x in v) q += (x - m) * (x - m);
        // This is the population variance, divided by n, and an empty array returns 0. Example:
        // {1, 3} has mean 2 and sd 1, and becomes {−1, 1}.
        double sd = Math.Sqrt(q / Math.Max(1, v.Length));
        for (int i = 0; i < v.Length; i++) v[i] = sd > 1e-9 ? (float)((v[i] - m) / sd) : 0f;
        return sd > 1e-9 ? sd : 0;
    }

    public static double Ncc(float[] a, float[] b) => Ncc(a, 0, b, 0, Math.Min(a.Length, b.Length), null, null);

    public static double Ncc(sbyte[] a, int ia, sbyte[] b, int ib, int n) => Ncc(a, ia, b, ib, n, null, null);

    public static double Ncc(float[] a, int ia, float[] b, int ib, int n) => Ncc(a, ia, b, ib, n, null, null);

    /// <summary>NCC över n celler; en cell som är satt i någon av maskerna räknas inte.</summary>
    public static double Ncc(sbyte[] a, int ia, sbyte[] b, int ib, int n, bool[] ma, bool[] mb)
    {
        var s = new Summor();
        // The masks are indexed by k, relative to the window, not by ia + k or ib + k.
        for (int k = 0; k < n; k++)
            if (!(ma != null && ma[k]) && !(mb != null && mb[k])) s.Lagg(a[ia + k], b[ib + k]);
        return s.R;
    }

    public static double Ncc(float[] a, int ia, float[] b, int ib, int n, bool[] ma, bool[] mb)
    {
        var s = new Summor();
        for (int k = 0; k < n; k++)
            if (!(ma != null && ma[k]) && !(mb != null && mb[k])) s.Lagg(a[ia + k], b[ib + k]);
        return s.R;
    }

    /// <summary>
    /// One-pass sums for Pearson's r. No pairs, or a side with near-zero variance, gives 0, and the
    /// clamp absorbs rounding that lands just past ±1.
    /// </summary>
    struct Summor
    {
        double sa, sb, saa, sbb, sab; int n;
        public void Lagg(double x, double y) { sa += x; sb += y; saa += x * x; sbb += y * y; sab += x * y; n++; }
        public double R
        {
            get
            {
                if (n == 0) return 0;
                double va = saa - sa * sa / n, vb = sbb - sb * sb / n;
                if (va <= 1e-12 || vb <= 1e-12) return 0;
                return Math.Max(-1, Math.Min(1, (sab - sa * sb / n) / Math.Sqrt(va * vb)));
            }
        }
    }

    /// <summary>NCC för varje offset o (b[i] ↔ a[i+o]) med minst minOv i överlapp;
    /// de antal högsta lokala topparna, bäst först.</summary>
    public static List<(int Off, double R, int Ovl)> KorsKorrelation(float[] a, float[] b, int minOv, int antal)
    {
        // With a of 100, b of 40 and minOv 10, o runs from −30 (b[30..39] on a[0..9]) to 90
        // (b[0..9] on a[90..99]).
        int lo = -(b.Length - minOv), hi = a.Length - minOv;
        var r = new List<(int Off, double R, int Ovl)>();
        for (int o = lo; o <= hi; o++)
        {
            int i0 = Math.Max(0, -o), i1 = Math.Min(b.Length, a.Length - o);
            r.Add((o, Ncc(a, i0 + o, b, i0, i1 - i0), i1 - i0));
        }
        var toppar = new List<(int Off, double R, int Ovl)>();
        // A peak must beat its left neighbour strictly and match or beat its right one, so a flat
        // run reports only its first offset.
        for (int k = 0; k < r.Count; k++)
            if ((k == 0 || r[k].R > r[k - 1].R) && (k == r.Count - 1 || r[k].R >= r[k + 1].R)) toppar.Add(r[k]);
        toppar.Sort((x, y) => y.R.CompareTo(x.R));
        if (toppar.Count > antal) toppar.RemoveRange(antal, toppar.Count - antal);
        return toppar;
    }

    public static int Bitar(uint x)
    {
        int n = 0;
        // x &= x − 1 clears the lowest set bit, so the loop runs once per set bit.
        for (; x != 0; x &= x - 1) n++;
        return n;
    }
}

/// <summary>Ljudavtryck i Haitsma–Kalkers stil ur mono s16le vid Signal.Hz: för var 128:e sampel
/// energin i 33 band mellan 300 och 2000 Hz över en ruta om 2048 sampel (0,37 s); varje bit är
/// tecknet på en bandskillnad mot förra rutans.</summary>
public class LjudAvtryck
{
    const int Ruta = 2048, Steg = 128, Band = 33;
    /// <summary>
    /// pos is the next slot to write, and so also the oldest sample.
    /// </summary>
    readonly float[] ring = new float[Ruta];
    readonly double[] fonster = new double[Ruta], re = new double[Ruta], im = new double[Ruta];
    readonly int[] kant = new int[Band + 1];
    double[] forra = new double[Band];
    readonly List<uint> avtryck = new List<uint>();
    readonly List<float> niva = new List<float>();
    /// <summary>
    /// udda holds a low byte that is waiting for its high byte, or −1; nya counts samples since the
    /// last frame.
    /// </summary>
    int pos, nya, udda = -1;

    public LjudAvtryck()
    {
        for (int i = 0; i < Ruta; i++) fonster[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / Ruta);
        // Log-spaced band edges, given as FFT bins by f · Ruta / Hz: edge 0 is 300 · 2048 / 5512 ≈
        // 111.5 → 111, and edge 33 is ≈ 743.1 → 743.
        for (int b = 0; b <= Band; b++) kant[b] = (int)Math.Round(300 * Math.Pow(2000.0 / 300, (double)b / Band) * Ruta / Signal.Hz);
    }

    public uint[] Avtryck => avtryck.ToArray();
    public float[] Niva => niva.ToArray();

    /// <summary>Tar emot n byte; ett sampel kan delas mellan två anrop.</summary>
    public void Mata(byte[] buf, int n)
    {
        for (int i = 0; i < n; i++)
        {
            if (udda < 0) { udda = buf[i]; continue; }
            ring[pos] = (short)(udda | buf[i] << 8) / 32768f;
            udda = -1;
            pos = (pos + 1) % Ruta;
            // Frames start before the ring is full, so the first 15 include leading zeros.
            if (++nya == Steg) { nya = 0; Berakna(); }
        }
    }

    void Berakna()
    {
        // Fft works in place, so the last frame's imaginary parts must be cleared.
        Array.Clear(im, 0, Ruta);
        double q = 0;
        for (int i = 0; i < Ruta; i++)
        {
            double x = ring[(pos + i) % Ruta];
            // Reading from pos puts the samples oldest first; q sums them unwindowed, for the
            // plain mean square.
            q += x * x; re[i] = x * fonster[i];
        }
        Fft(re, im);
        var e = new double[Band];
        for (int b = 0; b < Band; b++)
            for (int k = kant[b]; k < kant[b + 1]; k++) e[b] += re[k] * re[k] + im[k] * im[k];
        uint v = 0;
        // Bit m is set when e[m] − e[m+1] rose since the previous frame; 33 bands give 32
        // differences.
        for (int m = 0; m < 32; m++)
            if (e[m] - e[m + 1] - (forra[m] - forra[m + 1]) > 0) v |= 1u << m;
        forra = e;
        avtryck.Add(v);
        // The 1e-13 keeps silence finite, at −130 dB.
        niva.Add((float)(10 * Math.Log10(q / Ruta + 1e-13)));
    }

    static void Fft(double[] re, double[] im)
    {
        int n = re.Length;
        // This first pass is the bit-reversal permutation of an unscaled radix-2 transform, so n
        // must be a power of two. Swapping only when i < j moves each pair once.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            // The negative angle makes this the forward transform. The twiddle advances by complex
            // multiplication rather than a Cos and Sin each step.
            double a = -2 * Math.PI / len, wr = Math.Cos(a), wi = Math.Sin(a);
            for (int i = 0; i < n; i += len)
            {
                double cr = 1, ci = 0;
                for (int k = 0; k < len / 2; k++)
                {
                    int u = i + k, w = u + len / 2;
                    double tr = re[w] * cr - im[w] * ci, ti = re[w] * ci + im[w] * cr;
                    re[w] = re[u] - tr; im[w] = im[u] - ti; re[u] += tr; im[u] += ti;
                    double t = cr * wr - ci * wi; ci = cr * wi + ci * wr; cr = t;
                }
            }
        }
    }
}
