/*
 * Tests a folder scan end to end. Skannad builds a folder of generated media: a film, a byte copy
 * of it, a scaled re-encode, one frame taken near 9.4 s, a wav with an mp3 made from it, and the
 * same text as .txt and .docx. It scans that folder once, and xUnit shares the instance across
 * SkanningTest's facts through IClassFixture. Those facts read pair results, change reference
 * times on the shared Motor and fetch a frame. StoppTest scans a folder of its own, with document
 * types turned off, and stops at the first "bild" step.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Dubblettkoll.Tests;

/// <summary>One scan of a folder made at test time, shared by the jobs that need a scanned folder.</summary>
public class Skannad
{
    public readonly string Mapp = Media.NyMapp();
    public readonly Motor Motor;

    public Skannad()
    {
        // V wraps a path in quotes so each ffmpeg argument string stays whole if the folder path
        // contains spaces.
        string V(string namn) => "\"" + Path.Combine(Mapp, namn) + "\"";
        Media.Film(Path.Combine(Mapp, "film.mp4"), 16);
        File.Copy(Path.Combine(Mapp, "film.mp4"), Path.Combine(Mapp, "kopia.mp4"));
        // omkodad.avi is film.mp4 scaled to 176x132 and re-encoded as mpeg4, so its bytes differ
        // but the picture stays close; the first fact expects it non-identical yet at least 0.70
        // similar.
        Media.Ffmpeg("-i " + V("film.mp4") + " -vf scale=176:132 -c:v mpeg4 -q:v 5 " + V("omkodad.avi"));
        // -ss placed before -i seeks to 9.4 s and keeps one frame, which is why IFilmTid is
        // expected between 8.5 and 10.5.
        Media.Ffmpeg("-ss 9.4 -i " + V("film.mp4") + " -frames:v 1 " + V("stillbild.png"));
        Media.Ljud(Path.Combine(Mapp, "ljud.wav"), 12);
        Media.Ffmpeg("-i " + V("ljud.wav") + " -b:a 128k " + V("ljud.mp3"));
        File.WriteAllText(Path.Combine(Mapp, "text.txt"), Media.Text);
        Media.Docx(Path.Combine(Mapp, "text.docx"), Media.Text);
        Motor = Media.Skanna(Mapp);
    }

    /// <summary>
    /// Single throws if no film, or more than one, has this name.
    /// </summary>
    public Film Fil(string namn) => Motor.Filmer.Single(f => f.Namn == namn);
    public Par Par(string a, string b) =>
        Motor.AllaPar().Single(p => Dubblettkoll.Par.Nyckel(p.A, p.B) == Dubblettkoll.Par.Nyckel(Fil(a).Id, Fil(b).Id));
}

public class SkanningTest : IClassFixture<Skannad>
{
    readonly Skannad s;
    public SkanningTest(Skannad s) { this.s = s; }

    [Fact]
    public void SkanningenHittarDubbletterna()
    {
        Assert.True(s.Motor.Klar);
        Assert.All(s.Motor.Filmer, f => Assert.Null(f.Fel));
        Assert.True(s.Par("film.mp4", "kopia.mp4").Identisk);
        var om = s.Par("film.mp4", "omkodad.avi");
        Assert.False(om.Identisk);
        // Either Bild or Vy may carry the similarity; only the larger of the two has to reach
        // 0.70.
        Assert.True(Math.Max(om.Bild, om.Vy) >= 0.70);
        Assert.Equal("hel", om.Insp);
        var ljud = s.Par("ljud.mp3", "ljud.wav");
        Assert.True(ljud.LjudSim > 0.5);
        Assert.InRange(ljud.LjudOverlapp, 10, 12.5);
        Assert.True(s.Par("text.docx", "text.txt").TextSim > 0.9);
        var still = s.Par("film.mp4", "stillbild.png");
        Assert.True(still.IFilm >= 0.70);
        Assert.InRange(still.IFilmTid, 8.5, 10.5);
        Assert.True(still.IFilmUnik);
    }

    [Fact]
    public void ReferenstidSattsOchAterstalls()
    {
        var f = s.Fil("omkodad.avi");
        s.Motor.SattRef(f.Id, 5);
        Assert.Equal(5, f.RefTid);
        Assert.True(f.RefManuell);
        // Passing null clears the manual time, so RefTid falls back to AutoRef.
        s.Motor.SattRef(f.Id, null);
        Assert.False(f.RefManuell);
        Assert.Equal(f.AutoRef, f.RefTid);
        s.Motor.SattRefAlla("sek", 3);
        Assert.All(s.Motor.Filmer.Where(x => x.Typ == "film"), x => Assert.Equal(3, x.RefTid));
        Assert.NotNull(f.Tumme);
        // A still image takes no reference time.
        s.Motor.SattRef(s.Fil("stillbild.png").Id, 2);
        Assert.False(s.Fil("stillbild.png").RefManuell);
    }

    [Fact]
    public void BildGerEnJpeg()
    {
        var b = s.Motor.Bild(s.Fil("film.mp4").Id, 4.5, 320, 180);
        // FF D8 is the JPEG start-of-image marker, and FF begins the marker that follows it.
        Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, b.Take(3));
        Assert.Null(s.Motor.Bild(s.Fil("text.txt").Id, 0, 320, 180));
    }
}

public class StoppTest
{
    [Fact]
    public void StoppaAvslutarSkanningenOchAvslagnaTyperListasInte()
    {
        string mapp = Media.NyMapp();
        Media.Film(Path.Combine(mapp, "lang.mp4"), 180, "640x480");
        File.WriteAllText(Path.Combine(mapp, "text.txt"), Media.Text);
        bool stoppad = false;
        var mo = Media.Skanna(mapp, m =>
        {
            m.Inst.Dokument = false;
            // The handler calls Stoppa from inside the progress callback the first time a step
            // named "bild" is reported.
            m.Arbete += (f, steg, andel) => { if (steg == "bild") { stoppad = true; m.Stoppa(); } };
        });
        Assert.True(stoppad);
        Assert.False(mo.Klar);
        // With Dokument off, text.txt is not listed, so only the film remains.
        Assert.Equal(new[] { "lang.mp4" }, mo.Filmer.Select(f => f.Namn));
        // A Fas below 2 shows the film stopped before a later phase.
        Assert.True(mo.Filmer[0].Fas < 2);
    }
}
