// Stand-in for the NuGet package Microsoft.Web.WebView2 (namespace Microsoft.Web.WebView2.Core):
// only the members that Dubblettkoll calls. Behind it stands Debian's Chromium in app mode,
// served over an HttpListener on 127.0.0.1; see WebView2.cs for the control.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string text) : base(text) { }
    }

    public enum CoreWebView2WebResourceContext { All }

    public class CoreWebView2Environment
    {
        static string laddarMapp;
        internal string Webblasare, Anvandardata;

        /// <summary>
        /// The folder is only stored: CreateAsync checks that WebView2Loader.dll exists there but
        /// loads nothing from it, whereas WebView2 loads its loader from that folder.
        /// </summary>
        public static void SetLoaderDllFolderPath(string mapp) { laddarMapp = mapp; }

        /// <summary>Finds Chromium: the folder given, else WEBVIEW2_BROWSER_EXECUTABLE_FOLDER, else PATH.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (laddarMapp != null && !File.Exists(Path.Combine(laddarMapp, "WebView2Loader.dll")))
                throw new DllNotFoundException("WebView2Loader.dll saknas i " + laddarMapp);
            // In place of the WebView2 Runtime, this looks for an executable named chromium, and
            // the task it returns is already complete.
            string mapp = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            var mappar = mapp != null ? new[] { mapp } : (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
            string exe = mappar.Where(m => m.Length > 0).Select(m => Path.Combine(m, "chromium")).FirstOrDefault(File.Exists);
            if (exe == null) throw new WebView2RuntimeNotFoundException("Chromium hittades inte");
            return Task.FromResult(new CoreWebView2Environment { Webblasare = exe, Anvandardata = userDataFolder });
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) =>
            new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
    }

    /// <summary>
    /// These settings are only stored and nothing in this stub passes them to Chromium, while in
    /// WebView2 they change the browser's behaviour.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsReputationCheckingRequired { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    /// <summary>
    /// Only Uri is present here; WebView2's request also carries the method, headers and content.
    /// </summary>
    public class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public string Headers { get; set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string json;
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { this.json = json; }

        /// <summary>The string the page posted; anything else throws, as in WebView2.</summary>
        public string TryGetWebMessageAsString() =>
            new JavaScriptSerializer().DeserializeObject(json) as string ?? throw new ArgumentException("Meddelandet är ingen sträng");
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2 : IDisposable
    {
        readonly CoreWebView2Environment env;
        readonly Control kontroll;
        readonly HttpListener lyssnare = new HttpListener();
        readonly int port;
        readonly List<Regex> filter = new List<Regex>();
        readonly List<HttpListenerResponse> strommar = new List<HttpListenerResponse>();
        readonly List<string> vantande = new List<string>();
        string ursprung = "";
        Process webblasare;
        bool stangd;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        /// <summary>
        /// This stub never raises NewWindowRequested, whereas WebView2 raises it when the page asks
        /// for a new window.
        /// </summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

        internal CoreWebView2(CoreWebView2Environment env, Control kontroll)
        {
            this.env = env; this.kontroll = kontroll;
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            lyssnare.Prefixes.Add("http://127.0.0.1:" + port + "/");
            lyssnare.Start();
            Task.Run(Lyssna);
        }

        /// <summary>
        /// The context argument is ignored here, unlike WebView2, which filters by resource context
        /// as well as by URI.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) =>
            filter.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));

        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e);
            // Once Chromium is running, later calls do nothing, while WebView2 navigates to the
            // new address.
            if (e.Cancel || (webblasare != null && !webblasare.HasExited)) return;
            var u = new Uri(uri);
            ursprung = u.GetLeftPart(UriPartial.Authority);
            Rectangle r = kontroll.RectangleToScreen(kontroll.ClientRectangle);
            string arg = "--app=" + Citat("http://127.0.0.1:" + port + u.PathAndQuery) +
                " --window-position=" + r.X + "," + r.Y + " --window-size=" + r.Width + "," + r.Height +
                (env.Anvandardata != null ? " --user-data-dir=" + Citat(env.Anvandardata) : "") +
                " --no-sandbox --test-type --no-first-run --disable-background-networking --disable-component-update --disable-sync " +
                Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS");
            webblasare = new Process { StartInfo = new ProcessStartInfo(env.Webblasare, arg) { UseShellExecute = false }, EnableRaisingEvents = true };
            // Chromium that ends by itself closes the window, as closing it would.
            webblasare.Exited += (s, a) => { if (!stangd) Pa(() => kontroll.FindForm()?.Close(), false); };
            webblasare.Start();
        }

        public void PostWebMessageAsJson(string json)
        {
            lock (strommar)
            {
                if (strommar.Count == 0) { vantande.Add(json); return; }
                foreach (var s in strommar.ToList()) Skriv(s, json);
            }
        }

        static string Citat(string s) => "\"" + s + "\"";

        void Skriv(HttpListenerResponse s, string json)
        {
            try
            {
                var b = Encoding.UTF8.GetBytes(json == null ? ":\n\n" : "data: " + json.Replace("\r", "").Replace("\n", "\ndata: ") + "\n\n");
                s.OutputStream.Write(b, 0, b.Length);
                s.OutputStream.Flush();
            }
            catch { strommar.Remove(s); }
        }

        // Runs a on the UI thread; a closed control ignores it.
        void Pa(Action a, bool vanta)
        {
            try { if (vanta) kontroll.Invoke(a); else kontroll.BeginInvoke(a); } catch (Exception) when (kontroll.IsDisposed || stangd) { }
        }

        async Task Lyssna()
        {
            while (!stangd)
            {
                HttpListenerContext k;
                try { k = await lyssnare.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => { try { Svara(k); } catch { try { k.Response.Abort(); } catch { } } });
            }
        }

        void Svara(HttpListenerContext k)
        {
            var fr = k.Request; var sv = k.Response;
            string sokvag = fr.Url.AbsolutePath;
            if (sokvag == "/__webview2/meddelande")
            {
                string json;
                using (var r = new StreamReader(fr.InputStream, Encoding.UTF8)) json = r.ReadToEnd();
                sv.StatusCode = 204; sv.Close();
                Pa(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json)), false);
                return;
            }
            if (sokvag == "/__webview2/strom")
            {
                sv.ContentType = "text/event-stream"; sv.SendChunked = true;
                sv.AddHeader("Cache-Control", "no-store");
                lock (strommar)
                {
                    strommar.Add(sv);
                    // A comment line sends the headers now, so that the page's EventSource opens.
                    Skriv(sv, null);
                    foreach (var j in vantande) Skriv(sv, j);
                    vantande.Clear();
                }
                return;
            }
            if (sokvag == "/__webview2.js")
            {
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("webview.js")) Skicka(sv, 200, "OK", "text/javascript; charset=utf-8", s);
                return;
            }
            var e = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = ursprung + fr.Url.PathAndQuery } };
            if (filter.Any(f => f.IsMatch(e.Request.Uri))) Pa(() => WebResourceRequested?.Invoke(this, e), true);
            var svar = e.Response;
            // A request that no handler answers gets a 404 here; in WebView2 it would go on to the
            // network as usual.
            if (svar == null) { Skicka(sv, 404, "Not Found", "text/plain", null); return; }
            string typ = null;
            foreach (var rad in (svar.Headers ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = rad.IndexOf(':');
                if (i <= 0) continue;
                string namn = rad.Substring(0, i).Trim(), varde = rad.Substring(i + 1).Trim();
                if (namn.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) typ = varde; else sv.AddHeader(namn, varde);
            }
            using (svar.Content) Skicka(sv, svar.StatusCode, svar.ReasonPhrase, typ, svar.Content);
        }

        // Writes the response; an HTML page gets the stand-in's script before its own.
        static void Skicka(HttpListenerResponse sv, int status, string orsak, string typ, Stream innehall)
        {
            var ms = new MemoryStream();
            innehall?.CopyTo(ms);
            byte[] b = ms.ToArray();
            if (typ != null && typ.StartsWith("text/html"))
            {
                string s = Encoding.UTF8.GetString(b);
                int h = s.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
                int i = h < 0 ? 0 : s.IndexOf('>', h) + 1;
                b = Encoding.UTF8.GetBytes(s.Insert(i, "<script src=\"/__webview2.js\"></script>"));
            }
            sv.StatusCode = status; sv.StatusDescription = orsak ?? "";
            if (typ != null) sv.ContentType = typ;
            sv.ContentLength64 = b.Length;
            sv.OutputStream.Write(b, 0, b.Length);
            sv.Close();
        }

        public void Dispose()
        {
            stangd = true;
            try { if (webblasare != null && !webblasare.HasExited) webblasare.Kill(); } catch { }
            lock (strommar) { foreach (var s in strommar) try { s.Abort(); } catch { } strommar.Clear(); }
            try { lyssnare.Close(); } catch { }
        }
    }
}
