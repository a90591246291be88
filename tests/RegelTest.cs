/*
 * Unit tests for the signal helpers, the audio fingerprint and its index, the document index, the
 * JSON encoding and the built exe. The inputs come from seeded Random instances, so every run sees
 * the same data. The exe tests reach non-public members of Program and Fonster through reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Xunit;

namespace Dubblettkoll.Tests;

public class SignalTest
{
    /// <summary>
    /// Seeded values in [0, 100).
    /// </summary>
    static float[] Slump(int n, int fro) { var r = new Random(fro); return Enumerable.Range(0, n).Select(_ => (float)r.NextDouble() * 100).ToArray(); }

    [Fact]
    public void NormeringOchNcc()
    {
        var v = new float[] { 2, 4, 4, 4, 5, 5, 7, 9 };
        // The mean is 5 and the squared deviations sum to 32; 32 / 8 = 4, so the returned standard
        // deviation is 2.
        Assert.Equal(2, Signal.Normalisera(v), 5);
        Assert.Equal(0, v.Average(), 5);
        Assert.Equal(1, v.Select(x => x * x).Average(), 5);
        var platt = new float[] { 3, 3, 3 };
        Assert.Equal(0, Signal.Normalisera(platt));
        Assert.All(platt, x => Assert.Equal(0, x));

        var a = Slump(256, 1);
        // A positive scale and shift keep r at 1, and negation gives −1. An all-zero partner has
        // no variance, so the result is 0.
        Assert.Equal(1, Signal.Ncc(a, a.Select(x => 3 * x + 10).ToArray()), 5);
        Assert.Equal(-1, Signal.Ncc(a, a.Select(x => -x).ToArray()), 5);
        Assert.Equal(0, Signal.Ncc(a, new float[256]));
        // x − 50 lies in [−50, 50), within sbyte range, and the second copy of sa starts at 256.
        var sa = a.Select(x => (sbyte)(x - 50)).ToArray();
        Assert.Equal(1, Signal.Ncc(sa, 0, sa.Concat(sa).ToArray(), 256, 256), 5);
        // Masked cells are left out: b differs from a only where the mask is set.
        var b = (float[])a.Clone(); var mask = new bool[256];
        // 64 cells are negated and masked; a mask on either side removes those cells from both.
        for (int k = 0; k < 256; k += 4) { b[k] = -b[k]; mask[k] = true; }
        Assert.True(Signal.Ncc(a, 0, b, 0, 256) < 0.9);
        Assert.Equal(1, Signal.Ncc(a, 0, b, 0, 256, null, mask), 5);
        Assert.Equal(1, Signal.Ncc(sa, 0, sa, 0, 256, mask, null), 5);
    }

    [Fact]
    public void KorsKorrelationHittarForskjutningen()
    {
        var a = Slump(100, 2);
        var b = a.Skip(30).Take(40).ToArray();     // b[i] == a[i + 30]
        // With minOv 10 the offsets run from −30 to 90, and the exact match is at 30, with all 40
        // cells of b overlapping.
        var topp = Signal.KorsKorrelation(a, b, 10, 3);
        Assert.Equal((30, 1.0, 40), (topp[0].Off, Math.Round(topp[0].R, 5), topp[0].Ovl));
        // There are at most three peaks, in falling order of R.
        Assert.True(topp.Count <= 3 && topp.Zip(topp.Skip(1), (x, y) => x.R >= y.R).All(x => x));
    }

    [Fact]
    public void SkalaOchBitar()
    {
        var ram = new byte[16];     // 4x4: left half 0, right half 200
        for (int i = 0; i < 16; i++) ram[i] = (byte)(i % 4 >= 2 ? 200 : 0);
        // Each of the 2×2 output cells covers a 2×2 block of pixels: the left ones are 0 and the
        // right ones 200.
        Assert.Equal(new float[] { 0, 200, 0, 200 }, Signal.Skala(ram, 4, 0, 0, 4, 4, 2));
        // Columns 1 and 2 over all four rows give (0 + 200) / 2.
        Assert.Equal(new float[] { 100 }, Signal.Skala(ram, 4, 1, 0, 2, 4, 1));
        // Columns 1 to 3 of the top row, in cells 1.5 pixels wide: (0 + 0.5 * 200) / 1.5, then 200; both rows repeat it.
        Assert.Equal(new float[] { 67, 200, 67, 200 }, Signal.Skala(ram, 4, 1, 0, 3, 1, 2).Select(x => (float)Math.Round(x)));
        // 0b1011000 has three set bits.
        Assert.Equal(0, Signal.Bitar(0));
        Assert.Equal(32, Signal.Bitar(uint.MaxValue));
        Assert.Equal(3, Signal.Bitar(0b1011000));
    }
}

public class LjudTest
{
    static byte[] Brus(int sampel, int fro, double niva = 0.3)
    {
        var r = new Random(fro); var b = new byte[sampel * 2];
        // Little-endian 16-bit noise, uniform within ±niva of full scale.
        for (int i = 0; i < sampel; i++) { short s = (short)((r.NextDouble() * 2 - 1) * niva * 32767); b[2 * i] = (byte)s; b[2 * i + 1] = (byte)(s >> 8); }
        return b;
    }

    static LjudAvtryck Avtryck(byte[] pcm, int bit)
    {
        var la = new LjudAvtryck();
        // The last chunk may be shorter than bit.
        for (int i = 0; i < pcm.Length; i += bit) la.Mata(pcm.Skip(i).Take(bit).ToArray(), Math.Min(bit, pcm.Length - i));
        return la;
    }

    [Fact]
    public void AvtrycketArStabiltOchMaterNivan()
    {
        // 4 s of noise, then 2 s of silence, at two bytes per sample.
        var pcm = Brus(Signal.Hz * 4, 1).Concat(new byte[Signal.Hz * 2 * 2]).ToArray();
        var hel = Avtryck(pcm, pcm.Length);
        var delad = Avtryck(pcm, 4097);           // chunks that split a sample
        // There is one word per 128 samples: 6 · 5512 = 33072 samples, and 33072 / 128 = 258.
        Assert.Equal(pcm.Length / 2 / 128, hel.Avtryck.Length);
        Assert.Equal(hel.Avtryck, delad.Avtryck);
        // Frame 86 falls about 2 s in, with its whole window in noise.
        Assert.InRange(hel.Niva[Signal.Hz * 2 / 128], -20, -10);   // noise at 0.3 of full scale: about -15 dB
        // The last window holds only silence, so the level sits at the floor.
        Assert.True(hel.Niva.Last() < -55);                         // silence
    }

    static Film Fil(int id, byte[] pcm)
    {
        var la = Avtryck(pcm, 65536);
        return new Film { Id = id, Fp = la.Avtryck, FpDb = la.Niva };
    }

    [Fact]
    public void LjudIndexHittarSammaLjudVidForskjutning()
    {
        var pcm = Brus(Signal.Hz * 10, 3);
        var a = Fil(1, pcm);
        // b starts 2 s into a, and is a little quieter and noisier.
        var r = new Random(9);
        var sen = pcm.Skip(Signal.Hz * 2 * 2).ToArray();
        for (int i = 0; i < sen.Length; i += 2)
        {
            // Halving the amplitude is 20 · log10(0.5) ≈ −6 dB, which matches the −6 asserted for
            // Niva.
            short s = (short)(BitConverter.ToInt16(sen, i) * 0.5 + r.Next(-200, 200));
            sen[i] = (byte)s; sen[i + 1] = (byte)(s >> 8);
        }
        var b = Fil(2, sen);
        var c = Fil(3, Brus(Signal.Hz * 10, 4));
        var idx = new LjudIndex();
        idx.Lagg(a); idx.Lagg(c);
        var traff = idx.Fraga(b);
        var t = Assert.Single(traff);
        Assert.Same(a, t.Film);
        // f[i + Off] against g[i], f being the one asked about: b[i] is a[i + 86].
        Assert.InRange(t.Off, -Signal.Hz * 2 / 128 - 1, -Signal.Hz * 2 / 128 + 1);
        Assert.True(t.Ber < 0.3);
        Assert.Equal(-6, t.Niva, 0);
        // Sound flagged silent is neither indexed nor looked up, though it is a's own noise.
        var tyst = Fil(4, pcm);
        tyst.LjudTyst = true;
        idx.Lagg(tyst);
        // Adding the silent copy changes nothing for b, and asking with that copy finds nothing.
        Assert.Single(idx.Fraga(b));
        Assert.Empty(idx.Fraga(tyst));
    }
}

public class DokIndexTest
{
    static Film Dok(int id, string text) => new Film { Id = id, Typ = "dok", Skivor = Dokument.Skivor(Dokument.Ord(text)) };

    [Fact]
    public void DokIndexRaknarGemensammaSkivor()
    {
        // Words split at whitespace, and the shingles depend on where the word breaks fall.
        Assert.Equal(Dokument.Ord("ab c"), new List<string> { "ab", "c" });
        Assert.NotEqual(Dokument.Skivor(Dokument.Ord("ab c")), Dokument.Skivor(Dokument.Ord("a bc")));
        var a = Dok(1, Media.Text);
        // Upper case, changed whitespace and an extra leading word still leave every one of a's
        // shingles to be found.
        var b = Dok(2, "Förord. " + Media.Text.ToUpperInvariant().Replace(" ", "\n  "));
        var c = Dok(3, "Något helt annat om bilar och vägar.");
        var idx = new DokIndex();
        idx.Lagg(a); idx.Lagg(c);
        var (g, n) = Assert.Single(idx.Fraga(b));
        Assert.Same(a, g);
        Assert.Equal(a.Skivor.Length, n);
        // A film is not returned as a match for itself.
        Assert.DoesNotContain(idx.Fraga(a), x => x.Item1 == a);
        // The common values are 4 and 7.
        Assert.Equal(2, Dokument.Gemensamma(new ulong[] { 1, 4, 7 }, new ulong[] { 4, 5, 7 }));
    }
}

public class JsonTest
{
    [Fact]
    public void StrangarOchTalKodas()
    {
        // The \r is dropped, while the other control characters and U+2028 are escaped.
        Assert.Equal("\"a\\\"b\\\\c\\nd\\te\\u0001\\u2028\"", Json.S("a\"b\\c\r\nd\te\u0001\u2028"));
        Assert.Equal("null", Json.S(null));
        Assert.Equal("null", Json.N(double.NaN));
        // Numbers are rounded to three decimals.
        Assert.Equal("1.235", Json.N(1.23456));
        Assert.Equal("[1,2]", Json.Lista(new[] { "1", "2" }));
    }

    [Fact]
    public void FilOchParKodas()
    {
        var dok = new Film { Id = 3, Typ = "dok", Namn = "a.txt", Ord = 12, Tumme = new byte[] { 1 } };
        string j = Json.Film(dok, false);
        Assert.Contains("\"dok\":{\"ord\":12", j);
        Assert.Contains("\"video\":null", j);
        Assert.DoesNotContain("tumme", j);
        // Thumbnails are only included when asked for, as a base64 data URI of the bytes.
        Assert.Contains("\"tumme\":\"data:image/jpeg;base64,AQ==\"", Json.Film(dok, true));
        Assert.DoesNotContain("\"dok\"", Json.Film(new Film { Typ = "film" }, true));

        var p = new Par { A = 1, B = 2, Bild = 0.5 };
        // The fields left unset come out as −1 and false.
        Assert.Equal("{\"a\":1,\"b\":2,\"bild\":0.5,\"vy\":-1,\"identisk\":false}", Json.Par(p));
        Assert.False(p.Intressant(Motor.Golv));
        p.LjudSim = 0.8;
        // Bild 0.5 alone is not enough against Motor.Golv, but LjudSim 0.8 is.
        Assert.True(p.Intressant(Motor.Golv));
        Assert.Contains("\"ljud\":{\"sim\":0.8", Json.Par(p));
        // The key ignores the order of the two ids.
        Assert.Equal(Par.Nyckel(3, 7), Par.Nyckel(7, 3));
    }
}

public class ExeTest
{
    static readonly Assembly Exe = typeof(Motor).Assembly;

    [Fact]
    public void ExenBarOchPackarUppSinaResurser()
    {
        var namn = Exe.GetManifestResourceNames();
        Assert.Contains("web/app.html", namn);
        Assert.Contains("dll/x64/WebView2Loader.dll", namn);
        // Program.LaddaInbaddad loads a library from the exe's own resources.
        var ladda = Exe.GetType("Dubblettkoll.Program").GetMethod("LaddaInbaddad", BindingFlags.NonPublic | BindingFlags.Static);
        // The method is called as an AssemblyResolve handler would be, with a null sender; a name
        // that is not embedded gives null.
        var pdf = (Assembly)ladda.Invoke(null, new object[] { null, new ResolveEventArgs("UglyToad.PdfPig.Core, Version=0.1.16.0") });
        Assert.Equal("UglyToad.PdfPig.Core", pdf.GetName().Name);
        Assert.Null(ladda.Invoke(null, new object[] { null, new ResolveEventArgs("Finns.Inte") }));
        // Fonster.PackaUppFfmpeg unpacks an ffmpeg that runs.
        var fonster = FormatterServices.GetUninitializedObject(typeof(Fonster));
        string ff = (string)typeof(Fonster).GetMethod("PackaUppFfmpeg", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(fonster, null);
        var p = Process.Start(new ProcessStartInfo(ff, "-version") { UseShellExecute = false, RedirectStandardOutput = true });
        Assert.StartsWith("ffmpeg version", p.StandardOutput.ReadToEnd());
        p.WaitForExit();
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(ff), "LICENS.txt")));
    }

    [Fact]
    public void FelLoggasIProgrammetsMapp()
    {
        // The line is unique because the log may already hold earlier entries.
        string rad = "provfel " + Guid.NewGuid();
        Exe.GetType("Dubblettkoll.Fel").GetMethod("Logg").Invoke(null, new object[] { rad });
        Assert.Contains(rad, File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dubblettkoll", "fel.log")));
    }
}
