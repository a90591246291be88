/*
 * Analyses a media or document file into a Film record in two phases, running ffmpeg through
 * Ffmpeg.Kor and reading its raw output frame by frame. Fas1, FasBild and FasDok check the file
 * and fill in what each kind allows, then set Fas to 1: probe data, a crop rectangle, a 32×32
 * reference frame and a JPEG thumbnail for video and images, and text statistics for documents.
 * Fas2 does nothing further when phase 1 left an error. Otherwise it decodes the video at one
 * frame per second into quantized 16×16 panels and frame differences, derives signatures, a cell
 * mask and a repeat period from them, and turns the audio into a fingerprint. The crop rectangle
 * that Kanter stores is read again by Ref32Av, RutorKring and Fas2, so phase 1 comes first. Fas1,
 * FasBild and Fas2 return without setting Fas when a decode reports Utfall.Avbruten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Dubblettkoll
{
    public static class Analys
    {
        /// <summary>
        /// Side of the square grey frame that every decode is scaled to; R is the byte size of one
        /// such frame (128 × 128 = 16384) and is passed to Ffmpeg.Rutor with each frame callback.
        /// </summary>
        const int G = 128;
        const int R = G * G;

        /// <summary>
        /// Treats a frame as single-coloured when the brightness variance over every third pixel is
        /// below 36, a standard deviation under 6 grey levels; the variance is computed as mean of
        /// squares minus squared mean.
        /// </summary>
        static bool Enfargad(byte[] ram)
        {
            long s = 0, s2 = 0;
            for (int p = 0; p < R; p += 3) { s += ram[p]; s2 += ram[p] * ram[p]; }
            // Indices 0, 3, …, 16383 give exactly 5462 samples, so this count must change if G or
            // the stride does.
            const int n = 5462;
            double m = (double)s / n;
            return (double)s2 / n - m * m < 36.0;
        }

        /// <summary>
        /// Finds dark borders to crop. For each row and column it keeps the highest mean brightness
        /// seen in any frame, so a line counts as border only if its mean is below 22 in every
        /// frame. The rectangle is first reset to the full 128×128, which is also the result for an
        /// empty list.
        /// </summary>
        static void Kanter(Film f, List<byte[]> rutor)
        {
            f.CX = 0; f.CY = 0; f.CW = G; f.CH = G;
            if (rutor.Count == 0) return;
            var rmax = new double[G]; var kmax = new double[G];
            foreach (var ruta in rutor)
            {
                for (int rad = 0; rad < G; rad++)
                {
                    double s = 0;
                    for (int kol = 0; kol < G; kol++) s += ruta[rad * G + kol];
                    rmax[rad] = Math.Max(rmax[rad], s / G);
                }
                for (int kol = 0; kol < G; kol++)
                {
                    double s = 0;
                    for (int rad = 0; rad < G; rad++) s += ruta[rad * G + kol];
                    kmax[kol] = Math.Max(kmax[kol], s / G);
                }
            }
            const double troskel = 22;
            // Each edge moves inward while its line stays dark: top and left stop at index 52 at
            // most, bottom and right at 76 at least. Example: rows 0–9 dark in all frames and a
            // bright last row give t = 10 and b = 127, so CY = 10 and CH = 118.
            int t = 0, b = G - 1, v = 0, h = G - 1;
            while (t < G * 0.4 && rmax[t] < troskel) t++;
            while (b > G * 0.6 && rmax[b] < troskel) b--;
            while (v < G * 0.4 && kmax[v] < troskel) v++;
            while (h > G * 0.6 && kmax[h] < troskel) h--;
            // A border thinner than 3 lines is dropped and that side goes back to the frame edge.
            if (t < 3) t = 0;
            if (G - 1 - b < 3) b = G - 1;
            if (v < 3) v = 0;
            if (G - 1 - h < 3) h = G - 1;
            f.CX = v; f.CY = t; f.CW = h - v + 1; f.CH = b - t + 1;
        }

        /// <summary>
        /// Scales the cropped area of a 128×128 frame down to 32×32 with Signal.Skala and
        /// normalizes it in place; this is the vector stored in Ref32 and the per-frame vector that
        /// RutorKring returns.
        /// </summary>
        public static float[] Ref32Av(Film f, byte[] ram)
        {
            var s = Signal.Skala(ram, G, f.CX, f.CY, f.CW, f.CH, 32);
            Signal.Normalisera(s);
            return s;
        }

        /// <summary>
        /// Shared ffmpeg arguments: first video stream, one frame per second, area-scaled to
        /// 128×128 grey, raw bytes to stdout. The extra text lands before -i, so a -ss there seeks
        /// the input. Callers edit the result with Replace, which relies on the " -map " and
        /// "fps=1," substrings staying in it.
        /// </summary>
        static string Avkoda(string vag, string extra)
        {
            return "-hide_banner -nostdin -v error -threads 2 -skip_loop_filter all " + extra +
                   " -i " + Ffmpeg.Q(vag) + " -map 0:v:0 -an -sn -dn -vf fps=1,scale=" + G + ":" + G +
                   ":flags=area,format=gray -f rawvideo pipe:1";
        }
        /// <summary>
        /// Phase 1 for video. Each early failure writes a message to Fel and still sets Fas to 1.
        /// </summary>
        public static void Fas1(Film f, Installning inst, CancellationToken avbryt)
        {
            try
            {
                var fi = new FileInfo(f.Vag);
                f.Storlek = fi.Length;
                f.Andrad = fi.LastWriteTime;
            }
            catch (Exception e) { f.Fel = "Kunde inte läsa filen: " + e.Message; f.Fas = 1; return; }
            if (f.Storlek == 0) { f.Fel = "Filen är tom (0 byte)"; f.Fas = 1; return; }

            Ffmpeg.Undersok(f, avbryt);
            if (f.Fel != null || !f.HarVideo) { f.Fas = 1; return; }

            // rutor holds the frames up to and including the first non-uniform one, and ejEnf
            // holds up to 8 non-uniform frames. forsta counts decoded frames, which at one frame
            // per second is also seconds, so auto ends up as the second of the first non-uniform
            // frame.
            var rutor = new List<byte[]>(); var ejEnf = new List<byte[]>();
            int auto = -1, forsta = 0;
            // The Replace puts -t 240 after the input path, which limits the decoded span to 240
            // seconds.
            var rc = Ffmpeg.Kor(Avkoda(f.Vag, "").Replace(" -map ", " -t 240 -map "), Ffmpeg.Rutor(R, r =>
            {
                // Each frame is cloned because the lists keep it after the callback returns.
                var k = (byte[])r.Clone();
                bool enf = Enfargad(k);
                if (!enf) { ejEnf.Add(k); if (auto < 0) auto = forsta; }
                if (auto < 0 || forsta == auto) rutor.Add(k);
                forsta++;
                // Returning false stops the decode once a non-uniform frame has been seen and 8
                // are collected. Example: frames 0–2 uniform and later ones not gives auto = 3 and
                // rutor = frames 0–3, and decoding stops after frame 10.
                return auto < 0 || ejEnf.Count < 8;
            }), avbryt, 60);
            if (rc.Item1 == Utfall.Avbruten) return;
            // forsta is 0 only if no frame arrived at all; Sista appends the last line of
            // rc.Item3.
            if (forsta == 0) { f.Fel = "Inga bildrutor gick att avkoda" + Sista(rc.Item3); f.Fas = 1; return; }

            // The crop is measured on non-uniform frames only; with none, Kanter keeps the full
            // frame.
            Kanter(f, ejEnf);
            f.AutoRef = auto >= 0 ? auto : 0;
            f.RefEnfargad = auto < 0;
            // When the span held no non-uniform frame, the first decoded frame is the reference
            // and AutoRef is 0.
            var refRam = auto >= 0 ? ejEnf[0] : rutor[0];

            var forvald = RefTidFor(f, inst);
            // The already decoded frame is reused only when the configured time equals the
            // automatic one; a manual RefTid always goes through SattRef, and if that seek yields
            // no frame, RefTid and Ref32 keep their previous values.
            if (!f.RefManuell && Math.Abs(forvald - f.AutoRef) < 0.01)
            {
                f.RefTid = f.AutoRef; f.Ref32 = Ref32Av(f, refRam);
            }
            else { SattRef(f, f.RefManuell ? f.RefTid : forvald, avbryt); }

            // This must follow the reference step because SattRef may have just changed RefTid.
            f.Tumme = Tumme(f.Vag, f.RefTid, 320, 180, avbryt);
            f.Fas = 1;
        }

        /// <summary>
        /// "sek" takes RefVarde as seconds, "procent" takes it as a share of the length, and any
        /// other mode returns AutoRef (0 if negative) without clamping. The first two are capped at
        /// floor(length − 0.5) and rounded. Example: length 20 s with sek 30 gives min(30, 19) =
        /// 19; length 10.3 s at 100% gives 9.
        /// </summary>
        public static double RefTidFor(Film f, Installning inst)
        {
            var l = f.LangdSek;
            double v;
            if (inst.RefLage == "sek") v = inst.RefVarde;
            else if (inst.RefLage == "procent") v = l > 0 ? l * inst.RefVarde / 100.0 : 0;
            else { if (f.AutoRef < 0) return 0; return f.AutoRef; }
            if (l > 0) v = Math.Min(v, Math.Max(0, Math.Floor(l - 0.5)));
            return Math.Max(0, Math.Round(v));
        }

        /// <summary>
        /// With fps=1 removed, the first frame ffmpeg yields after the seek is copied and the
        /// callback stops the decode; if no frame arrives, the Film is left unchanged.
        /// </summary>
        public static void SattRef(Film f, double t, CancellationToken avbryt)
        {
            byte[] ram = null;
            Ffmpeg.Kor(Avkoda(f.Vag, "-ss " + Ffmpeg.D(t)).Replace("fps=1,", ""), Ffmpeg.Rutor(R, r => { ram = (byte[])r.Clone(); return false; }), avbryt, 60);
            if (ram == null) return;
            f.RefTid = t;
            f.RefEnfargad = Enfargad(ram);
            f.Ref32 = Ref32Av(f, ram);
        }

        /// <summary>
        /// Encodes one frame as a JPEG that fits inside w×h with its aspect kept; scale=iw*sar:ih
        /// first turns non-square pixels square. With rutnat the frame comes from the
        /// filter_complex input label it names, and with bild no seek or stream map is added.
        /// Returns null when ffmpeg wrote nothing.
        /// </summary>
        public static byte[] Tumme(string vag, double t, int w, int h, CancellationToken avbryt, bool bild = false, string rutnat = null)
        {
            var ms = new MemoryStream();
            if (rutnat != null)
            {
                Ffmpeg.Kor("-hide_banner -nostdin -v error -i " + Ffmpeg.Q(vag) +
                    " -filter_complex \"[" + rutnat + "]scale=iw*sar:ih,scale=" + w + ":" + h +
                    ":force_original_aspect_ratio=decrease[u]\" -map \"[u]\" -frames:v 1 -pix_fmt yuvj420p -q:v 4" +
                    " -c:v mjpeg -f image2pipe pipe:1",
                    (b, n) => { ms.Write(b, 0, n); return true; }, avbryt, 60);
                return ms.Length > 0 ? ms.ToArray() : null;
            }
            Ffmpeg.Kor("-hide_banner -nostdin -v error" + (bild ? "" : " -ss " + Ffmpeg.D(t)) + " -i " + Ffmpeg.Q(vag) + (bild ? "" : " -map 0:v:0") + " -an -sn -dn" +
                " -frames:v 1 -vf \"scale=iw*sar:ih,scale=" + w + ":" + h + ":force_original_aspect_ratio=decrease\"" +
                " -pix_fmt yuvj420p -q:v 4 -c:v mjpeg -f image2pipe pipe:1",
                (b, n) => { ms.Write(b, 0, n); return true; }, avbryt, 60);
            return ms.Length > 0 ? ms.ToArray() : null;
        }

        /// <summary>
        /// Averages each 2×2 block of a 32×32 vector into 16×16, renormalizes, and quantizes at 32
        /// steps per unit clamped to ±127: 1.5 becomes 48 and 4.2 becomes 127. Fas2 builds its Seq
        /// panels with the same arithmetic.
        /// </summary>
        public static sbyte[] Prov16(float[] r32)
        {
            var s = new float[256];
            for (int r = 0; r < 16; r++)
                for (int k = 0; k < 16; k++)
                    s[r * 16 + k] = (r32[(2 * r) * 32 + 2 * k] + r32[(2 * r) * 32 + 2 * k + 1] +
                                     r32[(2 * r + 1) * 32 + 2 * k] + r32[(2 * r + 1) * 32 + 2 * k + 1]) / 4f;
            Signal.Normalisera(s);
            var ut = new sbyte[256];
            for (int v = 0; v < 256; v++) ut[v] = (sbyte)Math.Max(-127, Math.Min(127, Math.Round(s[v] * 32f)));
            return ut;
        }

        /// <summary>
        /// Length in seconds of one audio fingerprint entry; here it estimates the length when
        /// there is no video.
        /// </summary>
        public const double AvtryckSek = 0.023222060957910014;
        /// <summary>
        /// Decodes about 2.2 seconds from one second before t at the file's own frame rate and
        /// returns a cropped 32×32 vector per frame, at most 150. Times are computed as s + index /
        /// fps, with 25 assumed when Fps is 0.
        /// </summary>
        public static List<(double T, float[] R16)> RutorKring(Film f, double t, CancellationToken avbryt)
        {
            double s = Math.Max(0, t - 1); // från en sekund före t
            double fps = f.Fps > 0 ? f.Fps : 25;
            var ut = new List<(double T, float[] R16)>();
            Ffmpeg.Kor("-hide_banner -nostdin -v error -threads 2 -ss " + Ffmpeg.D(s) + " -i " + Ffmpeg.Q(f.Vag) +
                      " -t 2.2 -map 0:v:0 -an -sn -dn -vf scale=" + G + ":" + G + ":flags=area,format=gray -f rawvideo pipe:1",
                      Ffmpeg.Rutor(R, r => { ut.Add((s + ut.Count / fps, Ref32Av(f, r))); return ut.Count < 150; }), avbryt, 60);
            return ut;
        }

        /// <summary>
        /// Same file check as the start of Fas1, but it reports failure as false and leaves Fas to
        /// the caller.
        /// </summary>
        static bool Stat(Film f)
        {
            try
            {
                var fi = new FileInfo(f.Vag);
                f.Storlek = fi.Length;
                f.Andrad = fi.LastWriteTime;
            }
            catch (Exception e) { f.Fel = "Kunde inte läsa filen: " + e.Message; return false; }
            if (f.Storlek == 0) { f.Fel = "Filen är tom (0 byte)"; return false; }
            return true;
        }

        /// <summary>
        /// Phase 1 for still images: one 128×128 grey frame serves for the crop, the reference and
        /// the thumbnail, all at time 0.
        /// </summary>
        public static void FasBild(Film f, CancellationToken avbryt)
        {
            if (!Stat(f)) { f.Fas = 1; return; }
            Ffmpeg.Undersok(f, avbryt);
            // Duration, audio and frame rate are cleared after the probe, whatever it reported.
            f.Langd = 0; f.HarLjud = false; f.Fps = 0;
            if (f.Fel != null) { f.Fel = f.Fel.Replace("som film", "som bild"); f.Fas = 1; return; }
            byte[] ram = null;
            var h = "scale=" + G + ":" + G + ":flags=area,format=gray";
            // With Rutnat set, the frame is taken from the filter_complex label it names.
            var rc = Ffmpeg.Kor("-hide_banner -nostdin -v error -i " + Ffmpeg.Q(f.Vag) +
                                 (f.Rutnat != null ? " -filter_complex \"[" + f.Rutnat + "]" + h + "[u]\" -map \"[u]\"" : " -an -sn -dn -vf " + h) +
                                 " -frames:v 1 -f rawvideo pipe:1",
                                 Ffmpeg.Rutor(R, r => { ram = (byte[])r.Clone(); return false; }), avbryt, 60);
            if (rc.Item1 == Utfall.Avbruten) return;
            if (ram == null) { f.Fel = "Bilden gick inte att avkoda (skadad fil eller ett bildformat som inte stöds)"; f.Fas = 1; return; }
            Kanter(f, new List<byte[]> { ram });
            f.AutoRef = 0; f.RefTid = 0;
            f.RefEnfargad = Enfargad(ram);
            f.Ref32 = Ref32Av(f, ram);
            f.Tumme = Tumme(f.Vag, 0, 320, 180, avbryt, true, f.Rutnat);
            f.Fas = 1;
        }

        /// <summary>
        /// Phase 1 for documents, with no decoding. Fas becomes 1 even when Las returns no text.
        /// Skivor is computed only when medText is true.
        /// </summary>
        public static void FasDok(Film f, bool medText, CancellationToken avbryt)
        {
            if (!Stat(f)) { f.Fas = 1; return; }
            f.HarVideo = false; f.HarLjud = false;
            var (text, sidor, enhet, fel) = Dokument.Las(f.Vag, avbryt);
            f.Sidor = sidor; f.SidEnhet = enhet; f.TextFel = fel;
            if (text != null)
            {
                f.Forhand = Dokument.Forhand(text, 700);
                var ord = Dokument.Ord(text);
                f.Ord = ord.Count;
                if (medText) f.Skivor = Dokument.Skivor(ord);
                // An empty word list is reported only if Las gave no error of its own.
                if (ord.Count == 0 && f.TextFel == null) f.TextFel = "Dokumentet innehåller ingen text";
            }
            f.Fas = 1;
        }

        /// <summary>
        /// Returns ": " plus the last line of the trimmed error text, or an empty string if there
        /// is none; for example, "warn" and "bad header" on two lines give ": bad header".
        /// </summary>
        static string Sista(string fel)
        {
            if (string.IsNullOrWhiteSpace(fel)) return "";
            var rader = fel.Trim().Split('\n');
            return ": " + rader[rader.Length - 1].Trim();
        }

        /// <summary>Fas 2: avtrycken. steg(del, andel) rapporterar förloppet.</summary>
        public static void Fas2(Film f, Action<string, double> steg, CancellationToken avbryt, bool medBild = true, bool medLjud = true)
        {
            // A phase 1 error skips both passes but still marks phase 2 as reached.
            if (f.Fel != null) { f.Fas = 2; return; }

            if (f.HarVideo && medBild)
            {
                steg?.Invoke("bild", 0);
                var seq = new List<sbyte>();
                var dif = new List<sbyte>();
                var tot = new List<float>();
                var enf = new List<bool>();
                float[] forra = null;
                int n = 0;
                // Decodes the whole video at one frame per second, so n counts seconds. Each frame
                // adds 256 values to Seq and Dif and one value to each of RorTot and Enf.
                var rc = Ffmpeg.Kor(Avkoda(f.Vag, ""), Ffmpeg.Rutor(R, r =>
                {
                    var ram = Signal.Skala(r, G, f.CX, f.CY, f.CW, f.CH, 32);
                    double std = Signal.Normalisera(ram);
                    // The spread returned by Normalisera decides the uniform flag; later steps
                    // skip flagged frames.
                    enf.Add(std < 4);
                    var panel = new float[256];
                    for (int rad = 0; rad < 16; rad++)
                        for (int k = 0; k < 16; k++)
                            panel[rad * 16 + k] = (ram[(2 * rad) * 32 + 2 * k] + ram[(2 * rad) * 32 + 2 * k + 1] +
                                                   ram[(2 * rad + 1) * 32 + 2 * k] + ram[(2 * rad + 1) * 32 + 2 * k + 1]) / 4f;
                    Signal.Normalisera(panel);
                    foreach (var v in panel) seq.Add((sbyte)Math.Max(-127, Math.Min(127, Math.Round(v * 32f))));
                    double s2 = 0;
                    for (int k = 0; k < 256; k++)
                    {
                        // The change from the previous panel is stored at 128 steps per unit,
                        // clamped to ±127. The first frame has no predecessor, so all its changes
                        // are 0. RorTot receives the mean squared change over the 256 cells.
                        float dv = forra == null ? 0f : panel[k] - forra[k];
                        s2 += dv * dv;
                        dif.Add((sbyte)Math.Max(-127, Math.Min(127, Math.Round(dv * 128f))));
                    }
                    tot.Add((float)(s2 / 256));
                    forra = panel;
                    n++;
                    if (f.Langd > 0 && (n & 3) == 0) steg?.Invoke("bild", Math.Min(1.0, n / f.Langd));
                    return true;
                }), avbryt, 120);
                if (rc.Item1 == Utfall.Avbruten) return;
                // A Tyst outcome records how far decoding got, in seconds.
                if (rc.Item1 == Utfall.Tyst) f.DjupFel = "ffmpeg slutade svara efter " + n + " s av filmen";
                else if (n == 0) f.DjupFel = "Inga bildrutor gick att avkoda" + Sista(rc.Item3);
                // The arrays are stored first because the helpers read them from the Film.
                // Klockmask must run before Takt, which passes Mask to Signal.Ncc.
                f.N = n; f.Seq = seq.ToArray(); f.Dif = dif.ToArray(); f.RorTot = tot.ToArray(); f.Enf = enf.ToArray();
                f.Signatur = Signaturer(f);
                f.Mask = Klockmask(f);
                Takt(f);
            }
            if (f.HarLjud && medLjud)
            {
                steg?.Invoke("ljud", 0);
                var la = new LjudAvtryck();
                long bytes = 0;
                int bitar = 0;
                // The first audio stream is mixed to mono at Signal.Hz as 16-bit little-endian
                // samples and fed to LjudAvtryck chunk by chunk.
                var rc = Ffmpeg.Kor("-hide_banner -nostdin -v error -i " + Ffmpeg.Q(f.Vag) + " -map 0:a:0 -vn -sn -dn -ac 1 -ar " + Signal.Hz + " -f s16le pipe:1", (b, n) =>
                {
                    la.Mata(b, n);
                    bytes += n;
                    // Two bytes per sample, so bytes / 2 / Hz is the number of seconds decoded;
                    // progress is reported every fourth chunk.
                    if (f.Langd > 0 && (++bitar & 3) == 0) steg?.Invoke("ljud", Math.Min(1.0, bytes / 2.0 / Signal.Hz / f.Langd));
                    return true;
                }, avbryt, 120);
                if (rc.Item1 == Utfall.Avbruten) return;
                f.Fp = la.Avtryck; f.FpDb = la.Niva;
                int hoga = 0;
                foreach (var v in f.FpDb) if (v > Motor.TystDb) hoga++;
                // Audio counts as silent when fewer level entries than Hz × 3 / 128 exceed
                // Motor.TystDb.
                f.LjudTyst = hoga < Signal.Hz * 3 / 128d;
                // With no known length and no video samples, the length is estimated from the
                // fingerprint count.
                if (f.Langd <= 0 && f.Fp.Length > 0 && f.N == 0) f.Langd = f.Fp.Length * AvtryckSek;
            }
            // Otherwise the video sample count, one per second, becomes the length.
            if (f.Langd <= 0 && f.N > 0) f.Langd = f.N;
            f.Fas = 2;
        }

        /// <summary>
        /// Marks up to 26 of the 256 panel cells that change in nearly every frame pair: |Dif| of
        /// at least 6 in 80% of pairs, and a summed change at least 3 times that of the median
        /// cell. Pairs involving a uniform frame are skipped. With N &lt; 4 or fewer than 3 usable
        /// pairs, no cell is marked.
        /// </summary>
        static bool[] Klockmask(Film f)
        {
            var mask = new bool[256];
            if (f.N < 4) return mask;
            var andrade = new double[256];
            var sum = new double[256];
            int par = 0;
            for (int i = 1; i < f.N; i++)
            {
                if (f.Enf[i] || f.Enf[i - 1]) continue;
                par++;
                for (int k = 0; k < 256; k++)
                {
                    int d = Math.Abs(f.Dif[i * 256 + k]);
                    sum[k] += d;
                    if (d >= 6) andrade[k]++;
                }
            }
            if (par < 3) return mask;
            var ssk = (double[])sum.Clone();
            Array.Sort(ssk);
            // ssk[128] is the upper median of the sorted sums. If that median is 0, the floor of
            // 1e-9 lets any cell with some change pass the size test.
            var golv = Math.Max(1e-9, ssk[128]);
            var kand = new List<(int, double)>();
            for (int k = 0; k < 256; k++) if (andrade[k] / par >= 0.8 && sum[k] >= 3 * golv) kand.Add((k, sum[k]));
            // Candidates are ranked by total change, so if more than 26 qualify, the most active
            // are kept.
            kand.Sort((x, y) => y.Item2.CompareTo(x.Item2));
            for (int i = 0; i < Math.Min(26, kand.Count); i++) mask[kand[i].Item1] = true;
            return mask;
        }

        /// <summary>
        /// Tries lags of 1–12 samples and, for each, averages the masked Signal.Ncc between the
        /// change vectors of frames i and i − T. A pair is skipped if any of the four frames
        /// involved is uniform or either change total is below Matchning.Golv, and a lag needs at
        /// least 3 pairs. The best mean wins, with ties going to the shorter lag; a best mean below
        /// 0.3 leaves Period at 0.
        /// </summary>
        static void Takt(Film f)
        {
            f.Period = 0; f.PeriodStyrka = 0;
            for (int T = 1; T <= 12; T++)
            {
                // Longer lags need even more samples, so the first lag that lacks them ends the
                // search.
                if (f.N < T + 5) break;
                double ncc = 0; int c = 0;
                for (int i = T + 1; i < f.N; i++)
                {
                    int j = i - T;
                    if (f.Enf[i] || f.Enf[i - 1] || f.Enf[j] || f.Enf[j - 1]) continue;
                    if (f.RorTot[i] < Matchning.Golv || f.RorTot[j] < Matchning.Golv) continue;
                    ncc += Signal.Ncc(f.Dif, i * 256, f.Dif, j * 256, 256, f.Mask, f.Mask);
                    c++;
                }
                if (c < 3) continue;
                ncc /= c;
                if (ncc > f.PeriodStyrka) { f.PeriodStyrka = ncc; f.Period = T; }
            }
            if (f.PeriodStyrka < 0.3) f.Period = 0;
        }

        /// <summary>
        /// Returns up to six normalized panels: the mean of all non-uniform Seq panels, then one
        /// non-uniform panel near each of 10, 30, 50, 70 and 90% of the samples. A position with no
        /// suitable frame adds nothing.
        /// </summary>
        static float[][] Signaturer(Film f)
        {
            var sig = new List<float[]>();
            if (f.N == 0) return sig.ToArray();
            var medel = new float[256];
            int n = 0;
            for (int i = 0; i < f.N; i++) if (!f.Enf[i]) { for (int k = 0; k < 256; k++) medel[k] += f.Seq[i * 256 + k]; n++; }
            if (n > 0) { Signal.Normalisera(medel); sig.Add(medel); }
            foreach (var andel in new[] { 0.1, 0.3, 0.5, 0.7, 0.9 })
            {
                int m = (int)(andel * (f.N - 1));
                for (int k = 0; k < f.N; k++)
                {
                    // From m the search alternates below and above (m, m − 1, m + 1, m − 2, m + 2,
                    // …) and keeps the first non-uniform frame; for example, N = 11 at 50% starts
                    // at m = 5.
                    int i = m + (((k & 1) == 0) ? k / 2 : -(k / 2 + 1));
                    if (i < 0 || i >= f.N || f.Enf[i]) continue;
                    var p = new float[256];
                    for (int q = 0; q < 256; q++) p[q] = f.Seq[i * 256 + q];
                    Signal.Normalisera(p);
                    sig.Add(p); break;
                }
            }
            return sig.ToArray();
        }

        /// <summary>SHA256 i hex (64 tecken), läst i block om 1 MB; null vid avbrott.</summary>
        public static string Sha256(string vag, CancellationToken avbryt)
        {
            // The share flags let the file be hashed while other handles have it open for writing
            // or deletion.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var fs = new FileStream(vag, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20))
            {
                var buf = new byte[1 << 20];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    if (avbryt.IsCancellationRequested) return null;
                    sha.TransformBlock(buf, 0, n, null, 0);
                }
                // An empty final block completes the hash, so an empty file yields the hash of
                // empty input.
                sha.TransformFinalBlock(buf, 0, 0);
                var h = sha.Hash;
                var s = new System.Text.StringBuilder(64);
                foreach (var b in h) s.Append(b.ToString("x2"));
                return s.ToString();
            }
        }

    }
}
