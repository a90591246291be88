/*
 * Runs a WinForms window whose whole interface is a web page served from embedded resources
 * through WebView2, and relays JSON messages between that page and a background scan engine.
 * Starta extracts the WebView2 loader, creates the environment and navigates to the fixed local
 * origin, whose requests Resurs answers from "web/" resources. Meddelande dispatches each page
 * message by its "typ" field to folder selection, engine start and stop, reference and thumbnail
 * requests or saving a file. Replies go through Skicka, which posts on the UI thread. The field
 * motor holds the current engine, and handlers attached to an earlier engine drop their output
 * once it has been replaced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;

namespace Dubblettkoll
{
    // Fönstret med WebView2. Gränssnittet är en webbsida inbäddad i programmet (app.html);
    // den här klassen sköter setup, navigering och meddelandekanalen mot sidan.
    public class Fonster : Form
    {
        /// <summary>
        /// Keeps three version components. They appear in page messages and also name the folders
        /// that keep extracted binaries apart per version.
        /// </summary>
        static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        // Allt som skiljer utgåvorna åt: namn, märke, text.
        static readonly string Utgava =
            ",\"namn\":" + Json.S("Dubblettkoll") +
            ",\"marke\":" + Json.S("") +
            ",\"utv\":" + Json.S("Utvecklat av Ixmelix Cymeren") +
            ",\"anv\":" + Json.S("Dubblettkoll levereras i befintligt skick, utan garantier.") +
            ",\"rapportfot\":" + Json.S("utvecklat av Ixmelix Cymeren") +
            ",\"mappnamn\":" + Json.S("Dubblettkoll");
        /// <summary>
        /// Virtual origin: requests under it are served from resources, and navigation anywhere
        /// else is cancelled.
        /// </summary>
        const string VARD = "https://dubblettkoll.local/";

        CoreWebView2Environment env;
        /// <summary>
        /// Root for the browser profile, the extracted loader DLL and the extracted ffmpeg.
        /// </summary>
        static readonly string Bas = Fel.Mapp;
        string mapp, kalla;
        Motor motor;
        /// <summary>
        /// Cancels the background file count for the previously shown folder when another folder is
        /// shown or a scan starts.
        /// </summary>
        CancellationTokenSource raknar;

        readonly WebView2 wv = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(15, 17, 19) };
        readonly JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Throttle state for progress messages, guarded by skickaLas because Framsteg fires from
        /// several worker threads.
        /// </summary>
        DateTime senastFramsteg = DateTime.MinValue;
        readonly object skickaLas = new object();

        public Fonster(string startmapp, string startkalla)
        {
            mapp = startmapp; kalla = startkalla;
            Text = "Dubblettkoll"; BackColor = Color.FromArgb(15, 17, 19);
            Rectangle r = Screen.PrimaryScreen.WorkingArea;
            // Example: a 1920×1040 working area gives 1804×977, capped to 1480×940; a 1366×728
            // area gives 1284×684.
            Size = new Size(Math.Min(1480, (int)(r.Width * 0.94)), Math.Min(940, (int)(r.Height * 0.94)));
            MinimumSize = new Size(900, 560);
            StartPosition = FormStartPosition.CenterScreen;
            // If icon extraction fails, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Controls.Add(wv);
            Load += async (s, e) => await Starta();
            FormClosing += (s, e) => Avsluta();
        }

        async Task Starta()
        {
            try
            {
                Directory.CreateDirectory(Bas);
                // The loader folder is process-wide and must be set before CreateAsync, because
                // that call loads the DLL from there.
                CoreWebView2Environment.SetLoaderDllFolderPath(PackaUppLoader());
                // Keeps the browser profile under Bas instead of next to the executable.
                env = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(Bas, "WebView2"));
                await wv.EnsureCoreWebView2Async(env);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                Startbild.StangNu();
                MessageBox.Show("Programmet behöver Microsoft Edge WebView2 Runtime, som finns i Windows 11 och i uppdaterade Windows 10.\n\nDen saknas på den här datorn. Be IT installera \"Microsoft Edge WebView2 Runtime (Evergreen)\".",
                    "Dubblettkoll", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close(); return;
            }
            catch (Exception e) { Fel.Visa("Kunde inte starta webbvyn", e); Close(); return; }

            var c = wv.CoreWebView2;
            // Webbläsaren i WebView2 ska bete sig som en app, inte som Edge.
            bool debug = Environment.GetEnvironmentVariable("DUBBLETTKOLL_DEBUG") == "1";
            c.Settings.AreDevToolsEnabled = debug;
            c.Settings.AreDefaultContextMenusEnabled = debug;
            c.Settings.AreBrowserAcceleratorKeysEnabled = debug;
            c.Settings.IsStatusBarEnabled = false;
            c.Settings.IsReputationCheckingRequired = false;
            c.Settings.IsPasswordAutosaveEnabled = false;
            c.Settings.IsGeneralAutofillEnabled = false;

            // Allt gränssnitt finns i programmet, inget ligger på nätet.
            c.AddWebResourceRequestedFilter(VARD + "*", CoreWebView2WebResourceContext.All);
            c.WebResourceRequested += Resurs;
            c.WebMessageReceived += Meddelande;
            // Popups and new windows are suppressed without opening anything.
            c.NewWindowRequested += (s, e) => e.Handled = true;
            c.NavigationStarting += (s, e) => { if (!e.Uri.StartsWith(VARD)) e.Cancel = true; };

            // The page answers with a "redo" message once loaded, which triggers the first
            // VisaMapp.
            c.Navigate(VARD + "app.html");
        }

        // Packar upp den inbäddade WebView2Loader.dll till Bas\bin\<version>\<arkitektur>\
        // och returnerar katalogen.
        static string PackaUppLoader()
        {
            // Arm64 is tested first because Is64BitProcess is also true for an arm64 process.
            string arkitektur = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64"
                : Environment.Is64BitProcess ? "x64" : "x86";
            string katalog = Path.Combine(Bas, "bin", Version, arkitektur);
            string dll = Path.Combine(katalog, "WebView2Loader.dll");
            // An already extracted loader is reused, so extraction happens once per version and
            // architecture.
            if (File.Exists(dll)) return katalog;
            Directory.CreateDirectory(katalog);
            using (Stream s = Inbaddad("dll/" + arkitektur + "/WebView2Loader.dll"))
            {
                // Writing to a temp file and moving it means the target name never holds a partly
                // written file; the process id keeps two instances from writing the same temp file.
                string tmp = dll + "." + Process.GetCurrentProcess().Id + ".tmp";
                using (var fs = File.Create(tmp)) s.CopyTo(fs);
                // If the move fails because another instance already placed the DLL, that copy is
                // kept and the temp file is removed. Other IO errors propagate to Starta's general
                // catch.
                try { File.Move(tmp, dll); } catch (IOException) when (File.Exists(dll)) { File.Delete(tmp); }
            }
            return katalog;
        }

        static Stream Inbaddad(string namn) =>
            Assembly.GetExecutingAssembly().GetManifestResourceStream(namn);

        // Sidans filer hämtas ur programmets inbäddade resurser.
        void Resurs(object s, CoreWebView2WebResourceRequestedEventArgs e)
        {
            string sokvag = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
            if (sokvag == "") sokvag = "app.html";
            Stream ut = Inbaddad("web/" + sokvag);
            // Paths with no matching resource get an empty 404 response.
            if (ut == null) { e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", ""); return; }
            // Content type is chosen by extension alone; anything unlisted is sent as
            // octet-stream.
            string typ = sokvag.EndsWith(".html") ? "text/html; charset=utf-8" :
                sokvag.EndsWith(".js") ? "text/javascript; charset=utf-8" :
                sokvag.EndsWith(".css") ? "text/css; charset=utf-8" :
                sokvag.EndsWith(".png") ? "image/png" : "application/octet-stream";
            // no-store makes the page reload from resources each time. The policy limits content
            // to the same origin, but also allows data: images, the form in which thumbnails
            // arrive in "bild" messages.
            e.Response = env.CreateWebResourceResponse(ut, 200, "OK",
                "Content-Type: " + typ + "\r\nCache-Control: no-store\r\nContent-Security-Policy: default-src 'self'; img-src 'self' data:; style-src 'self' 'unsafe-inline'");
        }

        // ---------- kommunikation med sidan ----------

        void Skicka(string json)
        {
            // Posts made after the form is disposed are dropped.
            if (IsDisposed) return;
            // BeginInvoke moves the post to the UI thread, so Skicka can be called from any worker
            // thread. Failures, such as a closing form, are swallowed.
            try { BeginInvoke((Action)(() => { try { wv.CoreWebView2?.PostWebMessageAsJson(json); } catch { } })); } catch { }
        }

        void SkickaFilm(Film f) => Skicka("{\"typ\":\"film\",\"film\":" + Json.Film(f, true) + "}");

        void StoppaMotor()
        {
            // motor is cleared before stopping, so the old engine's handlers, which compare motor
            // with their own instance, stop sending at once. Waiting for the engine runs on the
            // thread pool so the UI does not block.
            var gammal = motor; motor = null;
            if (gammal != null) { gammal.Stoppa(); Task.Run(() => gammal.Vanta()); }
        }

        void VisaMapp(string m, string k)
        {
            StoppaMotor();
            // Shows a folder without scanning it. The "mapp" message carries the version and
            // edition fields.
            mapp = m; kalla = k; Text = "Dubblettkoll · " + mapp;
            Skicka("{\"typ\":\"mapp\",\"version\":" + Json.S(Version) + Utgava + ",\"mapp\":" + Json.S(mapp) + ",\"kalla\":" + Json.S(kalla) + "}");

            // Rubrikens antal räknas i bakgrunden och skickas när de är klara.
            raknar?.Cancel();
            var cts = raknar = new CancellationTokenSource();
            // The folder is captured so the count and its reply refer to the folder as it was
            // here, even if mapp changes before the task ends.
            string dm = mapp;
            Task.Run(() =>
            {
                try
                {
                    var v = Motor.Lista(dm, null, true, true, true, true);
                    var antal = new Dictionary<string, int> { ["film"] = 0, ["ljud"] = 0, ["bild"] = 0, ["dok"] = 0 };
                    var bytes = new Dictionary<string, long> { ["film"] = 0L, ["ljud"] = 0L, ["bild"] = 0L, ["dok"] = 0L };
                    foreach (string p in v)
                    {
                        if (cts.IsCancellationRequested) return;
                        // Files that cannot be read are counted with zero bytes.
                        long b = 0; try { b = new FileInfo(p).Length; } catch { }
                        // Motor.Typ must return one of the four keys set up above. Any exception
                        // ends the count and is only logged.
                        string t0 = Motor.Typ(p); antal[t0]++; bytes[t0] += b;
                    }
                    // A count cancelled after its loop finished is still not sent, so a stale
                    // result never reaches the page.
                    if (!cts.IsCancellationRequested)
                        Skicka("{\"typ\":\"raknat\",\"mapp\":" + Json.S(dm) +
                            ",\"filmer\":" + antal["film"] + ",\"filmbytes\":" + bytes["film"] +
                            ",\"ljudfiler\":" + antal["ljud"] + ",\"ljudbytes\":" + bytes["ljud"] +
                            ",\"bilder\":" + antal["bild"] + ",\"bildbytes\":" + bytes["bild"] +
                            ",\"dokument\":" + antal["dok"] + ",\"dokbytes\":" + bytes["dok"] + "}");
                }
                catch (Exception e) { Fel.Logg("räkna: " + e); }
            });
        }

        // En sökväg från sidan måste vara en befintlig mapp; annars blir det null.
        string Kontrollera(string m)
        {
            // Strips whitespace and surrounding quotes, e.g. ` "C:\Film" ` becomes `C:\Film`.
            m = (m ?? "").Trim().Trim('"').Trim();
            if (m.Length == 0) return null;
            // Relative paths resolve against the current directory. Paths that cannot be resolved
            // give null.
            try { m = Path.GetFullPath(m); } catch { return null; }
            return Directory.Exists(m) ? m : null;
        }

        void StartaMotor(string m, string lage, double varde, bool filmer = true, bool ljudfiler = true, bool bilder = true, bool dokument = true, bool bild = true, bool ljud = true, bool text = true)
        {
            // Any running engine and folder count are stopped before the new scan is set up.
            StoppaMotor();
            raknar?.Cancel();
            mapp = m; Text = "Dubblettkoll · " + mapp;
            Skicka("{\"typ\":\"start\",\"version\":" + Json.S(Version) + Utgava +
                ",\"mapp\":" + Json.S(mapp) + "}");

            string ff = PackaUppFfmpeg();
            // When ffmpeg is not embedded, only an error is sent. The old engine is already
            // stopped and motor stays null.
            if (ff == null) { Skicka("{\"typ\":\"fel\",\"text\":\"ffmpeg saknas i den här versionen.\"}"); return; }
            // Ffmpeg is given Jobb.Lagg as its NarStartad callback, so the processes it hands over
            // go into the kill-on-close job.
            Ffmpeg.Sokvag = ff; Ffmpeg.NarStartad = Jobb.Lagg;

            var mo = new Motor();
            // Any mode other than "sek" or "procent" becomes "auto", and a negative value is
            // clamped to 0.
            mo.Inst.RefLage = lage == "sek" || lage == "procent" ? lage : "auto";
            mo.Inst.RefVarde = Math.Max(0, varde);
            mo.Inst.Filmer = filmer; mo.Inst.Ljudfiler = ljudfiler; mo.Inst.Bilder = bilder;
            mo.Inst.Dokument = dokument; mo.Inst.JamforBild = bild; mo.Inst.JamforLjud = ljud;
            mo.Inst.JamforText = text;
            // motor is set before the handlers are attached, because each handler compares motor
            // with mo to tell whether it still belongs to the current scan.
            motor = mo;

            // Arbete och Framsteg anropas från alla arbetstrådar; samma steg för samma film
            // skickas högst var 200:e ms, framsteget högst var 250:e ms (utom när allt är klart).
            var arbete = new Dictionary<int, KeyValuePair<string, DateTime>>();
            mo.Arbete += (f, steg, andel) =>
            {
                if (motor != mo) return;
                DateTime nu = DateTime.UtcNow;
                lock (arbete)
                {
                    // Example: film 7 reports the same step at 0 ms and 150 ms, so the second is
                    // dropped; at 210 ms it is sent. A different step is sent at once.
                    if (arbete.TryGetValue(f.Id, out var forra) && forra.Key == steg &&
                        (nu - forra.Value).TotalMilliseconds < 200) return;
                    arbete[f.Id] = new KeyValuePair<string, DateTime>(steg, nu);
                }
                Skicka("{\"typ\":\"arbete\",\"id\":" + f.Id + ",\"steg\":" + Json.S(steg) + ",\"andel\":" + Json.N(andel, 3) + "}");
            };
            mo.FilmAndrad += (f) => { if (motor == mo) SkickaFilm(f); };
            mo.ParAndrade += (lista) =>
            {
                if (motor == mo)
                    Skicka("{\"typ\":\"par\",\"par\":" + Json.Lista(lista.Select(p => Json.Par(p))) + "}");
            };
            mo.Framsteg += (fas, k, n, andel) =>
            {
                if (motor != mo) return;
                lock (skickaLas)
                {
                    // The final event, where k equals n, always passes, so the page always sees
                    // the finished count.
                    if (k < n && (DateTime.Now - senastFramsteg).TotalMilliseconds < 250) return;
                    senastFramsteg = DateTime.Now;
                }
                Skicka("{\"typ\":\"framsteg\",\"fas\":" + Json.S(fas) + ",\"klara\":" + k + ",\"totalt\":" + n +
                    ",\"andel\":" + Json.N(andel, 4) + "}");
            };
            mo.Logg += (t) => Fel.Logg(t);
            mo.Fardig += () =>
            {
                if (motor == mo)
                    Skicka("{\"typ\":\"klar\",\"stoppad\":" + Json.B(!mo.Klar) + "}");
            };
            // Started last, so every handler is attached before the engine can raise events.
            mo.Starta(mapp);
        }

        void Meddelande(object s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string, object> m;
            // Messages that are not strings, not JSON, or not a JSON object are ignored.
            try { m = js.DeserializeObject(e.TryGetWebMessageAsString()) as Dictionary<string, object>; }
            catch { return; }
            if (m == null || !m.TryGetValue("typ", out var tv)) return;
            string typ = tv as string;
            try
            {
                switch (typ)
                {
                    case "redo": Startbild.Klar(this); VisaMapp(mapp, kalla); break;
                    case "bytmapp": BytMapp(); break;
                    case "ny": VisaMapp(mapp, kalla); break;
                    case "sattmapp":
                    {
                        string m1 = Kontrollera(m.TryGetValue("mapp", out var x) ? x as string : null);
                        if (m1 == null) { Skicka("{\"typ\":\"mappfel\",\"text\":" + Json.S("Mappen finns inte eller går inte att läsa.") + "}"); break; }
                        // Picking the current folder again, ignoring case, keeps its source label;
                        // any other folder is labelled "vald".
                        VisaMapp(m1, m1.Equals(mapp, StringComparison.OrdinalIgnoreCase) ? kalla : "vald"); break;
                    }
                    case "starta":
                    {
                        // If the message has no "mapp" field, the current folder is scanned.
                        string m2 = Kontrollera(m.TryGetValue("mapp", out var x) ? x as string : mapp);
                        if (m2 == null) { Skicka("{\"typ\":\"mappfel\",\"text\":" + Json.S("Mappen finns inte eller går inte att läsa.") + "}"); break; }
                        StartaMotor(m2,
                            m.TryGetValue("lage", out var x1) ? x1 as string : "auto",
                            m.TryGetValue("varde", out var x2) ? Dbl(x2) : 0,
                            Flagga(m, "filmer"), Flagga(m, "ljudfiler"), Flagga(m, "bilder"), Flagga(m, "dokument"),
                            Flagga(m, "bild"), Flagga(m, "ljud"), Flagga(m, "text"));
                        break;
                    }
                    // Only asks the engine to stop; the page learns the outcome from its Fardig
                    // event.
                    case "stoppa": motor?.Stoppa(); break;
                    case "ref":
                    {
                        int id = Int(m, "id");
                        // t stays null when the field is absent or null and is passed on as null.
                        double? t = m.TryGetValue("t", out var x) && x != null ? (double?)Dbl(x) : null;
                        // The engine is captured now, so the background task works on the engine
                        // that was current when the message arrived.
                        var mo = motor;
                        _ = Task.Run(() =>
                        {
                            try { mo?.SattRef(id, t); }
                            catch (Exception ex) { Fel.Logg("ref: " + ex); }
                        });
                        break;
                    }
                    case "refalla":
                    {
                        // These fields are read with the indexer, so a missing key throws and ends
                        // in the catch below, which logs it and sends a "fel" message.
                        string lage = m["lage"] as string ?? "auto"; double v = Dbl(m["varde"]);
                        var mo = motor;
                        _ = Task.Run(() =>
                        {
                            try { mo?.SattRefAlla(lage, v); }
                            catch (Exception ex) { Fel.Logg("refalla: " + ex); }
                        });
                        break;
                    }
                    case "bild":
                    {
                        int id = Int(m, "id"); double t = Dbl(m["t"]);
                        int w = Int(m, "w"), h = Int(m, "h");
                        m.TryGetValue("nr", out var nrv);
                        // The request number is echoed back unchanged in kind: a string stays a
                        // string and a number is rounded, so the page can match the reply.
                        string nr = nrv is string sv ? Json.S(sv) : Json.N(Dbl(nrv), 0);
                        var mo = motor;
                        _ = Task.Run(() =>
                        {
                            byte[] bild = null;
                            // Size is capped at 1920×1080. With no engine or on failure, a null
                            // image is still sent, so every request gets an answer.
                            try { bild = mo?.Bild(id, t, Math.Min(1920, w), Math.Min(1080, h)); }
                            catch (Exception ex) { Fel.Logg("bild: " + ex); }
                            Skicka("{\"typ\":\"bild\",\"nr\":" + nr + ",\"data\":" +
                                (bild == null ? "null" : "\"data:image/jpeg;base64," + Convert.ToBase64String(bild) + "\"") + "}");
                        });
                        break;
                    }
                    case "visa":
                    {
                        // Opens Explorer with the file selected. Nothing happens if no engine
                        // exists, the id is unknown or the file is gone.
                        var rad = motor?.Filmer.FirstOrDefault(x => x.Id == Int(m, "id"));
                        if (rad != null && File.Exists(rad.Vag))
                            Process.Start("explorer.exe", "/select,\"" + rad.Vag + "\"");
                        break;
                    }
                    case "spara":
                        Spara(m["format"] as string, m["namn"] as string, m["innehall"] as string); break;
                }
            }
            catch (Exception ex) { Fel.Logg("meddelande " + typ + ": " + ex); Skicka("{\"typ\":\"fel\",\"text\":" + Json.S(ex.Message) + "}"); }
        }

        static int Int(Dictionary<string, object> m, string k)
        {
            // Example: 3.6 gives 4; a missing or null key gives 0.
            return m.TryGetValue(k, out var v) && v != null ? (int)Math.Round(Dbl(v)) : 0;
        }
        /// <summary>
        /// Invariant culture lets strings such as "1.5" parse with a dot whatever the system locale
        /// is.
        /// </summary>
        static double Dbl(object v) { return v == null ? 0 : Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// True unless the key holds the boolean false. A missing key or a non-boolean value counts
        /// as true.
        /// </summary>
        static bool Flagga(Dictionary<string, object> m, string k) { return !(m.TryGetValue(k, out var v) && v is bool b) || b; }

        // ---------- dialogerna ----------

        void BytMapp()
        {
            using (var d = new FolderBrowserDialog())
            {
                d.Description = "Välj mappen med filmerna (undermapparna tas med)";
                d.ShowNewFolderButton = false; d.SelectedPath = mapp;
                // Nothing changes if the dialog is cancelled or the chosen folder does not exist.
                if (d.ShowDialog(this) == DialogResult.OK && Directory.Exists(d.SelectedPath))
                    VisaMapp(Path.GetFullPath(d.SelectedPath), "vald");
            }
        }

        void Spara(string format, string namn, string innehall)
        {
            // A save request without content is ignored without any reply.
            if (innehall == null) return;
            using (var d = new SaveFileDialog
            {
                Title = format == "csv" ? "Spara tabell" : "Spara rapport",
                Filter = format == "csv" ? "Tabell (*.csv)|*.csv" : "Rapport (*.html)|*.html",
                FileName = namn ?? "Dubblettkoll." + format,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                OverwritePrompt = true, AddExtension = true
            })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(d.FileName, innehall, new UTF8Encoding(false));
                Skicka("{\"typ\":\"sparad\",\"fil\":" + Json.S(d.FileName) + "}");
            }
        }

        // ffmpeg packas upp en gång per version under Bas och används därifrån.
        string PackaUppFfmpeg()
        {
            // The resource is opened before checking for an extracted copy, so a build without it
            // returns null even if an old extraction exists.
            using (Stream s = Inbaddad("ffmpeg/ffmpeg.exe.gz"))
            {
                if (s == null) return null;
                string katalog = Path.Combine(Bas, "ffmpeg", Version);
                string malfil = Path.Combine(katalog, "ffmpeg.exe");
                if (File.Exists(malfil)) return malfil;
                Directory.CreateDirectory(katalog);
                // Same temp-file-then-move scheme as PackaUppLoader, so a concurrent instance
                // never sees a half-written executable.
                string tmp = malfil + "." + Process.GetCurrentProcess().Id + ".tmp";
                using (var gz = new GZipStream(s, CompressionMode.Decompress))
                using (var ut = File.Create(tmp)) gz.CopyTo(ut);
                // Unix kör inte en fil utan körbiten.
                if (Environment.OSVersion.Platform == PlatformID.Unix) chmod(tmp, 0x1ED);
                try { File.Move(tmp, malfil); } catch (IOException) when (File.Exists(malfil)) { File.Delete(tmp); }
                // Only reached on a fresh extraction, because an existing ffmpeg returns earlier.
                using (Stream l = Inbaddad("ffmpeg/LICENS.txt"))
                    if (l != null) using (var ut = File.Create(Path.Combine(katalog, "LICENS.txt"))) l.CopyTo(ut);
                return malfil;
            }
        }

        /// <summary>
        /// P/Invoke binds on first call, so on Windows, where chmod is never called, libc is never
        /// loaded.
        /// </summary>
        [DllImport("libc")] static extern int chmod(string vag, int lage);

        void Avsluta()
        {
            try { motor?.Stoppa(); } catch { }
            // The engine gets up to 2.5 s to finish before Jobb.Stang closes the job, which ends
            // any ffmpeg processes still running.
            try { var mo = motor; if (mo != null) Task.Run(() => mo.Vanta()).Wait(2500); } catch { }
            Jobb.Stang();
        }
    }
}
