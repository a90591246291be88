/*
 * Shared test helpers: a unique temp folder, ffmpeg runs that generate a test-pattern video or
 * pink noise, writers for zip packages and minimal docx files, and Skanna, which starts a Motor
 * scan and blocks until it reports Fardig.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Dubblettkoll;

namespace Dubblettkoll.Tests;

/// <summary>Makes media with ffmpeg's lavfi sources and documents, and runs Motor as Fonster does.</summary>
public static class Media
{
    public const string Text = "Det var en gång en liten katt som bodde i ett gammalt hus vid sjön. " +
        "Varje morgon gick katten ner till bryggan och tittade på fiskarna som simmade förbi i det klara vattnet. " +
        "En dag kom en stor fågel flygande över sjön och landade på bryggans ände alldeles bredvid katten.";

    public static string NyMapp()
    {
        // The folder is named by a GUID under the temp path, so that tests running in parallel do
        // not collide.
        string m = Path.Combine(Path.GetTempPath(), "dubbtest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(m);
        return m;
    }

    public static void Ffmpeg(string arg)
    {
        var p = Process.Start(new ProcessStartInfo("ffmpeg", "-hide_banner -v error -y " + arg) { UseShellExecute = false, RedirectStandardError = true });
        // Standard error is read to the end before WaitForExit, so a full pipe cannot stall
        // ffmpeg; a non-zero exit throws with that output.
        string fel = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new Exception("ffmpeg " + arg + ": " + fel);
    }

    /// <summary>
    /// The default extra arguments encode H.264 in yuv420p, and the source runs at 25 frames a
    /// second.
    /// </summary>
    public static void Film(string vag, int sek, string storlek = "320x240", string extra = "-c:v libx264 -pix_fmt yuv420p")
        => Ffmpeg("-f lavfi -i testsrc2=size=" + storlek + ":rate=25:duration=" + sek + " " + extra + " \"" + vag + "\"");

    /// <summary>
    /// The fixed seed gives the same noise on every run.
    /// </summary>
    public static void Ljud(string vag, int sek)
        => Ffmpeg("-f lavfi -i \"anoisesrc=color=pink:seed=7:duration=" + sek + ":sample_rate=22050\" -af \"volume=0.5\" \"" + vag + "\"");

    /// <summary>A zip package with the given entries, as Office and OpenDocument files are.</summary>
    public static void Zip(string vag, params (string Namn, string Innehall)[] poster)
    {
        // UTF8Encoding(false) writes no byte order mark.
        using (var z = ZipFile.Open(vag, ZipArchiveMode.Create))
            foreach (var (namn, innehall) in poster)
                using (var w = new StreamWriter(z.CreateEntry(namn).Open(), new UTF8Encoding(false))) w.Write(innehall);
    }

    public static void Docx(string vag, string text) => Zip(vag,
        ("word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>" +
            text + "</w:t></w:r></w:p></w:body></w:document>"),
        ("docProps/app.xml", "<Properties><Pages>1</Pages></Properties>"));

    /// <summary>Runs a scan the way Fonster joins Motor: settings and events, Starta, wait for Fardig.</summary>
    public static Motor Skanna(string mapp, Action<Motor> innan = null)
    {
        var mo = new Motor();
        var klar = new ManualResetEventSlim();
        // The handlers are attached before Starta, so a quick Fardig cannot be missed; Logg output
        // goes to the console.
        mo.Logg += t => Console.WriteLine(t);
        mo.Fardig += () => klar.Set();
        innan?.Invoke(mo);
        mo.Starta(mapp);
        // After five minutes without Fardig, the test fails with a TimeoutException.
        if (!klar.Wait(TimeSpan.FromMinutes(5))) throw new TimeoutException("Skanningen blev inte klar");
        return mo;
    }
}
