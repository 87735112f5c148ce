using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

// Lecture de la bande "date - Médecin -" par reconnaissance de texte du moteur Windows.
//
// L'OCR est DIRECT sur l'image agrandie, sans mise en noir et blanc ni autre traitement :
// les retours à la ligne du texte reconnu sont remplacés par des espaces.

internal static class BandOcr
{
    public static string Recognize(Bitmap src) { return Recognize(src, 3); }

    public static string Recognize(Bitmap src, int scale)
    {
        // Input that is too small returns an empty string.
        if (src == null || src.Width < 10 || src.Height < 8) return string.Empty;
        if (scale < 1) scale = 1;
        try
        {
            // Math.Max keeps the target at least 1×1. At the default scale of 3, a 100×20 band
            // becomes 300×60.
            using (Bitmap big = new Bitmap(Math.Max(1, src.Width * scale), Math.Max(1, src.Height * scale)))
            using (Graphics g = Graphics.FromImage(big))
            {
                // Agrandissement continu, sans mise en noir et blanc.
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(src, 0, 0, big.Width, big.Height);
                string raw = OcrHelper.Recognize(big);
                // An unavailable OCR (null) also becomes an empty string here. Line breaks
                // collapse to one space, so "a\r\nb" gives "a b".
                return raw != null ? Regex.Replace(raw, @"[\r\n]+", " ").Trim() : string.Empty;
            }
        }
        catch { return string.Empty; }
    }
}

/// <summary>Lecture du champ Médecin depuis l'écran du logiciel.</summary>
internal static class Reader
{
    // ------------------------------------------------------------ fenêtre

    /// <summary>
    /// Fenêtre principale du processus : visible, de taille normale, ou réduite mais avec un login
    /// médecin dans son titre. Un titre avec login l'emporte, puis la plus grande surface.
    /// </summary>
    public static MainWin FindMain(string proc, string cls, out bool procAlive)
    {
        procAlive = false;
        System.Collections.Generic.HashSet<uint> pids = new System.Collections.Generic.HashSet<uint>();
        try
        {
            foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName(
                string.IsNullOrEmpty(proc) ? Logiciel.Proc : proc))
            {
                // A process can exit between listing and reading its Id; it is then skipped.
                try { pids.Add((uint)p.Id); } catch { }
                p.Dispose();
            }
        }
        catch { }
        if (pids.Count == 0) return null;
        // procAlive becomes true as soon as a process exists, even if none of its windows
        // qualifies. Read() relies on this to tell "no_window" apart from "closed".
        procAlive = true;

        MainWin best = null;
        long bestScore = -1;
        Native.EnumWindows(delegate (IntPtr h, IntPtr l)
        {
            uint pid; Native.GetWindowThreadProcessId(h, out pid);
            // Returning true continues the enumeration. Windows of other processes are skipped,
            // not treated as the end.
            if (pid == 0 || !pids.Contains(pid)) return true;
            if (!Native.IsWindowVisible(h)) return true;
            if (!string.IsNullOrEmpty(cls))
            {
                System.Text.StringBuilder cb = new System.Text.StringBuilder(256);
                Native.GetClassName(h, cb, cb.Capacity);
                // The class name must match exactly, including case.
                if (cb.ToString() != cls) return true;
            }
            Native.RECT r;
            if (!Native.GetWindowRect(h, out r)) return true;
            System.Text.StringBuilder tb = new System.Text.StringBuilder(512);
            Native.GetWindowText(h, tb, tb.Capacity);
            string title = tb.ToString();
            bool icon = Native.IsIconic(h);
            bool hasLogin = TitleHasLogin(title);
            int w = r.R - r.L, hh = r.B - r.T;
            // A minimized window counts only if its title carries a login, because its size says
            // nothing.
            if (icon && !hasLogin) return true;
            // Hors réduction, une fenêtre trop petite n'est pas la fenêtre principale.
            if (!icon && (w < 200 || hh < 200)) return true;
            // The login bonus of 2^40 (about 1.1e12) is larger than any window area. For example,
            // 3840×2160 is 8,294,400. So any window with a login beats any window without one. A
            // minimized window adds no area, so a visible login window beats a minimized one.
            long score = (hasLogin ? (1L << 40) : 0) + (icon ? 0 : (long)w * hh);
            // The comparison is strict, so on equal scores the first window enumerated is kept.
            if (score > bestScore)
            {
                bestScore = score;
                best = new MainWin();
                best.Hwnd = h;
                best.Rect = Rectangle.FromLTRB(r.L, r.T, r.R, r.B);
                best.Iconic = icon;
                best.Title = title;
                best.HasLogin = hasLogin;
            }
            return true;
        }, IntPtr.Zero);
        return best;
    }

    /// <summary>Rectangle du logiciel, ou false s'il n'est pas à l'écran (absent ou réduit).</summary>
    public static bool TryGetOplusRect(out Native.RECT rect, out IntPtr hwnd)
    {
        rect = new Native.RECT();
        hwnd = IntPtr.Zero;
        bool alive;
        MainWin w = FindMain(Logiciel.Proc, Logiciel.Cls, out alive);
        // A minimized window counts as not on screen even though it was found.
        if (w == null || w.Iconic) return false;
        hwnd = w.Hwnd;
        rect.L = w.Rect.Left; rect.T = w.Rect.Top; rect.R = w.Rect.Right; rect.B = w.Rect.Bottom;
        return true;
    }

    /// <summary>
    /// Vrai si le titre de la fenêtre porte un login de médecin du poste (re_- nm_- dl_- etc.).
    /// Quand la config liste des médecins, c'est cette liste qui sert de filtre.
    /// </summary>
    public static bool TitleHasLogin(string title)
    {
        PosteConfig cfg = PosteConfig.Current;
        // When doctors are configured, their list replaces the built-in pattern entirely. The
        // pattern is then never consulted.
        if (cfg != null && cfg.Medecins.Count > 0)
            return cfg.AnyLoginInTitle(title);
        return RxLogin.IsMatch(title ?? string.Empty);
    }

    /// <summary>
    /// Le login du médecin tel qu'il figure dans le titre de la fenêtre principale, en minuscules
    /// (« re_-POSTE1 » donne « re »). Vide s'il n'y en a pas.
    /// </summary>
    public static string LoginFromTitle(string title)
    {
        PosteConfig cfg = PosteConfig.Current;
        if (cfg != null && cfg.Medecins.Count > 0)
            return cfg.KeyFromTitle(title);
        if (string.IsNullOrEmpty(title)) return string.Empty;
        Match m = RxLogin.Match(title);
        if (!m.Success) return string.Empty;
        // With IgnoreCase, "RE_-POSTE1" also yields "re". Only the first match is used.
        return m.Groups["login"].Value.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// La fenêtre du logiciel médical pour un champ donné, en la cherchant s'il a son propre processus.
    /// </summary>
    /// <remarks>
    /// Quand le processus du champ est vide ou celui du logiciel médical, la fenêtre de l'appelant est réutilisée.
    /// </remarks>
    public static MainWin IdentityWindow(IdentiteConfig cfg, MainWin oplus)
    {
        // The process name is compared case-insensitively, so "OPLUS.exe"-style casing still
        // reuses the caller's window.
        if (cfg == null || string.IsNullOrEmpty(cfg.ProcName)
            || cfg.ProcName.Equals(Logiciel.Proc, StringComparison.OrdinalIgnoreCase))
        {
            return oplus;
        }
        bool alive;
        return FindMain(cfg.ProcName, cfg.WinClass, out alive);
    }

    // login d'un médecin dans un titre de fenêtre, utilisé par TitleHasLogin et LoginFromTitle.
    static readonly Regex RxLogin = new Regex(@"\b(?<login>re|nm|dl|vr|am)_-", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static Dossier Read()
    {
        Dossier d = new Dossier();
        d.OplusOpen = false;
        d.Login = string.Empty;
        bool alive;
        MainWin w = FindMain(Logiciel.Proc, Logiciel.Cls, out alive);
        d.ProcAlive = alive;
        if (w == null)
        {
            d.Note = alive ? "no_window" : "closed";
            return d;
        }
        d.OplusOpen = true;

        // Le médecin connecté est lu dans la ZONE MÉDECIN ; à défaut, dans le titre de la fenêtre.
        string zone = null;
        // Any failure reading the zone falls back to the title login.
        try { zone = MedecinZone.Lire(w); } catch { zone = null; }
        d.Login = !string.IsNullOrEmpty(zone) ? zone : LoginFromTitle(w.Title);

        // The login is still reported for a minimized window, but Contexte stays null.
        if (w.Iconic)
        {
            d.Minimized = true;
            d.Note = "minimized";
            return d;
        }

        // Contexte = fenêtre + titre. Changer de patient change titre ou état d'enregistrement.
        d.Contexte = Contexte(w.Hwnd, w.Title);
        return d;
    }

    public static string Contexte(IntPtr hwnd, string titre)
    {
        using (System.Security.Cryptography.SHA256 sha =
            System.Security.Cryptography.SHA256.Create())
        {
            byte[] b = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
                hwnd.ToInt64().ToString() + "\n" + (titre ?? string.Empty)));
            // Only the first 8 bytes of SHA-256 are kept, giving 16 hex characters. The handle is
            // part of the input, so the same title in another window gives another context.
            return BitConverter.ToString(b, 0, 8).Replace("-", string.Empty);
        }
    }

    public static void ForgetCache() { }
}

internal sealed class MainWin
{
    public IntPtr Hwnd;
    public Rectangle Rect;
    public bool Iconic;
    public bool HasLogin;
    public string Title = string.Empty;
}

/// <summary>Capture d'une fenêtre de fond, même derrière une autre fenêtre ou partiellement hors écran.</summary>
internal static class WindowCapture
{
    /// <summary>Zone de la fenêtre (coords fenêtre) avec repli sur le rendu d'écran pour les surfaces GDI/GPU.</summary>
    public static Bitmap Region(IntPtr hwnd, Rectangle winRect, Rectangle rel, string pref, out string method)
    {
        method = "none";
        // rel is clipped to the window's own size. A rel entirely outside gives an empty rectangle
        // and returns null.
        rel.Intersect(new Rectangle(0, 0, winRect.Width, winRect.Height));
        if (rel.Width < 4 || rel.Height < 4) return null;
        if (pref != "screen" && hwnd != IntPtr.Zero)
        {
            try
            {
                // The canvas only reaches rel's bottom-right corner. PrintWindow draws from the
                // window origin, and anything beyond the canvas is dropped.
                using (Bitmap canvas = new Bitmap(rel.Right, rel.Bottom, System.Drawing.Imaging.PixelFormat.Format32bppRgb))
                {
                    bool ok;
                    using (Graphics g = Graphics.FromImage(canvas))
                    {
                        IntPtr hdc = g.GetHdc();
                        try { ok = Native.PrintWindow(hwnd, hdc, 0u); }
                        finally { g.ReleaseHdc(hdc); }
                    }
                    if (ok)
                    {
                        Bitmap cut = canvas.Clone(rel, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        // An all-black result is treated as a failed render and falls through to
                        // the screen capture.
                        if (!AllBlack(cut)) { method = "window"; return cut; }
                        cut.Dispose();
                    }
                }
            }
            catch { /* repli écran ci-dessous */ }
        }
        try
        {
            method = "screen";
            // winRect's position turns window-relative coordinates into screen coordinates.
            return PixelSig.Capture(new Rectangle(winRect.X + rel.X, winRect.Y + rel.Y, rel.Width, rel.Height));
        }
        catch { method = "none"; return null; }
    }

    static bool AllBlack(Bitmap b)
    {
        // This samples a grid of roughly 24×6 points rather than every pixel. For 240×60, the step
        // is 10 both ways. Channels up to 8 still count as black.
        int sx = Math.Max(1, b.Width / 24), sy = Math.Max(1, b.Height / 6);
        for (int y = 0; y < b.Height; y += sy)
            for (int x = 0; x < b.Width; x += sx)
            {
                Color c = b.GetPixel(x, y);
                if (c.R > 8 || c.G > 8 || c.B > 8) return false;
            }
        return true;
    }
}

/// <summary>
/// Zone physique du médecin connecté (sélecteur du logiciel médical), enregistrée dans son propre fichier.
/// Coordonnées de l'écran, jamais de donnée patient.
/// </summary>
internal sealed class IdentiteConfig
{
    public int WinW;               // largeur de la fenêtre à la capture : repère d'étirement du contenu
    public int WinH;
    public Rectangle Zone;         // le sélecteur tout entier
    public bool HasId;

    /// <summary>Login courant de ce champ au calibrage, ou vide si aucun n'est connecté.</summary>
    public string Login = string.Empty;
    /// <summary>
    /// Processus du logiciel médical pour ce champ, s'il en a un propre (vide sinon).
    /// </summary>
    public string ProcName = string.Empty;        // processus propre à ce champ (vide = celui du logiciel médical)
    public string WinClass = string.Empty;        // et sa classe de fenêtre
    public string Capture = "window";   // capture du sélecteur : "window" (PrintWindow) ou "screen"
    public string CreatedLocal = string.Empty;
}

internal static class IdentiteStore
{
    /// <summary>Purge : les fichiers identite_*.xml et leurs temporaires disparaissent.</summary>
    public static int SupprimerZonesPatient()
    {
        int n = 0;
        try
        {
            string dir = Paths.ConfigDir();
            if (!System.IO.Directory.Exists(dir)) return 0;
            // The trailing "*" also matches leftover "identite_*.xml.tmp" files.
            foreach (string f in System.IO.Directory.GetFiles(dir, "identite_*.xml*"))
            {
                try { System.IO.File.Delete(f); n++; }
                catch { }
            }
        }
        catch { }
        return n;
    }

    public static IdentiteConfig LoadFile(string path)
    {
        try
        {
            if (path == null || !System.IO.File.Exists(path)) return null;
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.Load(path);
            System.Xml.XmlElement e = doc.DocumentElement;
            IdentiteConfig c = new IdentiteConfig();
            c.Login = Attr(e, "login");
            c.ProcName = Attr(e, "process");
            c.WinClass = Attr(e, "class");
            c.WinW = Int(Attr(e, "winW"));
            c.WinH = Int(Attr(e, "winH"));
            c.Zone = Rect(Attr(e, "zone"));
            // Any value other than "screen", including a missing one, means "window".
            c.Capture = Attr(e, "capture") == "screen" ? "screen" : "window";
            c.HasId = Attr(e, "hasId") == "1";
            c.CreatedLocal = Attr(e, "created");
            // Fichier enregistré en pixels logiques : conversion en pixels physiques.
            if (Attr(e, "pixels") != "physiques" && Dpi.F > 1.01f)
            {
                c.Zone = Dpi.Physique(c.Zone);
                c.WinW = Dpi.S(c.WinW);
                c.WinH = Dpi.S(c.WinH);
            }
            // A zone that is too small, or unparsable, is rejected the same way as a missing file.
            if (c.Zone.Width < 16 || c.Zone.Height < 8) return null;
            return c;
        }
        catch { return null; }
    }

    /// <summary>Enregistrement atomique : temporaire, puis remplacement du fichier existant.</summary>
    public static void SaveFile(IdentiteConfig c, string path)
    {
        if (path == null) throw new InvalidOperationException("login");
        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
        System.Xml.XmlElement e = doc.CreateElement("identite");
        doc.AppendChild(e);
        e.SetAttribute("version", "1");
        e.SetAttribute("login", c.Login ?? string.Empty);
        e.SetAttribute("process", c.ProcName ?? string.Empty);
        e.SetAttribute("class", c.WinClass ?? string.Empty);
        e.SetAttribute("winW", c.WinW.ToString());
        e.SetAttribute("winH", c.WinH.ToString());
        e.SetAttribute("zone", c.Zone.X + "," + c.Zone.Y + "," + c.Zone.Width + "," + c.Zone.Height);
        e.SetAttribute("capture", c.Capture ?? "window");
        e.SetAttribute("hasId", c.HasId ? "1" : "0");
        e.SetAttribute("pixels", "physiques");
        e.SetAttribute("created", c.CreatedLocal ?? string.Empty);
        e.AppendChild(doc.CreateComment(" Zone du medecin connecte (coordonnees seulement, aucune donnee patient). "));
        string tmp = path + ".tmp";
        doc.Save(tmp);
        // Remplacement atomique : le fichier n'est jamais vu vide
        if (System.IO.File.Exists(path)) System.IO.File.Replace(tmp, path, null);
        else System.IO.File.Move(tmp, path);
    }

    /// <summary>
    /// La position de la zone relevée sur la géométrie de calibrage est rapportée à la fenêtre vue
    /// maintenant, si sa taille a changé ; la taille de la zone reste la même.
    /// </summary>
    public static Rectangle ToWindow(IdentiteConfig c, Rectangle win)
    {
        // Without calibration geometry, or with an unchanged window size, the stored zone is
        // returned as is.
        if (c.WinW <= 0 || c.WinH <= 0 || (win.Width == c.WinW && win.Height == c.WinH)) return c.Zone;
        double sx = (double)win.Width / c.WinW, sy = (double)win.Height / c.WinH;
        // For example, X 300 calibrated at width 1000 becomes 360 in a 1200-wide window. Width and
        // height are not scaled.
        return new Rectangle((int)Math.Round(c.Zone.X * sx), (int)Math.Round(c.Zone.Y * sy),
            c.Zone.Width, c.Zone.Height);
    }

    static string Attr(System.Xml.XmlElement e, string n) { return e.HasAttribute(n) ? e.GetAttribute(n) : string.Empty; }
    static int Int(string s) { int v; return int.TryParse(s, out v) ? v : 0; }
    static Rectangle Rect(string s)
    {
        string[] p = (s ?? string.Empty).Split(',');
        // Any part count other than 4 yields Rectangle.Empty, which LoadFile then rejects through
        // its size check.
        if (p.Length != 4) return Rectangle.Empty;
        return new Rectangle(Int(p[0]), Int(p[1]), Int(p[2]), Int(p[3]));
    }
}

/// <summary>Dernier statut publié des zones physiques.</summary>
internal static class ZoneStatus
{
    public static bool PortOk, MedOk;
    public static DateTime PortAt = DateTime.MinValue, MedAt = DateTime.MinValue;
    public static string MedNom = string.Empty;
}

/// <summary>
/// Cadre clignotant (rouge / orange) autour d'une zone, avec une pastille de légende, le temps du
/// calibrage. Overlay sans bordure, TopMost, jamais activé, traversé par les clics, fermé après le
/// délai donné. Transparence par couleur clé (magenta) : seuls le cadre et la pastille sont opaques.
/// </summary>
internal sealed class ZoneHighlight : System.Windows.Forms.Form
{
    readonly Rectangle _box;
    readonly Rectangle _cap;
    readonly string _caption;
    int _ticks;
    readonly System.Windows.Forms.Timer _t = new System.Windows.Forms.Timer();
    public ZoneHighlight(Rectangle zone, string caption, int ms)
    {
        Marque.Iconiser(this);
        _caption = caption;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        StartPosition = System.Windows.Forms.FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.Magenta;
        TransparencyKey = Color.Magenta;
        DoubleBuffered = true;
        int pad = Dpi.S(6), capH = Dpi.S(26);
        Rectangle vs = System.Windows.Forms.SystemInformation.VirtualScreen;
        Rectangle box = Rectangle.Inflate(zone, pad, pad);
        int capW;
        using (Font mesure = Dpi.Font("Segoe UI", 10f, FontStyle.Bold))
            capW = Math.Max(Dpi.S(160), System.Windows.Forms.TextRenderer.MeasureText(caption, mesure).Width + Dpi.S(20));
        // Pastille au-dessus du cadre quand la place existe, sinon en dessous.
        bool above = box.Top - capH >= vs.Top;
        Rectangle whole = Rectangle.Union(box, new Rectangle(box.X,
            above ? box.Top - capH : box.Bottom, capW, capH));
        Bounds = whole;
        // The box is made relative to the form, and shrunk by 1 so DrawRectangle's right and
        // bottom edges stay inside.
        _box = new Rectangle(box.X - whole.X, box.Y - whole.Y, box.Width - 1, box.Height - 1);
        _cap = new Rectangle(0, above ? 0 : whole.Height - capH, capW, capH);
        _t.Interval = 250;
        // There are at least 4 ticks, so the overlay stays at least 1 s. For example, 3000 ms
        // gives 12 ticks.
        int max = Math.Max(4, ms / 250);
        // On an error the timer stops, so the same exception is not logged every 250 ms.
        _t.Tick += delegate { try { _ticks++; if (_ticks >= max) { _t.Stop(); Close(); return; } Invalidate(); } catch (Exception ex) { _t.Stop(); ErreurGlobale.Journaliser(ex, "surbrillance"); } };
    }
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override System.Windows.Forms.CreateParams CreateParams
    {
        get
        {
            System.Windows.Forms.CreateParams cp = base.CreateParams;
            // WS_EX_NOACTIVATE | TRANSPARENT (clic traverse) | TOOLWINDOW (hors alt-tab) | TOPMOST
            cp.ExStyle |= 0x08000000 | 0x00000020 | 0x00000080 | 0x00000008;
            return cp;
        }
    }
    protected override void OnShown(EventArgs e) { base.OnShown(e); _t.Start(); }
    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // The colour flips every 2 ticks, that is every 500 ms.
        bool blink = (_ticks / 2) % 2 == 0;
        Color c = blink ? Color.FromArgb(230, 30, 30) : Color.FromArgb(255, 140, 0);
        using (Pen p = new Pen(c, Dpi.Sf(4f))) g.DrawRectangle(p, Rectangle.Inflate(_box, -Dpi.S(2), -Dpi.S(2)));
        using (SolidBrush b = new SolidBrush(c)) g.FillRectangle(b, _cap);
        using (Font f = Dpi.Font("Segoe UI", 10f, FontStyle.Bold))
            System.Windows.Forms.TextRenderer.DrawText(g, _caption, f, _cap, Color.White,
                System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter);
    }
    protected override void Dispose(bool disposing) { if (disposing) _t.Dispose(); base.Dispose(disposing); }
}

/// <summary>
/// Processus PowerShell persistant, commandé ligne par ligne sur l'entrée standard. Démarre lentement
/// (CLR + types .NET) : le démarrer une fois puis lui parler évite de le relancer à chaque appel.
/// </summary>
internal sealed class PsHelper
{
    readonly string _script;
    readonly int _startTimeoutMs;
    System.Diagnostics.Process _proc;
    System.IO.StreamWriter _in;
    System.IO.StreamReader _out;
    readonly object _gate = new object();
    DateTime _retryAfterUtc = DateTime.MinValue;
    public PsHelper(string script, int startTimeoutMs) { _script = script; _startTimeoutMs = startTimeoutMs; }

    /// <summary>Envoie une requête, renvoie la réponse ; null si le processus ne tourne pas ou délai dépassé.</summary>
    public string Call(string request, int timeoutMs)
    {
        // One request line must get its own reply line, so calls are serialized. Interleaved calls
        // would pair replies with the wrong request.
        lock (_gate)
        {
            if (!EnsureStartedLocked()) return null;
            try
            {
                _in.WriteLine(request);
                _in.Flush();
                Task<string> t = _out.ReadLineAsync();
                // The process is killed on timeout, so its late reply cannot be read by the next
                // call.
                if (!t.Wait(timeoutMs)) { StopLocked(); return null; }
                string line = t.Result;
                // A null line means the process closed its output.
                if (line == null) { StopLocked(); return null; }
                return line.Trim();
            }
            catch
            {
                // Délai OCR dépassé ou PowerShell tué : la réponse tardive ne doit jamais répondre à la
                // requête suivante ; il faut donc jeter cette instance, pas seulement ignorer cet appel.
                StopLocked();
                return null;
            }
        }
    }

    public bool Available() { lock (_gate) { return EnsureStartedLocked(); } }

    public void Stop() { lock (_gate) { StopLocked(); } }

    bool EnsureStartedLocked()
    {
        // If HasExited throws, the process is treated as dead and restarted.
        try { if (_proc != null && !_proc.HasExited) return true; } catch { }
        StopLocked();
        // After a failed start, no restart is attempted for 60 s. Calls return null during that
        // time.
        if (DateTime.UtcNow < _retryAfterUtc) return false;
        string script = System.IO.Path.Combine(Paths.ExeDir(), _script);
        if (!System.IO.File.Exists(script)) { _retryAfterUtc = DateTime.UtcNow.AddSeconds(60); return false; }
        try
        {
            System.Diagnostics.ProcessStartInfo si = new System.Diagnostics.ProcessStartInfo();
            si.FileName = "powershell.exe";
            si.Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\"";
            si.UseShellExecute = false;
            si.CreateNoWindow = true;
            si.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            si.RedirectStandardInput = true;
            si.RedirectStandardOutput = true;
            si.RedirectStandardError = false;
            // Replies are read as ASCII; the protocol carries text as base64.
            si.StandardOutputEncoding = System.Text.Encoding.ASCII;
            _proc = System.Diagnostics.Process.Start(si);
            if (_proc == null) { _retryAfterUtc = DateTime.UtcNow.AddSeconds(60); return false; }
            _in = _proc.StandardInput;
            _in.AutoFlush = true;
            _out = _proc.StandardOutput;
            Task<string> t = _out.ReadLineAsync();
            // The script must print a line "READY" within the start timeout, or the instance is
            // discarded.
            if (!t.Wait(_startTimeoutMs) || t.Result == null || t.Result.Trim() != "READY")
            {
                StopLocked();
                _retryAfterUtc = DateTime.UtcNow.AddSeconds(60);
                return false;
            }
            return true;
        }
        catch { StopLocked(); _retryAfterUtc = DateTime.UtcNow.AddSeconds(60); return false; }
    }

    void StopLocked()
    {
        try { if (_in != null) _in.Close(); } catch { }
        try { if (_proc != null && !_proc.HasExited) _proc.Kill(); } catch { }
        try { if (_proc != null) _proc.Dispose(); } catch { }
        _proc = null; _in = null; _out = null;
    }
}

/// <summary>
/// OCR Windows direct sur l'image, sans renfort de couleur, d'échelle ou de mise au point.
/// Le protocole distingue une image vide d'une sortie manquante ou corrompue.
/// </summary>
internal static class OcrHelper
{
    static readonly PsHelper Helper = new PsHelper("ocr_stdin.ps1", 25000);

    /// <summary>Texte de l'image, "" si aucun texte détecté, null si l'OCR est indisponible ou cassé.</summary>
    public static string Recognize(Bitmap img)
    {
        if (img == null) return null;
        string b64;
        try
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                // Base64 has no line breaks, so the whole image fits the one-line request.
                b64 = Convert.ToBase64String(ms.ToArray());
            }
        }
        catch { return null; }
        // The reply may take up to 10 s, plus up to 25 s when the helper has to start first.
        string resp = Helper.Call(b64, 10000);
        b64 = null;
        if (resp == null) return null;
        try
        {
            // "OK" alone means no text was found. "OK " followed by base64 carries UTF-8 text.
            // Anything else is treated as broken and returns null.
            if (resp == "OK") return string.Empty;
            if (resp.StartsWith("OK ")) return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(resp.Substring(3).Trim()));
        }
        catch { }
        return null;
    }

    public static bool Available() { return Helper.Available(); }

    public static void Stop() { Helper.Stop(); }
}
