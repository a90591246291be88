/*
 * Starts a Windows Forms app. It first registers a resolver that loads dependent assemblies from
 * embedded resources, then installs handlers that log unhandled exceptions and show them in a
 * message box. It picks a root folder from the first argument, or else the executable's folder.
 * Kor shows a borderless splash first, then after a short timer creates the main window and makes
 * it the application context's main form. Startbild.aktiv is the shared static handle that lets
 * Klar and StangNu reach the current splash, and Fel.Visa closes the splash before showing an
 * error box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using Timer = System.Windows.Forms.Timer;


namespace Dubblettkoll
{
static class Program
{
	public const string Namn   = "Dubblettkoll";
	public const string Marke  = "";
	public const string MappNamn = "Dubblettkoll";
	public const string Utvecklare = "Utvecklat av Erik Lindqvist";
	public const string Villkor =
		"Dubblettkoll levereras i befintligt skick, utan garantier." +
		" Programvaran får användas och spridas fritt så länge anslaget stannar vid originalet i dess befintliga skick:" +
		" den som kopierar, ändrar, eller emulerar beteende eller syfte i ny programvara" +
		" ansvarar själv för vad som framställts med detta arbete.";
	public const string Anvandning =
		"Dubblettkoll levereras i befintligt skick, utan garantier.";
	public const string RapportFot = "utvecklat av Erik Lindqvist";
	public static readonly string Version =
		Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
	/// <summary>
	/// Caches assemblies already loaded, keyed by simple name and ignoring case, so repeated
	/// resolve requests for one name return the same Assembly instead of loading the bytes again.
	/// </summary>
	static readonly Dictionary<string, Assembly> laddade =
		new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

	[STAThread]
	static void Main(string[] args)
	{
		// The resolver must be attached before any embedded dependency is needed; Kor is
		// NoInlining so the JIT does not pull its types into Main before this handler exists.
		AppDomain.CurrentDomain.AssemblyResolve += LaddaInbaddad;
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		// CatchException sends UI-thread exceptions to ThreadException instead of the default
		// dialog.
		Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
		Application.ThreadException += (s, e) => Fel.Visa("Något gick fel", e.Exception);
		AppDomain.CurrentDomain.UnhandledException += (s, e) => Fel.Visa("Något gick fel",
			e.ExceptionObject as Exception ?? new Exception("okänt fel"));
		// kalla is "arg" when the first argument named an existing folder or file, and "exe"
		// otherwise.
		string rotArg = null, kalla = "exe";
		if (args.Length > 0)
		{
			// A file path yields its containing folder; a path that exists neither as folder nor
			// as file is ignored.
			string a = args[0].Trim('"');
			if (Directory.Exists(a)) rotArg = Path.GetFullPath(a);
			else if (File.Exists(a)) rotArg = Path.GetDirectoryName(Path.GetFullPath(a));
			if (rotArg != null) kalla = "arg";
		}
		string rot = rotArg ?? Path.GetDirectoryName(Application.ExecutablePath);
		Kor(rot, kalla);
	}

	// egen ApplicationContext: huvudfönstret får ta över när det är klart
	[MethodImpl(MethodImplOptions.NoInlining)]
	static void Kor(string mapp, string kalla)
	{
		// A bare context lets the message loop run before any main form exists; setting MainForm
		// later ends the loop when that window closes.
		var ctx = new ApplicationContext();
		var sb = new Startbild();
		sb.Show();
		// The delay lets the splash appear and paint before the main window is built on the same
		// UI thread.
		var t = new Timer { Interval = 350 };
		t.Tick += (s, e) =>
		{
			// Stopping at once makes this a one-shot tick.
			t.Stop(); t.Dispose();
			var start = new Fonster(mapp, kalla);
			ctx.MainForm = start;
			start.Show();
			if (!sb.IsDisposed) sb.BringToFront();
		};
		t.Start();
		Application.Run(ctx);
	}

	/// <summary>
	/// Returns null when no "dll/&lt;name&gt;.dll" resource exists, so resolution fails as it
	/// normally would.
	/// </summary>
	static Assembly LaddaInbaddad(object sender, ResolveEventArgs e)
	{
		string namn = new AssemblyName(e.Name).Name;
		// The lock makes lookup, load and store one step, so concurrent requests for a name load
		// it once.
		lock (laddade)
		{
			Assembly dll;
			if (laddade.TryGetValue(namn, out dll)) return dll;
			var asm = Assembly.GetExecutingAssembly();
			using (var s = asm.GetManifestResourceStream("dll/" + namn + ".dll"))
			{
				if (s == null) return null;
				var buf = new MemoryStream();
				s.CopyTo(buf);
				dll = Assembly.Load(buf.ToArray());
				laddade[namn] = dll;
				return dll;
			}
		}
	}
}

// oväntade fel loggas i %LOCALAPPDATA%
static class Fel
{
	public static readonly string Mapp = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Program.Namn);

	/// <summary>
	/// Every exception is swallowed, so a failed write cannot raise a new error inside an error
	/// handler.
	/// </summary>
	public static void Logg(string text)
	{
		try
		{
			Directory.CreateDirectory(Mapp);
			File.AppendAllText(Path.Combine(Mapp, "fel.log"),
				DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + "\r\n");
		}
		catch { }
	}

	public static void Visa(string rubrik, Exception e)
	{
		Logg(rubrik + "\r\n" + (e == null ? null : e.ToString()) + "\r\n");
		// Non-interactive sessions only get the log entry.
		if (!Environment.UserInteractive) return;
		// The splash is TopMost, so it is closed first to keep it from covering the message box.
		Startbild.StangNu();
		try
		{
			MessageBox.Show(e.Message + "\n\n" + e.GetType().Name,
				Program.Namn + ": " + rubrik, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
		catch { }
	}
}

// startbild utan ram, inte i taskbaren
class Startbild : Form
{
	static readonly Color Bg = Color.FromArgb(15, 17, 19), Ram = Color.FromArgb(53, 59, 66),
		Linje = Color.FromArgb(42, 47, 53), Ljus = Color.FromArgb(228, 230, 233),
		Dov = Color.FromArgb(141, 148, 156), Dovare = Color.FromArgb(95, 102, 110),
		Stapel = Color.FromArgb(0xB8, 0xBE, 0xC6);
	/// <summary>
	/// The most recently constructed splash; on close it is cleared only if it still points to that
	/// instance.
	/// </summary>
	static Startbild aktiv;
	/// <summary>
	/// DPI scale, never below 1; at 144 DPI it is 1.5, so the 560×272 layout becomes 840×408.
	/// </summary>
	readonly float s;
	readonly Image ikon;
	Form agare;
	bool redo, stanger;
	readonly Timer klocka = new Timer { Interval = 16 };
	readonly DateTime visad = DateTime.Now;
	float fas;

	public Startbild()
	{
		aktiv = this;
		using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) s = Math.Max(1f, g.DpiX / 96f);
		FormBorderStyle = FormBorderStyle.None;
		StartPosition = FormStartPosition.CenterScreen;
		ShowInTaskbar = false;
		TopMost = true;
		Text = Program.Namn;
		Size = new Size((int)(560 * s), (int)(272 * s));
		BackColor = Bg;
		DoubleBuffered = true;
		// Steg raises opacity by 0.12 per tick, reaching 1 after nine ticks, about 144 ms.
		Opacity = 0;
		// If the icon cannot be read, ikon stays null and OnPaint skips it.
		try
		{
			var asm = Assembly.GetExecutingAssembly();
			using (var s2 = asm.GetManifestResourceStream("web/ikon.png"))
			using (var buf = new MemoryStream())
			{
				s2.CopyTo(buf); buf.Position = 0;
				using (var img = Image.FromStream(buf)) ikon = new Bitmap(img);
			}
		}
		catch { }
		klocka.Tick += (o, e) => Steg();
		Click += (o, e) => stanger = true;
		FormClosed += (o, e) => { klocka.Stop(); if (aktiv == this) aktiv = null;
			// Hands focus back to the main window once the splash is gone.
			try { if (agare != null && !agare.IsDisposed) agare.Activate(); } catch { } };
		klocka.Start();
	}

	/// <summary>
	/// The splash does not close here: Steg starts the fade once redo is set and 1.6 seconds have
	/// passed.
	/// </summary>
	public static void Klar(Form huvud)
	{
		var a = aktiv; if (a == null) return;
		a.agare = huvud; a.redo = true;
	}

	public static void StangNu()
	{
		var a = aktiv;
		if (a == null || a.IsDisposed) return;
		// Marshals to the UI thread when called from another thread, such as the AppDomain
		// exception handler.
		try { if (a.InvokeRequired) a.BeginInvoke((Action)a.Close); else a.Close(); }
		catch { }
	}

	void Steg()
	{
		// Advances by the nominal 0.016 s per tick, not by measured time.
		fas += klocka.Interval / 1000f;
		if (stanger)
		{
			// Fading by 0.1 per tick closes the form after about ten ticks.
			Opacity = Math.Max(0, Opacity - 0.1);
			if (Opacity <= 0.02) Close();
		}
		else
		{
			if (Opacity < 1) Opacity = Math.Min(1, Opacity + 0.12);
			double sek = (DateTime.Now - visad).TotalSeconds;
			if ((redo && sek >= 1.6) || sek >= 15.0) stanger = true;
		}
		// Only the bottom strip where the bar moves is repainted.
		Invalidate(new Rectangle(0, Height - (int)(5 * s), Width, (int)(5 * s)));
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		Graphics g = e.Graphics;
		g.SmoothingMode = SmoothingMode.AntiAlias;
		g.InterpolationMode = InterpolationMode.HighQualityBicubic;
		g.PixelOffsetMode = PixelOffsetMode.HighQuality;
		g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
		g.Clear(Bg);
		using (var pen = new Pen(Ram)) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
		StringFormat typo = StringFormat.GenericTypographic;
		float x = 40 * s, ikonPx = 96 * s, y = 40 * s;
		if (ikon != null) g.DrawImage(ikon, new RectangleF(x - 4 * s, y, ikonPx, ikonPx));
		float tx = x + ikonPx + 20 * s;
		using (var fm = new Font("Segoe UI Semibold", 13 * s, GraphicsUnit.Pixel))
		using (var b = new SolidBrush(Dov))
			if (Program.Marke.Length > 0) MedTeckenavstand(g, Program.Marke, fm, b, tx + 2 * s, y + 12 * s, 4.5f * s);
		using (var f1 = new Font("Segoe UI Semibold", 40 * s, GraphicsUnit.Pixel))
		using (var b1 = new SolidBrush(Ljus))
			g.DrawString(Program.Namn, f1, b1, tx, y + 22 * s, typo);
		using (var f2 = new Font("Consolas", 12 * s, GraphicsUnit.Pixel))
		using (var b2 = new SolidBrush(Dovare))
			g.DrawString("Version " + Program.Version, f2, b2, tx + 2 * s, y + 76 * s, typo);
		float linjeY = 164 * s;
		using (var pen = new Pen(Linje, Math.Max(1f, s))) g.DrawLine(pen, x, linjeY, Width - x, linjeY);
		using (var fm1 = new Font("Segoe UI", 13 * s, GraphicsUnit.Pixel))
		{
			using (var b3 = new SolidBrush(Dov)) g.DrawString(Program.Utvecklare, fm1, b3, x, linjeY + 18 * s, typo);
			if (Program.Marke.Length > 0)
			using (var b4 = new SolidBrush(Dovare)) g.DrawString(Program.Marke, fm1, b4, x, linjeY + 42 * s, typo);
		}
		// glidande stapel längst ner
		float bw = Width * 0.22f, sx = ((fas * 0.6f) % 1.3f - 0.22f) * Width;
		// sx runs from -0.22 to 1.08 times the width, then wraps, so the bar slides fully off both
		// edges; at fas = 1 it is (0.6 - 0.22) × width = 0.38 × width.
		using (var b = new SolidBrush(Stapel)) g.FillRectangle(b, sx, Height - 3 * s, bw, 2 * s);
	}

	/// <summary>
	/// Draws one character at a time, advancing x by each character's measured width plus mellan to
	/// widen letter spacing.
	/// </summary>
	static void MedTeckenavstand(Graphics g, string t, Font f, Brush b, float x, float y, float mellan)
	{
		StringFormat typo = StringFormat.GenericTypographic;
		foreach (char c in t)
		{
			string st = c.ToString();
			g.DrawString(st, f, b, x, y, typo);
			x += g.MeasureString(st, f, PointF.Empty, typo).Width + mellan;
		}
	}
}
}
