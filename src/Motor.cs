/*
 * Scans a folder tree on a background thread for video, audio, image and document files, and pairs
 * up files that look like copies or related recordings. Starta resolves the folder and runs Kor,
 * which lists the files into Filmer and runs a quick first pass over them on four worker threads.
 * It then scores image pairs and runs a deep second pass that hashes each file and matches it
 * against the files already finished. Pairs, djupKlara and the audio and document indexes are
 * guarded by las, and changed pairs are reported in batches through ParAndrade after the lock is
 * released. Fardig is raised when Kor ends, even after an exception or a cancel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Dubblettkoll
{
    public class Motor
    {
        public const int G = 128;
        public const float TystDb = -55f;
        public const double Golv = 0.70;           // lägsta poäng som visas
        /// <summary>
        /// One token source serves the whole lifetime of the Motor and is never replaced, so after
        /// Stoppa every later Parallellt call, including the one in SattRefAlla, processes no
        /// files.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();

        public readonly Installning Inst = new Installning();
        public List<Film> Filmer = new List<Film>();
        /// <summary>
        /// Keyed by Par.Nyckel of the two ids, and each Par stores the lower id as A; read and
        /// write it only while holding las.
        /// </summary>
        private readonly Dictionary<long, Par> par = new Dictionary<long, Par>();   // nyckeln -> Par
        private readonly object las = new object();
        private readonly LjudIndex ljud = new LjudIndex();
        private readonly DokIndex dok = new DokIndex();
        /// <summary>
        /// Files that have completed deep matching, in completion order. Each new file is compared
        /// only against this list, so every pair is compared once.
        /// </summary>
        private readonly List<Film> djupKlara = new List<Film>();                  // de svepta filmerna
        public event Action<Film> FilmAndrad;                 // skanningsstatusen har ändrats för en fil
        public event Action<List<Par>> ParAndrade;            // nya eller ändrade parningar
        public event Action<string, int, int, double> Framsteg;   // steg, klara, totalt, andel
        public event Action<string> Logg;                     // meningar till feldialogen

        public string Mapp;
        public DateTime Start, Slut;
        /// <summary>
        /// True only when the run ended without cancellation; an exception that is caught in Kor
        /// still leaves it true.
        /// </summary>
        public bool Klar;

        private Thread trad;

        public event Action<Film, string, double> Arbete;   // (fil, steg, andel i prov 0..1)
        public CancellationToken Avbryt { get { return cts.Token; } }

        // Filtyperna uttryckta som ändelser.
        public static readonly HashSet<string> Ljudtyper = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".mp3", ".wav", ".m4a", ".aac", ".flac", ".ogg", ".oga", ".opus", ".wma", ".amr", ".awb",
          ".3ga", ".aif", ".aiff", ".aifc", ".caf", ".ac3", ".eac3", ".mka", ".mp2", ".m4b", ".au",
          ".snd", ".gsm", ".wv", ".spx", ".weba" };

        // Endast de kända behållarna.
        public static readonly HashSet<string> Filmtyper = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".m4v", ".mov", ".avi", ".mkv", ".wmv", ".asf", ".flv", ".f4v", ".mpg", ".mpeg",
          ".mpe", ".m2v", ".m1v", ".ts", ".mts", ".m2ts", ".tod", ".3gp", ".3g2", ".webm", ".vob",
          ".mxf", ".dav", ".264", ".h264", ".265", ".h265", ".hevc", ".ogv", ".rm", ".rmvb", ".dv",
          ".divx", ".xvid", ".mjpg", ".mjpeg", ".mod", ".qt", ".nut", ".y4m", ".ps" };

        /// <summary>
        /// Path.GetExtension includes the dot and the sets ignore case, so "a\b.MKV" gives ".MKV"
        /// and then "film"; a file whose extension is in no set gives null.
        /// </summary>
        public static string Typ(string vag)
        {
            string e = Path.GetExtension(vag);
            if (Filmtyper.Contains(e)) return "film";
            if (Ljudtyper.Contains(e)) return "ljud";
            if (Bildtyper.Contains(e)) return "bild";
            if (Doktyper.Contains(e)) return "dok";
            return null;
        }

        // Stillbilder.
        public static readonly HashSet<string> Bildtyper = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".heic",
          ".heif", ".avif", ".jp2", ".j2k", ".jxl", ".tga", ".pcx", ".ppm", ".pgm", ".pbm", ".dpx", ".exr",
          ".psd", ".ico", ".dds", ".qoi", ".hdr", ".sgi", ".xbm" };

        // Dokument med en text bakom.
        public static readonly HashSet<string> Doktyper = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".pdf", ".docx", ".docm", ".dotx", ".xlsx", ".xlsm", ".pptx", ".pptm", ".ppsx",
          ".odt", ".ods", ".odp", ".rtf", ".txt", ".text", ".csv", ".tsv", ".log", ".md", ".srt", ".vtt",
          ".json", ".xml", ".html", ".htm", ".xhtml",
          ".doc", ".xls", ".ppt", ".dot", ".xlt", ".pps" };

        /// <summary>
        /// Walks the tree depth first with an explicit stack instead of recursion. It skips the
        /// recycle bin, System Volume Information and reparse points, and logs a folder it cannot
        /// read before going on with the rest.
        /// </summary>
        public static List<string> Lista(string mapp, Action<string> logg,
            bool filmer = true, bool ljudfiler = true, bool bilder = true, bool dokument = true)
        {
            var ut = new List<string>();
            var kar = new Stack<string>();
            kar.Push(mapp);
            while (kar.Count > 0)
            {
                string m = kar.Pop();
                try
                {
                    // Bara filer direkt i mappen här. En mapp som råkar sluta på .mp4 ska inte öppnas som fil.
                    foreach (string f in Directory.EnumerateFiles(m))
                    {
                        string t = Typ(f);
                        if ((filmer && t == "film") || (ljudfiler && t == "ljud") || (bilder && t == "bild") || (dokument && t == "dok")) ut.Add(f);
                    }

                    foreach (string mm in Directory.EnumerateDirectories(m))
                    {
                        string bm = Path.GetFileName(mm);
                        if (bm.Equals("$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase) ||
                            bm.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)) continue;
                        // Reparationspunkter hoppar vi också över. En junction kan peka tillbaka uppåt i trädet.
                        try { if ((new DirectoryInfo(mm).Attributes & FileAttributes.ReparsePoint) != 0) continue; } catch { }
                        kar.Push(mm);
                    }
                }
                catch (Exception e) { logg?.Invoke("Kunde inte läsa mappen " + m + ": " + e.Message); }
            }
            // The sorted order is deterministic for a given tree, and Kor uses each file's
            // position in it as Film.Id.
            ut.Sort(StringComparer.OrdinalIgnoreCase);
            return ut;
        }

        public void Starta(string mapp)
        {
            // Kor strips Mapp.Length characters from each listed path, so Mapp must be the same
            // full form that the enumerated paths begin with.
            Mapp = Path.GetFullPath(mapp);
            trad = new Thread(Kor) { IsBackground = true, Name = "motor" };
            trad.Start();
        }

        /// <summary>
        /// Only requests cancellation and returns at once; any exception from Cancel is ignored,
        /// and Vanta waits for the thread to finish.
        /// </summary>
        public void Stoppa()
        { try { cts.Cancel(); } catch { } }

        // Väntar tills motortråden avslutats, så att nästa skanning inte startar innan den här är klar.
        public void Vanta()
        { trad?.Join(); }

        private void Kor()
        {
            Start = DateTime.Now;
            try
            {
                var filer = Lista(Mapp, s => Logg?.Invoke(s), Inst.Filmer, Inst.Ljudfiler, Inst.Bilder, Inst.Dokument);
                for (int i = 0; i < filer.Count; i++)
                {
                    // Example: with Mapp "C:\v" and the file "C:\v\a\b.mp4", the substring is
                    // "\a\b.mp4" and trimming gives "a\b.mp4".
                    string rel = filer[i].Substring(Mapp.Length).TrimStart('\\', '/');
                    // Id equals the index in Filmer, which the pair keys and the Id lookups depend
                    // on.
                    Filmer.Add(new Film { Id = i, Typ = Typ(filer[i]), Vag = filer[i], Rel = rel, Namn = Path.GetFileName(filer[i]) });
                }
                foreach (var f in Filmer) FilmAndrad?.Invoke(f);
                Framsteg?.Invoke("lista", Filmer.Count, Filmer.Count, 1);

                // Pass 1, snabb läsning av varje fil.
                int klara = 0;
                // Pass 1 sends each file to the reader for its type; anything that is neither
                // image nor document goes to Fas1.
                Parallellt(Filmer, 4, f =>
                {
                    Arbete?.Invoke(f, f.Typ == "dok" ? "text" : "snabb", 0);
                    if (f.Typ == "bild") Analys.FasBild(f, cts.Token);
                    else if (f.Typ == "dok") Analys.FasDok(f, Inst.JamforText, cts.Token);
                    else Analys.Fas1(f, Inst, cts.Token);
                    Arbete?.Invoke(f, "klar", 1);
                    FilmAndrad?.Invoke(f);
                    // Interlocked gives each finished file its own count even when workers finish
                    // at the same moment.
                    int k = Interlocked.Increment(ref klara);
                    Framsteg?.Invoke("bild", k, Filmer.Count, (double)k / Math.Max(1, Filmer.Count));
                });
                // After a cancel, the return skips both the pair scoring and pass 2, but the
                // finally block still sets Slut and raises Fardig.
                if (cts.IsCancellationRequested) return;

                RaknaBildpar(null);   // bildparen syns genast, svepet följer

                // Pass 2, svepet.
                double totalt = Filmer.Sum(f => Math.Max(1, f.LangdSek));
                double gjort = 0;
                klara = 0;
                var pagaende = new ConcurrentDictionary<int, double>();
                // Half the processors, clamped to 1..3: 8 cores give 4 and then 3, and 1 core
                // gives 0 and then 1.
                int n = Math.Max(1, Math.Min(3, Environment.ProcessorCount / 2));
                Parallellt(Filmer, n, f =>
                {
                    double l = Math.Max(1, f.LangdSek);
                    // The share of a file's progress that belongs to the image step: 0.85 when
                    // both video and audio are compared, 1.0 for video only, and 0 when video is
                    // not compared.
                    double vb = f.HarVideo && Inst.JamforBild ? (f.HarLjud && Inst.JamforLjud ? 0.85 : 1.0) : 0;

                    if (f.Typ != "bild" && f.Typ != "dok")
                    {
                        Analys.Fas2(f, (steg, andel) =>
                        {
                            Arbete?.Invoke(f, steg, andel);
                            // Image-step progress fills 0..vb and later steps fill vb..1; with vb
                            // 0.85 and a later step at andel 0.5, a is 0.925.
                            double a = steg == "bild" ? andel * vb : vb + (1 - vb) * andel;
                            pagaende[f.Id] = a * l;
                            double by;
                            // gjort is changed under the same lock, so the finished and
                            // in-progress totals are read together.
                            lock (pagaende) by = gjort + pagaende.Values.Sum();
                            Framsteg?.Invoke("djup", klara, Filmer.Count, Math.Min(1, by / totalt));
                        }, cts.Token, Inst.JamforBild, Inst.JamforLjud);
                    }
                    else f.Fas = 2;
                    // A cancel during Fas2 leaves this file without a hash and without matching.
                    if (cts.IsCancellationRequested) return;

                    // SHA-felet ska inte fälla matchningen.
                    Arbete?.Invoke(f, "sha", 0);
                    // If hashing fails, Sha stays as it was, and a file without a hash can never
                    // be marked Identisk.
                    try { f.Sha = Analys.Sha256(f.Vag, cts.Token); }
                    catch (Exception e) { Logg?.Invoke("SHA-256 gick inte för " + f.Rel + ": " + e.Message); }
                    // Moves the file's partial progress into gjort so it is counted once.
                    pagaende.TryRemove(f.Id, out _);
                    lock (pagaende) gjort += l;
                    Arbete?.Invoke(f, "jamfor", 0);
                    // MatchaDjup adds f to djupKlara, which is where files finishing later find it
                    // in BilderIFilm.
                    MatchaDjup(f);
                    BilderIFilm(f);
                    Arbete?.Invoke(f, "klar", 1);
                    FilmAndrad?.Invoke(f);
                    int k = Interlocked.Increment(ref klara);
                    double h;
                    lock (pagaende) h = gjort + pagaende.Values.Sum();
                    Framsteg?.Invoke("djup", k, Filmer.Count, Math.Min(1, h / totalt));
                });
            }
            catch (Exception e) { Logg?.Invoke("Fel i motorn: " + e); }
            finally
            {
                Slut = DateTime.Now;
                Klar = !cts.IsCancellationRequested;
                // Raised on the motor thread.
                Fardig?.Invoke();
            }
        }

        public event Action Fardig;

        /// <summary>
        /// Starts n threads that take files from one shared queue until it is empty or cancelled,
        /// and returns only after all of them have been joined, so the caller blocks.
        /// </summary>
        private void Parallellt(List<Film> lista, int n, Action<Film> jobb)
        {
            var ko = new ConcurrentQueue<Film>(lista);
            var tradar = new List<Thread>();
            for (int i = 0; i < n; i++)
            {
                var t = new Thread(() =>
                {
                    while (!cts.IsCancellationRequested && ko.TryDequeue(out Film f))
                    {
                        try { jobb(f); }
                        catch (Exception e)
                        {
                            // ?? keeps an earlier error message if the file already has one.
                            f.Fel = f.Fel ?? "Analysen misslyckades: " + e.Message;
                            Logg?.Invoke(f.Rel + ": " + e);
                            // A throwing handler must not escape the worker thread, so its
                            // exception is dropped.
                            try { FilmAndrad?.Invoke(f); } catch { }
                        }
                    }
                }) { IsBackground = true };
                t.Start();
                tradar.Add(t);
            }
            foreach (var t in tradar) t.Join();
        }

        /// <summary>
        /// Callers must hold las. The key and A/B are normalised, so (a,b) and (b,a) give the same
        /// Par; it returns null when the pair is missing and skapa is false.
        /// </summary>
        private Par Hamta(Film a, Film b, bool skapa)
        {
            long k = Par.Nyckel(a.Id, b.Id);
            if (par.TryGetValue(k, out Par p)) return p;
            if (!skapa) return null;
            p = new Par { A = Math.Min(a.Id, b.Id), B = Math.Max(a.Id, b.Id) };
            par[k] = p;
            return p;
        }

        /// <summary>
        /// With enda null, every unordered pair of files that have Ref32 is scored once; otherwise
        /// only enda is scored against the others. New pairs are created only at Golv or above, but
        /// existing pairs are updated at any score.
        /// </summary>
        private void RaknaBildpar(Film enda)
        {
            var andrade = new List<Par>();
            lock (las)
            {
                var bildf = Filmer.Where(f => f.Ref32 != null).ToList();
                var lista = enda == null ? bildf : new List<Film> { enda };
                foreach (var a in lista)
                    foreach (var b in bildf)
                    {
                        if (a.Id == b.Id) continue;
                        if (enda == null && b.Id < a.Id) continue;
                        double bild = Matchning.Bild(a, b);
                        Par p = Hamta(a, b, bild >= Golv);
                        // The 1e-9 tolerance keeps pairs with an unchanged score out of the batch.
                        if (p != null && Math.Abs(p.Bild - bild) > 1e-9) { p.Bild = bild; andrade.Add(p); }
                    }
                // Changed pairs that are no longer Intressant are removed from the dictionary, but
                // they still appear, with their new score, in the batch sent to ParAndrade.
                foreach (var p in andrade.Where(p => !p.Intressant(Golv)).ToList())
                    par.Remove(Par.Nyckel(p.A, p.B));
            }
            if (andrade.Count > 0) ParAndrade?.Invoke(andrade);
        }

        // Söker stillbilder som är tagna ur en film: först grovt mot filmens sekvens, sedan noggrant kring bästa rutan.
        private void BilderIFilm(Film f)
        {
            if (!Inst.JamforBild) return;
            List<(Film, Film)> prov;
            List<Par> andrade = new List<Par>();
            lock (las)
            {
                // Builds (image, film) candidates under the lock from the deep-finished files of
                // the other kind, leaving out images flagged RefEnfargad.
                if (f.Typ == "bild" && f.Ref32 != null && !f.RefEnfargad)
                    prov = djupKlara.Where(g => g.Typ == "film" && g.N > 0 && g.Seq != null).Select(g => (f, g)).ToList();
                else if (f.Typ == "film" && f.N > 0 && f.Seq != null)
                    prov = djupKlara.Where(g => g.Typ == "bild" && g.Ref32 != null && !g.RefEnfargad).Select(g => (g, f)).ToList();
                else return;
            }

            foreach (var (bild, film) in prov)
            {
                if (cts.IsCancellationRequested) return;
                // The coarse probe is compared with each 256-value slot of Seq, and slot i starts
                // at i*256.
                sbyte[] p = Analys.Prov16(bild.Ref32);
                var poang = new List<double>();
                int bast = -1; double bastp = -1;
                for (int i = 0; i < film.N; i++)
                {
                    if (film.Enf != null && film.Enf[i]) continue;   // uniforma rutor (himmel, vägg) ger höga poäng mot allt
                    double v = Signal.Ncc(p, 0, film.Seq, i * 256, 256);
                    poang.Add(v);
                    if (v > bastp) { bastp = v; bast = i; }
                }
                // The best coarse frame must reach 0.80 before the slower search runs.
                if (bast < 0 || bastp < 0.80) continue;
                poang.Sort();
                double med = poang[poang.Count / 2];
                // How much the best frame stands out from the median: with a best of 0.92 and a
                // median of 0.60, unik is 0.32, so IFilmUnik becomes true.
                double unik = bastp - med;

                double tot = -1;
                double tid = bast;
                // The fine search looks at frames around the best coarse slot and keeps the time
                // of the highest full-resolution correlation.
                foreach (var (t, ruta) in Analys.RutorKring(film, bast, cts.Token))
                {
                    double j = Signal.Ncc(bild.Ref32, ruta);
                    if (j > tot) { tot = j; tid = t; }
                }
                if (tot < Golv) continue;

                // The lock is taken only for the write, so the correlation work above does not
                // block other workers.
                lock (las)
                {
                    var pa = Hamta(bild, film, true);
                    pa.IFilm = tot;
                    pa.IFilmTid = tid;
                    pa.IFilmUnik = unik >= 0.05;
                    // A Bild below -0.5 is treated as not yet computed, here and in MatchaDjup.
                    if (pa.Bild < -0.5) pa.Bild = Matchning.Bild(bild, film);
                    andrade.Add(pa);
                }
            }
            if (andrade.Count > 0) ParAndrade?.Invoke(andrade);
        }

        /// <summary>
        /// The whole comparison runs under las, so indexes, djupKlara and pairs change together,
        /// and the event is raised only after the lock is released.
        /// </summary>
        private void MatchaDjup(Film f)
        {
            var andrade = new List<Par>();
            lock (las)
            {
                // Ljudet först.
                foreach (var (g, l, s, ov, db) in ljud.Fraga(f))
                {
                    // Audio hits are turned into pairs even when the image score is low, and the
                    // image score is filled in if it is missing.
                    var p = Hamta(f, g, true);
                    if (p.Bild < -0.5) p.Bild = Matchning.Bild(f, g);
                    // Ett avstånd på 0,5 eller mer ger ingen likhet alls.
                    p.LjudSim = Math.Max(0, Math.Min(1, (0.5 - s) / 0.5));
                    // Each unit of the lag is Analys.AvtryckSek (0.0232 s), so a lag of 100 units is
                    // about 2.32 s. The same factor turns the overlap count into seconds.
                    double sek = l * Analys.AvtryckSek;
                    // The sign flips when f is B, so the offset always reads from A's side; the
                    // level difference on 337 follows the same rule.
                    p.LjudOff = f.Id == p.A ? sek : -sek;
                    p.LjudOverlapp = ov * Analys.AvtryckSek;
                    p.LjudDb = f.Id == p.A ? db : -db;
                    // Contains keeps a pair that is touched by several checks from appearing twice
                    // in the batch.
                    if (!andrade.Contains(p)) andrade.Add(p);
                }
                // f is added only after the query, so it cannot match itself.
                ljud.Lagg(f);

                if (f.Typ == "dok" && f.Skivor != null && f.Skivor.Length > 0)
                {
                    foreach (var (g, n) in dok.Fraga(f))
                    {
                        // A pair is kept when jaccard is at least 0.2, or when at least half of
                        // the smaller set is shared and that set has 8 or more entries.
                        int minst = Math.Min(f.Skivor.Length, g.Skivor.Length);
                        // Example: sets of 30 and 10 with 8 shared give a jaccard of 8/32 = 0.25
                        // and innehallt 8/10 = 0.8.
                        double jaccard = (double)n / (f.Skivor.Length + g.Skivor.Length - n);
                        double innehallt = (double)n / minst;
                        // Ett dokument som till stor del ingår i ett annat får räcka, även om mängderna i övrigt skiljer sig.
                        if (jaccard < 0.2 && !(innehallt >= 0.5 && minst >= 8)) continue;
                        var p = Hamta(f, g, true);
                        p.TextSim = jaccard;
                        p.TextInn = innehallt;
                        // Holds the id of the file with fewer entries, or -1 when both sets are
                        // the same size.
                        p.TextMindre = f.Skivor.Length < g.Skivor.Length ? f.Id : (g.Skivor.Length < f.Skivor.Length ? g.Id : -1);
                        if (!andrade.Contains(p)) andrade.Add(p);
                    }
                    dok.Lagg(f);
                }

                foreach (var g in djupKlara)
                {
                    // Samma fil sparad två gånger: både storleken och SHA-256 måste stämma.
                    if (f.Sha != null && g.Sha != null && f.Storlek == g.Storlek && f.Sha == g.Sha)
                    {
                        var pb = Hamta(f, g, true);
                        pb.Identisk = true;
                        if (!andrade.Contains(pb)) andrade.Add(pb);
                    }
                    // Sequence comparison needs at least 3 samples on each side; the identity
                    // check above has already run.
                    if (f.N < 3 || g.N < 3) continue;
                    var p = Hamta(f, g, false);
                    double vy = Matchning.Vy(f, g);
                    double bild = p != null && p.Bild > -0.5 ? p.Bild : Matchning.Bild(f, g);
                    // Skips the pair unless view or image similarity reaches 0.6, or an existing
                    // pair already has audio similarity or is identical.
                    if (vy < 0.6 && bild < 0.6 && !(p != null && (p.LjudSim >= 0 || p.Identisk))) continue;
                    var (A, B) = f.Id < g.Id ? (f, g) : (g, f);
                    // A new Par is stored only if Inspelning leaves it Intressant, while existing
                    // pairs are kept whatever the result.
                    var par = p ?? new Par { A = A.Id, B = B.Id };
                    par.Vy = vy;
                    par.Bild = bild;
                    Matchning.Inspelning(A, B, par);
                    if (p == null)
                    {
                        if (!par.Intressant(Golv)) continue;
                        this.par[Par.Nyckel(A.Id, B.Id)] = par;
                    }
                    if (!andrade.Contains(par)) andrade.Add(par);
                }
                // Added last, so f is never compared with itself.
                djupKlara.Add(f);
            }
            if (andrade.Count > 0) ParAndrade?.Invoke(andrade);
        }

        public List<Par> AllaPar()
        {
            // Copies the list of references under the lock; the Par objects themselves are shared
            // and may still change afterwards.
            lock (las) return par.Values.ToList();
        }

        // Ändrar referenspunkten för en enskild fil och räknar dess bildpar om.
        public void SattRef(int id, double? t)
        {
            // Runs on the caller's thread. A null t clears RefManuell and goes back to the
            // automatic time from RefTidFor, and afterwards only f's image pairs are rescored.
            Film f = Filmer.FirstOrDefault(x => x.Id == id);
            if (f == null || f.Fel != null || !f.HarVideo || f.Typ != "film") return;
            f.RefManuell = t.HasValue;
            Analys.SattRef(f, t ?? Analys.RefTidFor(f, Inst), cts.Token);
            f.Tumme = Analys.Tumme(f.Vag, f.RefTid, 320, 180, cts.Token);
            FilmAndrad?.Invoke(f);
            RaknaBildpar(f);
        }

        // Ändrar referensläget för alla filmer utan manuell referens och räknar om bildparen.
        public void SattRefAlla(string lage, double varde)
        {
            // Stored in Inst so that later RefTidFor calls use the new mode.
            Inst.RefLage = lage;
            Inst.RefVarde = varde;
            int klara = 0;
            // Leaves out failed files, files without video, files that have not finished pass 1
            // and files with a manual reference.
            var lista = Filmer.Where(f => f.Fel == null && f.HarVideo && f.Typ == "film" && f.Fas >= 1 && !f.RefManuell).ToList();
            Parallellt(lista, 4, f =>
            {
                Analys.SattRef(f, Analys.RefTidFor(f, Inst), cts.Token);
                f.Tumme = Analys.Tumme(f.Vag, f.RefTid, 320, 180, cts.Token);
                FilmAndrad?.Invoke(f);
                int k = Interlocked.Increment(ref klara);
                Framsteg?.Invoke("ref", k, lista.Count, (double)k / Math.Max(1, lista.Count));
            });
            // Runs only after Parallellt has joined every worker, and then rescores all image
            // pairs.
            RaknaBildpar(null);
        }

        public byte[] Bild(int id, double t, int w, int h)
        {
            var f = Filmer.FirstOrDefault(x => x.Id == id);
            // Returns null for an unknown id, a failed file, a file without video or a document.
            if (f == null || f.Fel != null || !f.HarVideo || f.Typ == "dok") return null;
            // Uses CancellationToken.None, so Stoppa does not affect single-frame requests.
            return Analys.Tumme(f.Vag, t, w, h, CancellationToken.None, f.Typ == "bild", f.Rutnat);
        }
    }
}
