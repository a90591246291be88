/*
 * Runs the ffmpeg executable as a child process and reads its output. Kor starts it with both
 * streams redirected, gathers stderr text, hands stdout bytes to a callback, and has a timer kill
 * the process on cancellation or when neither stream has produced anything for tystSek seconds.
 * Rutor turns that byte callback into one that receives fixed-size frames. Undersok runs ffmpeg
 * with only an input file and parses the stderr report with regular expressions to fill a Film's
 * duration, bitrate and first video and audio stream fields.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;

namespace Dubblettkoll
{
    // Hur en ffmpeg-körning slutade.
    public enum Utfall { Klar, Startfel, Avbruten, Tyst, Stoppad }

    // --- ffmpeg-åtkomst ---
    public static class Ffmpeg
    {
        /// <summary>
        /// Read at each Kor call, so changing it affects only later runs.
        /// </summary>
        public static string Sokvag = "ffmpeg";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Q(string vag) { return "\"" + vag + "\""; }
        /// <summary>
        /// Up to three decimals with invariant culture, so 2.5 gives "2.5" rather than "2,5", and
        /// 1.23456 gives "1.235".
        /// </summary>
        public static string D(double x) { return x.ToString("0.###", Inv); }

        /// <summary>
        /// Called with the process right after it starts, before stderr reading begins; anything it
        /// throws is swallowed.
        /// </summary>
        public static Action<Process> NarStartad;

        /// <summary>
        /// Returns how the run ended, the exit code (-1 if it cannot be read) and the collected
        /// stderr text. A data callback returning false ends the run as Stoppad.
        /// </summary>
        public static (Utfall, int exitkod, string felslut) Kor(
            string arg, Func<byte[], int, bool> data,
            CancellationToken avbryt, int tystSek = 120)
        {
            var start = new ProcessStartInfo(Sokvag, arg);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.CreateNoWindow = true;
            start.StandardErrorEncoding = Encoding.UTF8;
            var fel = new StringBuilder();
            using (var p = new Process { StartInfo = start })
            {
                // Time of the last output on either stream; the stderr handler, the read loop and
                // the timer thread all touch it, hence Interlocked.
                long senast = DateTime.UtcNow.Ticks;
                p.ErrorDataReceived += (s, e) => {
                    if (e.Data == null) return;
                    // Lines are only appended while the length is under 16000, so the text can
                    // pass that limit by at most one line.
                    lock (fel) { if (fel.Length < 16000) fel.AppendLine(e.Data); }
                    Interlocked.Exchange(ref senast, DateTime.UtcNow.Ticks);
                };
                // On a start failure it returns at once with exit code -1 and the exception
                // message as the text.
                try { p.Start(); } catch (Exception e) { return (Utfall.Startfel, -1, "ffmpeg kunde inte startas: " + e.Message); }
                // Ffmpeg startas på låg prioritet.
                try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
                if (NarStartad != null) { try { NarStartad(p); } catch { } }
                // Reading stderr asynchronously keeps that pipe from filling up while stdout is
                // read synchronously below.
                p.BeginErrorReadLine();
                Utfall utfall = Utfall.Klar;
                // Ticks every 500 ms. Cancellation is checked before silence; with tystSek 120,
                // the process is killed once more than 120 s pass with no stderr line and no
                // stdout chunk.
                using (new Timer(call => {
                    try {
                        if (p.HasExited) return;
                        if (avbryt.IsCancellationRequested) { utfall = Utfall.Avbruten; p.Kill(); }
                        else if (DateTime.UtcNow.Ticks - Interlocked.Read(ref senast)
                                 > TimeSpan.FromSeconds(tystSek).Ticks) { utfall = Utfall.Tyst; p.Kill(); }
                    } catch { }
                }, null, 500, 500))
                {
                    Stream outS = p.StandardOutput.BaseStream;
                    byte[] buf = new byte[65536]; int n;
                    try {
                        while ((n = outS.Read(buf, 0, buf.Length)) > 0) {
                            Interlocked.Exchange(ref senast, DateTime.UtcNow.Ticks);
                            // Stoppad is only recorded if the timer has not already set Avbruten
                            // or Tyst.
                            if (data != null && !data(buf, n)) { if (utfall == Utfall.Klar) utfall = Utfall.Stoppad; try { p.Kill(); } catch { } break; }
                        }
                    } catch (IOException) { } catch (ObjectDisposedException) { }
                    // The untimed WaitForExit also waits for asynchronous stderr to drain, so the
                    // text returned under the lock is complete.
                    try { p.WaitForExit(); } catch { }
                }
                int exit = -1; try { exit = p.ExitCode; } catch { }
                lock (fel) { return (utfall, exit, fel.ToString()); }
            }
        }

        /// <summary>
        /// Reuses one frame array and delivers only full frames. For example, with storlek 6 and
        /// chunks of 4 and 5 bytes, the second chunk completes a frame and 3 bytes wait for the
        /// next chunk. A trailing partial frame is never delivered, and the callback must copy fram
        /// if it keeps it.
        /// </summary>
        public static Func<byte[], int, bool> Rutor(int storlek, Func<byte[], bool> ruta)
        {
            byte[] fram = new byte[storlek];
            int fyllt = 0;
            return (buf, n) => {
                int i = 0;
                while (i < n) {
                    int k = Math.Min(storlek - fyllt, n - i);
                    Buffer.BlockCopy(buf, i, fram, fyllt, k);
                    fyllt += k; i += k;
                    if (fyllt == storlek) {
                        fyllt = 0;
                        if (!ruta(fram)) return false;
                    }
                }
                return true;
            };
        }

        public static void Undersok(Film f, CancellationToken avbryt)
        {
            // With no output given, ffmpeg still prints the input report to stderr. The exit code
            // is ignored, and only Startfel stops parsing.
            var (utfall, _, text) = Kor("-hide_banner -nostdin -i " + Q(f.Vag), null, avbryt, 60);
            if (utfall == Utfall.Startfel) { f.Fel = text; return; }
            var md = Regex.Match(text, @"Duration: (\d+):(\d+):(\d+(?:\.\d+)?)");
            // "Duration: 01:02:03.50" gives 3600 + 120 + 3.5 = 3723.5 seconds.
            if (md.Success) f.Langd = int.Parse(md.Groups[1].Value) * 3600 + int.Parse(md.Groups[2].Value) * 60 + double.Parse(md.Groups[3].Value, Inv);
            var mb = Regex.Match(text, @"bitrate: (\d+) kb/s");
            if (mb.Success) f.Kbps = int.Parse(mb.Groups[1].Value);
            // Heif och andra filer med lagringsrutnät: -i listar
            // bildrutnätet som video. Bildens, inte rutnätets storlek.
            var mt = Regex.Match(text, @"Stream group #\d+:(\d+)[^:]*: Tile Grid: ([^\r\n]+)");
            // Setting HarVideo here makes the stream loop below skip video streams, so the grid's
            // size and codec are kept. Rutnat becomes, for example, "0:g:0".
            if (mt.Success) {
                string d = mt.Groups[2].Value;
                f.HarVideo = true; f.Rutnat = "0:g:" + mt.Groups[1].Value;
                f.VKodek = Regex.Match(d, @"^([\w-]+)").Groups[1].Value;
                var md2 = Regex.Match(d, @"\b(\d{2,5})x(\d{2,5})\b");
                if (md2.Success) { f.Bredd = int.Parse(md2.Groups[1].Value); f.Hojd = int.Parse(md2.Groups[2].Value); }
            }
            foreach (Match m in Regex.Matches(text, @"Stream #\d+:\d+[^:]*: (Video|Audio): ([^\r\n]+)"))
            {
                string d = m.Groups[2].Value;
                string kodek = Regex.Match(d, @"^([\w-]+)").Groups[1].Value;
                if (m.Groups[1].Value == "Video" && !f.HarVideo)
                {
                    // Attached pictures such as cover art are skipped, so a later real video
                    // stream can still be taken.
                    if (!d.Contains("attached pic"))
                    {
                        f.HarVideo = true; f.VKodek = kodek;
                        var mm = Regex.Match(d, @"\b(\d{2,5})x(\d{2,5})\b");
                        if (mm.Success) { f.Bredd = int.Parse(mm.Groups[1].Value); f.Hojd = int.Parse(mm.Groups[2].Value); }
                        var mf = Regex.Match(d, @"([\d.]+) fps");
                        if (mf.Success) f.Fps = double.Parse(mf.Groups[1].Value, Inv);
                        var mdar = Regex.Match(d, @"DAR (\d+):(\d+)");
                        // "DAR 16:9" gives about 1.778; Math.Max keeps a zero denominator from
                        // dividing by zero.
                        if (mdar.Success) f.Dar = double.Parse(mdar.Groups[1].Value, Inv) / Math.Max(1, double.Parse(mdar.Groups[2].Value, Inv));
                    }
                }
                else if (m.Groups[1].Value == "Audio" && !f.HarLjud)
                {
                    f.HarLjud = true; f.AKodek = kodek;
                    var mh = Regex.Match(d, @"(\d+) Hz"); if (mh.Success) f.Hz = int.Parse(mh.Groups[1].Value);
                    // Takes the channel layout token after the sample rate, such as "stereo" or
                    // "5.1(side)".
                    var mch = Regex.Match(d, @"Hz, ([\w.()]+)"); if (mch.Success) f.Kanaler = mch.Groups[1].Value;
                }
            }
            if (!f.HarVideo && !f.HarLjud)
            {
                // Uses the last non-blank line that is not build information as the reason in the
                // error.
                var rader = text.Split('\n');
                var sista = "";
                foreach (var rad in rader)
                    if (rad.Trim().Length > 0 && !rad.TrimStart().StartsWith("built with") && !rad.Contains("configuration:")) sista = rad.Trim();
                f.Fel = "Kunde inte läsas som film" + (sista.Length > 0 ? ": " + sista : "");
            }
        }
    }

    // --- en indexerad film ---
    public class Film
    {
        public int Id;
        public string Typ = "film";
        public string Vag, Rel, Namn;
        public long Storlek;
        public DateTime Andrad;
        public string Fel;
        public double Langd; public int Kbps;
        public bool HarVideo, HarLjud;
        public string VKodek, AKodek, Kanaler;
        public int Bredd, Hojd, Hz;
        public string Rutnat;           // Strömgrupp för ffmpeg, exempelvis 0:g:0
        public double Fps, Dar;
        public int Fas, CX, CY, CW = 128, CH = 128;
        public bool RefManuell, RefEnfargad;
        public float[] Ref32;
        public double AutoRef = -1, RefTid = -1;
        public byte[] Tumme;
        public int N; public sbyte[] Seq, Dif; public float[] RorTot;
        public bool[] Mask; public int Period; public double PeriodStyrka;
        public bool[] Enf;
        public readonly Dictionary<int, float[]> Rest = new Dictionary<int, float[]>();
        public float[][] Signatur;
        public uint[] Fp; public float[] FpDb; public bool LjudTyst;
        public string Sha, DjupFel, Forhand;
        // Dokument
        public int Ord, Sidor; public string SidEnhet;
        public ulong[] Skivor;
        public string TextFel;
        /// <summary>
        /// Falls back to N when no positive duration was parsed.
        /// </summary>
        public double LangdSek { get { return Langd > 0 ? Langd : N; } }
    }
}
