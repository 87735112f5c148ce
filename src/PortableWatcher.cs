using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

// ============================================================================
// Mode portable : reconnaitre une page dans une fenetre par capture de zone,
// dHash et OCR local. On ne lit QUE la zone choisie, jamais le champ de saisie.
// ============================================================================

internal static class PortableStore
{
    public static string FileFor(string login)
    {
        string safe = Regex.Replace((login ?? string.Empty).ToLowerInvariant(), @"[^a-z0-9]", string.Empty);
        if (safe.Length == 0) return null;
        string dir = Paths.ConfigDir();
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "portable_" + safe + ".xml");
    }

    public static PortableConfig Load(string login)
    {
        try
        {
            string path = FileFor(login);
            if (path == null || !File.Exists(path)) return null;
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            XmlElement e = doc.DocumentElement;
            PortableConfig c = new PortableConfig();
            c.Login = Attr(e, "login");
            c.Mode = Attr(e, "mode");
            c.ProcName = Attr(e, "process");
            c.WinClass = Attr(e, "class");
            c.WinIsMain = Attr(e, "main") == "1";
            c.WinW = Int(Attr(e, "winW"));
            c.WinH = Int(Attr(e, "winH"));
            c.Zone = Rect(Attr(e, "zone"));
            c.Label = Rect(Attr(e, "label"));
            c.LabelHash = ulong.Parse(Attr(e, "labelHash"), NumberStyles.HexNumber);
            c.LabelMean = Int(Attr(e, "labelMean"));
            c.LabelKeyword = Attr(e, "labelKeyword");
            c.CreatedLocal = Attr(e, "created");
            // Une config sauvegardee en pixels logiques (DPI 125/150%) est
            // migree en pixels physiques.
            if (Attr(e, "pixels") != "physiques" && Dpi.F > 1.01f)
            {
                c.Zone = Dpi.Physique(c.Zone);
                c.Label = Dpi.Physique(c.Label);
                c.WinW = Dpi.S(c.WinW);
                c.WinH = Dpi.S(c.WinH);
            }
            if (c.Zone.Width < 4 || c.Label.Width < 4) return null;
            return c;
        }
        catch { return null; }
    }

    public static void Save(PortableConfig c)
    {
        string path = FileFor(c.Login);
        if (path == null) throw new InvalidOperationException("login");
        XmlDocument doc = new XmlDocument();
        XmlElement root = doc.CreateElement("portable");
        doc.AppendChild(root);
        root.SetAttribute("version", "1");
        root.SetAttribute("login", c.Login == null ? string.Empty : c.Login);
        root.SetAttribute("mode", c.Mode == null ? "window" : c.Mode);
        root.SetAttribute("process", c.ProcName == null ? string.Empty : c.ProcName);
        root.SetAttribute("class", c.WinClass == null ? string.Empty : c.WinClass);
        root.SetAttribute("main", c.WinIsMain ? "1" : "0");
        root.SetAttribute("winW", c.WinW.ToString());
        root.SetAttribute("winH", c.WinH.ToString());
        root.SetAttribute("zone", RectStr(c.Zone));
        root.SetAttribute("label", RectStr(c.Label));
        root.SetAttribute("labelHash", c.LabelHash.ToString("x16"));
        root.SetAttribute("labelMean", c.LabelMean.ToString());
        root.SetAttribute("labelKeyword", c.LabelKeyword == null ? string.Empty : c.LabelKeyword);
        root.SetAttribute("pixels", "physiques");
        root.SetAttribute("created", c.CreatedLocal == null ? string.Empty : c.CreatedLocal);
        root.AppendChild(doc.CreateComment(" Zone du portable (coordonnees seulement, aucune donnee patient). "));
        string tmp = path + ".tmp";
        doc.Save(tmp);
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }

    public static void Delete(string login)
    {
        try { string p = FileFor(login); if (p != null && File.Exists(p)) File.Delete(p); } catch { }
    }

    static string Attr(XmlElement e, string n) { return e.HasAttribute(n) ? e.GetAttribute(n) : string.Empty; }
    static int Int(string s) { int v; return int.TryParse(s, out v) ? v : 0; }
    static string RectStr(Rectangle r) { return r.X + "," + r.Y + "," + r.Width + "," + r.Height; }
    static Rectangle Rect(string s)
    {
        string[] p = (s == null ? string.Empty : s).Split(',');
        if (p.Length != 4) return Rectangle.Empty;
        return new Rectangle(Int(p[0]), Int(p[1]), Int(p[2]), Int(p[3]));
    }
}

internal static class PortableLog
{
    // Log d'evenements.
    private static readonly object Gate = new object();
    public static void Write(string login, string evt, string details)
    {
        try
        {
            string dir = Paths.LogsDir();
            Directory.CreateDirectory(dir);
            string line = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz")
                + " login=" + (string.IsNullOrEmpty(login) ? "-" : login)
                + " evt=" + evt
                + (string.IsNullOrEmpty(details) ? string.Empty : " " + details.Replace("\r", " ").Replace("\n", " "))
                + Environment.NewLine;
            lock (Gate) File.AppendAllText(Path.Combine(dir, "portable.log"), line, Encoding.UTF8);
        }
        catch { }
    }
}

internal static class PixelSig
{
    public static Bitmap Capture(Rectangle r)
    {
        Bitmap bmp = new Bitmap(Math.Max(1, r.Width), Math.Max(1, r.Height), PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(bmp))
            g.CopyFromScreen(r.X, r.Y, 0, 0, bmp.Size, CopyPixelOperation.SourceCopy);
        return bmp;
    }

    // dHash 9x8 et luminance moyenne.
    public static ulong DHash(Bitmap src, out int mean)
    {
        mean = 0;
        using (Bitmap g = new Bitmap(9, 8, PixelFormat.Format32bppArgb))
        {
            using (Graphics gr = Graphics.FromImage(g))
            {
                gr.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                gr.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                gr.DrawImage(src, new Rectangle(0, 0, 9, 8));
            }
            int[] lum = new int[72];
            BitmapData d = g.LockBits(new Rectangle(0, 0, 9, 8), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                int stride = Math.Abs(d.Stride);
                byte[] buf = new byte[stride * 8];
                Marshal.Copy(d.Scan0, buf, 0, buf.Length);
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 9; x++)
                    {
                        int i = y * stride + x * 4;
                        lum[y * 9 + x] = (int)(0.299 * buf[i + 2] + 0.587 * buf[i + 1] + 0.114 * buf[i]);
                    }
            }
            finally { g.UnlockBits(d); }
            ulong bits = 0; int sum = 0; int b = 0;
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                {
                    if (lum[y * 9 + x] < lum[y * 9 + x + 1]) bits |= 1UL << b;
                    b++;
                }
            foreach (int v in lum) sum += v;
            mean = sum / 72;
            return bits;
        }
    }

    // Exact pixel identity.
    public static string Fingerprint(Bitmap src)
    {
        BitmapData d = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            int stride = Math.Abs(d.Stride);
            byte[] buf = new byte[stride * src.Height];
            Marshal.Copy(d.Scan0, buf, 0, buf.Length);
            using (MD5 md5 = MD5.Create())
                return src.Width + "x" + src.Height + ":" + Convert.ToBase64String(md5.ComputeHash(buf));
        }
        finally { src.UnlockBits(d); }
    }

    public static int Hamming(ulong a, ulong b)
    {
        ulong x = a ^ b; int n = 0;
        while (x != 0) { x &= x - 1; n++; }
        return n;
    }

    // Upscale bicubique.
    public static Bitmap Upscale(Bitmap src, int scale)
    {
        Bitmap big = new Bitmap(Math.Max(1, src.Width * scale), Math.Max(1, src.Height * scale), PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(big))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.DrawImage(src, 0, 0, big.Width, big.Height);
        }
        return big;
    }

    // Luminance grise d'une zone.
    public static byte[,] Gray(Bitmap src, Rectangle r)
    {
        byte[,] g = new byte[r.Width, r.Height];
        BitmapData d = src.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            int stride = Math.Abs(d.Stride);
            byte[] buf = new byte[stride * r.Height];
            Marshal.Copy(d.Scan0, buf, 0, buf.Length);
            for (int y = 0; y < r.Height; y++)
                for (int x = 0; x < r.Width; x++)
                {
                    int i = y * stride + x * 4;
                    g[x, y] = (byte)(0.299 * buf[i + 2] + 0.587 * buf[i + 1] + 0.114 * buf[i]);
                }
        }
        finally { src.UnlockBits(d); }
        return g;
    }
}

internal static class WinList
{
    // onlyPids non-null : seules les fenetres de ces process sont collectees.
    // onlyClass = garde d'identite.
    public static List<WinInfo> Snapshot(HashSet<uint> onlyPids, string onlyClass)
    {
        List<WinInfo> output = new List<WinInfo>();
        uint self = (uint)Process.GetCurrentProcess().Id;
        Native.EnumWindows(delegate(IntPtr h, IntPtr l)
        {
            if (!Native.IsWindowVisible(h) || Native.IsIconic(h)) return true;
            uint pid;
            Native.GetWindowThreadProcessId(h, out pid);
            if (pid == 0 || pid == self) return true;
            if (onlyPids != null && !onlyPids.Contains(pid)) return true;
            StringBuilder cls = new StringBuilder(256);
            Native.GetClassName(h, cls, cls.Capacity);
            string c = cls.ToString();
            if (onlyClass != null && c != onlyClass) return true;
            Native.RECT rc;
            if (!Native.GetWindowRect(h, out rc)) return true;
            if (rc.R - rc.L < 40 || rc.B - rc.T < 30) return true;
            WinInfo wi = new WinInfo();
            wi.Hwnd = h; wi.Pid = pid; wi.Cls = c;
            wi.Rect = Rectangle.FromLTRB(rc.L, rc.T, rc.R, rc.B);
            output.Add(wi); return true;
        }, IntPtr.Zero);
        return output;
    }

    public static string ProcName(uint pid)
    {
        try { using (Process p = Process.GetProcessById((int)pid)) return p.ProcessName; }
        catch { return string.Empty; }
    }
}

internal static class PortableGeometry
{
    // Zones stockees en coordonnees fenetre (0,0 = coin sup gauche de la
    // fenetre) pour suivre la fenetre si l'utilisateur la deplace. Si la taille
    // de la fenetre a change, la position de la zone suit l'echelle.
    public static Rectangle ToScreen(PortableConfig c, Rectangle winRect, Rectangle rel)
    {
        if (c.Mode == "screen") return rel;
        if (winRect.Width == c.WinW && winRect.Height == c.WinH)
            return new Rectangle(winRect.Left + rel.X, winRect.Top + rel.Y, rel.Width, rel.Height);
        double sx = c.WinW > 0 ? (double)winRect.Width / c.WinW : 1.0;
        double sy = c.WinH > 0 ? (double)winRect.Height / c.WinH : 1.0;
        return new Rectangle(winRect.Left + (int)Math.Round(rel.X * sx), winRect.Top + (int)Math.Round(rel.Y * sy),
            rel.Width, rel.Height);
    }
}

internal static class ZoneOcr
{
    public static string ReadFast(Bitmap crop, Dictionary<string, int> votes, out bool ocrAvailable, out bool single)
    {
        ocrAvailable = false;
        single = false;
        for (int i = 0; i < Variants.Length; i++)
        {
            string raw;
            using (Bitmap pre = Prepare(crop, Variants[i][0], Variants[i][1]))
                raw = OcrHelper.Recognize(pre);
            if (raw == null) continue;
            ocrAvailable = true;
            bool one; string got = MobileOcr.Extract(raw, out one);
            raw = null;
            if (got == null) continue;
            if (one) { single = true; return got; }
            int v; votes.TryGetValue(got, out v); v++; votes[got] = v;
            if (v >= 2) return got;
        }
        return null;
    }

    public static string ReadAny(Bitmap crop)
    {
        for (int i = 0; i < Variants.Length; i++)
        {
            string raw;
            using (Bitmap pre = Prepare(crop, Variants[i][0], Variants[i][1]))
                raw = OcrHelper.Recognize(pre);
            string got = MobileOcr.Extract(raw);
            raw = null;
            if (got != null) return got;
        }
        return null;
    }

    public static string ReadMobile(Bitmap crop, out bool ocrAvailable, StringBuilder debugFake)
    {
        return ReadMobile(crop, out ocrAvailable, debugFake, new Dictionary<string, int>());
    }
    public static string ReadMobile(Bitmap crop, out bool ocrAvailable, StringBuilder debugFake, Dictionary<string, int> votes)
    {
        ocrAvailable = false;
        for (int i = 0; i < Variants.Length; i++)
        {
            string raw;
            using (Bitmap pre = Prepare(crop, Variants[i][0], Variants[i][1]))
                raw = OcrHelper.Recognize(pre);
            if (raw == null) continue;
            ocrAvailable = true;
            if (debugFake != null) debugFake.Append(" v" + i + "=[" + raw + "]");
            string got = MobileOcr.Extract(raw);
            raw = null;
            if (got == null) continue;
            int v; votes.TryGetValue(got, out v); v++; votes[got] = v;
            if (v >= 2) return got;
        }
        return null;
    }

    public static Bitmap Prepare(Bitmap src, int scale, int mode)
    {
        int pad = 12 * scale;
        int w = src.Width * scale, h = src.Height * scale;
        Color bg = Dominant(src);
        if (mode == 1 || mode == 2) { int l = (int)(0.299 * bg.R + 0.587 * bg.G + 0.114 * bg.B); bg = Color.FromArgb(l, l, l); }
        Bitmap big = new Bitmap(w + 2 * pad, h + 2 * pad, PixelFormat.Format24bppRgb);
        using (Graphics g = Graphics.FromImage(big))
        {
            g.Clear(bg);
            g.InterpolationMode = scale == 1
                ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor
                : System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            if (mode == 0) g.DrawImage(src, new Rectangle(pad, pad, w, h));
            else
            {
                // Gris Rec.601 sur les trois canaux.
                ColorMatrix cm = new ColorMatrix(new float[][] {
                    new float[]{0.299f, 0.299f, 0.299f, 0, 0},
                    new float[]{0.587f, 0.587f, 0.587f, 0, 0},
                    new float[]{0.114f, 0.114f, 0.114f, 0, 0},
                    new float[]{0, 0, 0, 1, 0},
                    new float[]{0, 0, 0, 0, 1}});
                using (ImageAttributes ia = new ImageAttributes())
                {
                    ia.SetColorMatrix(cm);
                    g.DrawImage(src, new Rectangle(pad, pad, w, h), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, ia);
                }
            }
        }
        // Modes 3 et 4 : canal MIN sur l'image d'origine (mode 3 est ensuite seuille).
        if (mode == 3 || mode == 4)
        {
            using (Graphics k = Graphics.FromImage(big)) { k.Clear(bg); k.InterpolationMode = scale == 1 ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor : System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; k.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality; k.DrawImage(src, new Rectangle(pad, pad, w, h)); }
            MinChannel(big);
        }
        if (mode == 2 || mode == 3) Binarize(big);
        return big;
    }

    // Grayscale of the per-channel MINIMUM, unclipped. A magenta text survives
    // (its minimum channel is dark), a colored background (blue/yellow/orange) is
    // always bright and becomes near-white.
    static void MinChannel(Bitmap b)
    {
        int w = b.Width, h = b.Height;
        BitmapData d = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
        try
        {
            int stride = Math.Abs(d.Stride);
            byte[] buf = new byte[stride * h];
            Marshal.Copy(d.Scan0, buf, 0, buf.Length);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int o = y * stride + x * 3;
                    byte k = Math.Min(buf[o], Math.Min(buf[o + 1], buf[o + 2]));
                    buf[o] = k; buf[o + 1] = k; buf[o + 2] = k;
                }
            Marshal.Copy(buf, 0, d.Scan0, buf.Length);
        }
        finally { b.UnlockBits(d); }
    }

    static void Binarize(Bitmap b)
    {
        // Seuillage Otsu adaptatif, puis texte NOIR sur fond BLANC.
        // LockBits au lieu de GetPixel (~100x plus rapide).
        int w = b.Width, h = b.Height;
        BitmapData d = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
        try
        {
            int stride = Math.Abs(d.Stride);
            byte[] buf = new byte[stride * h];
            Marshal.Copy(d.Scan0, buf, 0, buf.Length);
            int[] hist = new int[256];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) hist[buf[y * stride + x * 3]]++;
            long total = (long)w * h, sum = 0;
            for (int i = 0; i < 256; i++) sum += (long)i * hist[i];
            long sB = 0, wB = 0; double best = -1; int thr = 128;
            for (int t = 0; t < 256; t++)
            {
                wB += hist[t]; if (wB == 0) continue;
                long wF = total - wB; if (wF == 0) break;
                sB += (long)t * hist[t];
                double mB = (double)sB / wB, mF = (double)(sum - sB) / wF;
                double v = (double)wB * wF * (mB - mF) * (mB - mF);
                if (v > best) { best = v; thr = t; }
            }
            long dark = 0; for (int i = 0; i <= thr; i++) dark += hist[i];
            bool darkText = dark > total / 2;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int o = y * stride + x * 3;
                    bool ink = buf[o] <= thr;
                    if (darkText) ink = !ink; // fond majoritairement sombre -> le texte est clair
                    byte v = (byte)(ink ? 0 : 255); // le texte devient NOIR, le fond BLANC
                    buf[o] = v; buf[o + 1] = v; buf[o + 2] = v;
                }
            Marshal.Copy(buf, 0, d.Scan0, buf.Length);
        }
        finally { b.UnlockBits(d); }
    }

    static Color Dominant(Bitmap src)
    {
        Dictionary<int, int> cnt = new Dictionary<int, int>();
        int bestKey = Color.White.ToArgb(); int best = 0;
        for (int x = 0; x < src.Width; x++)
        {
            Tally(cnt, src.GetPixel(x, 0).ToArgb(), ref bestKey, ref best);
            Tally(cnt, src.GetPixel(x, src.Height - 1).ToArgb(), ref bestKey, ref best);
        }
        for (int y = 0; y < src.Height; y++)
        {
            Tally(cnt, src.GetPixel(0, y).ToArgb(), ref bestKey, ref best);
            Tally(cnt, src.GetPixel(src.Width - 1, y).ToArgb(), ref bestKey, ref best);
        }
        return Color.FromArgb(bestKey);
    }
    static void Tally(Dictionary<int, int> c, int k, ref int bestKey, ref int best)
    {
        int v; c.TryGetValue(k, out v); v++; c[k] = v;
        if (v > best) { best = v; bestKey = k; }
    }

    // {scale, mode} ; mode : 0=original, 1=gris, 2=gris+Otsu, 3=canal min+Otsu, 4=canal min.
    public static readonly int[][] Variants = {
        new int[]{4, 2}, new int[]{3, 0}, new int[]{2, 0},
        new int[]{3, 2}, new int[]{2, 3}, new int[]{5, 1}};
}

internal sealed class PortableRead
{
    public string Mobile;
    public bool OcrAvailable;
    public int Frames;
    public int ValidFrame;
    public bool Disagree;
    public DateTime AtUtc;
    public DateTime AppearUtc;

    public bool Single;
    public int Attempt;
    public long Ms;
    public string Wake = "poll";
}

// Lecteur de fond : surveille la zone du portable du medecin connecte et publie
// chaque lecture (jamais de numero dans les logs ni dans un fichier).
internal sealed class PortableWatcher
{
    public volatile bool Paused;                 // vrai pendant la definition d'une zone
    public event Action<PortableRead> Lu;        // depuis le thread de fond
    public event Action ZoneChangee;             // contenu de la zone change (nouveau dossier)

    const int Periode = 700, ApresChangement = 250, Essais = 4, SeuilLibelle = 12;

    readonly object _gate = new object();
    readonly System.Threading.AutoResetEvent _reveil = new System.Threading.AutoResetEvent(false);
    string _login; PortableConfig _cfg; int _gen;
    System.Threading.Thread _thread;

    // Etat du thread de fond (lu et ecrit par lui seul).
    int _genVue = -1; bool _premier; string _etat;
    string _empreinte; DateTime _apparu; int _captures, _essais; bool _fini, _ocrVu;
    readonly Dictionary<string, int> _votes = new Dictionary<string, int>();
    DateTime _derniereErreur = DateTime.MinValue;

    public void SetConfig(string login, PortableConfig cfg)
    {
        lock (_gate) { _login = login; _cfg = cfg; _gen++; }
        _reveil.Set();
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_thread != null && _thread.IsAlive) return;
            _thread = new System.Threading.Thread(Boucle);
            _thread.IsBackground = true;
            _thread.Priority = System.Threading.ThreadPriority.BelowNormal;
            _thread.Name = "lecteur_portable";
            _thread.Start();
        }
    }

    public void Stop()
    {
        System.Threading.Thread t;
        lock (_gate) { t = _thread; _thread = null; }
        _reveil.Set();
        if (t != null) try { t.Join(1500); } catch { }
    }

    public static Rectangle? ZoneOnScreen(PortableConfig cfg, out string reason)
    {
        Rectangle win;
        return Localiser(cfg, out win, out reason);
    }

    static Rectangle? Localiser(PortableConfig cfg, out Rectangle win, out string reason)
    {
        win = Rectangle.Empty; reason = null;
        if (cfg == null) { reason = "Aucune zone définie pour ce médecin."; return null; }
        if (cfg.Mode == "screen") return cfg.Zone;
        HashSet<uint> pids = new HashSet<uint>();
        if (!string.IsNullOrEmpty(cfg.ProcName))
            foreach (Process p in Process.GetProcessesByName(cfg.ProcName)) { try { pids.Add((uint)p.Id); } catch { } p.Dispose(); }
        WinInfo? best = null; long score = long.MinValue;
        if (pids.Count > 0)
            foreach (WinInfo w in WinList.Snapshot(pids, string.IsNullOrEmpty(cfg.WinClass) ? null : cfg.WinClass))
            {
                long s = cfg.WinIsMain ? (long)w.Rect.Width * w.Rect.Height
                    : -(Math.Abs((long)w.Rect.Width - cfg.WinW) + Math.Abs((long)w.Rect.Height - cfg.WinH));
                if (s > score) { score = s; best = w; }
            }
        if (best == null)
        {
            reason = "La fenêtre de votre logiciel métier n’est pas visible : affichez-la (non réduite), puis réessayez.";
            return null;
        }
        win = best.Value.Rect;
        return PortableGeometry.ToScreen(cfg, win, cfg.Zone);
    }

    void Boucle()
    {
        while (true)
        {
            lock (_gate) if (!ReferenceEquals(_thread, System.Threading.Thread.CurrentThread)) return;
            int delai = Periode;
            try { delai = Cycle(); }
            catch (Exception ex)
            {
                // Une erreur par minute au plus dans le journal ; la boucle continue.
                if ((DateTime.UtcNow - _derniereErreur).TotalSeconds >= 60)
                {
                    _derniereErreur = DateTime.UtcNow;
                    ErreurGlobale.Journaliser(ex, "lecteur_portable");
                }
                delai = 2000;
            }
            _reveil.WaitOne(delai);
        }
    }

    // Un passage ; renvoie le delai avant le suivant.
    int Cycle()
    {
        if (Paused) return Periode;
        string login; PortableConfig cfg; int gen;
        lock (_gate) { login = _login; cfg = _cfg; gen = _gen; }
        if (gen != _genVue)
        {
            // Nouvelle config : la zone sera relue, sans signaler de changement de dossier.
            _genVue = gen; _premier = true; _etat = null; _empreinte = null;
            _votes.Clear(); _fini = false;
        }
        if (cfg == null) return Periode;

        Rectangle win; string reason;
        Rectangle? zone = Localiser(cfg, out win, out reason);
        if (!zone.HasValue) { Etat(login, "zone_hidden", null); return Periode; }

        int dist, moy;
        using (Bitmap lab = PixelSig.Capture(PortableGeometry.ToScreen(cfg, win, cfg.Label)))
            dist = PixelSig.Hamming(PixelSig.DHash(lab, out moy), cfg.LabelHash);
        if (dist > SeuilLibelle) { Etat(login, "label_mismatch", "dist=" + dist); return Periode; }
        Etat(login, "zone_visible", "dist=" + dist);

        using (Bitmap crop = PixelSig.Capture(zone.Value))
        {
            string fp = PixelSig.Fingerprint(crop);
            if (fp != _empreinte)
            {
                bool signaler = !_premier;
                _premier = false; _empreinte = fp; _apparu = DateTime.UtcNow;
                _votes.Clear(); _captures = 1; _essais = 0; _fini = false; _ocrVu = false;
                if (signaler) { Action h = ZoneChangee; if (h != null) h(); }
                return ApresChangement; // laisser le dessin se terminer, relire ensuite
            }
            _captures++;
            if (_fini || _essais >= Essais) return Periode;

            _essais++;
            Stopwatch sw = Stopwatch.StartNew();
            bool ocr, single;
            string mobile = ZoneOcr.ReadFast(crop, _votes, out ocr, out single);
            sw.Stop();
            if (ocr) _ocrVu = true;
            // Le contenu a-t-il change pendant la lecture ? Alors on ne publie rien.
            using (Bitmap apres = PixelSig.Capture(zone.Value))
                if (PixelSig.Fingerprint(apres) != fp) { mobile = null; return ApresChangement; }
            ZoneStatus.PortOk = mobile != null;
            ZoneStatus.PortAt = DateTime.Now;

            if (mobile == null && (_essais < Essais || !_ocrVu))
            {
                if (_essais >= Essais) PortableLog.Write(login, "read_no_ocr", "attempt=" + _essais);
                return Periode;
            }
            _fini = true;
            PortableRead r = new PortableRead();
            r.Mobile = mobile; r.OcrAvailable = _ocrVu; r.Frames = _captures; r.ValidFrame = _captures;
            r.Disagree = _votes.Count > 1; r.AtUtc = DateTime.UtcNow; r.AppearUtc = _apparu;
            r.Single = single; r.Attempt = _essais; r.Ms = sw.ElapsedMilliseconds;
            PortableLog.Write(login, mobile != null ? "read" : "read_none",
                (mobile != null ? "ok=1 " : string.Empty) + "ms=" + r.Ms + " attempt=" + r.Attempt
                + " frames=" + r.Frames + " single=" + (single ? "1" : "0") + " disagree=" + (r.Disagree ? "1" : "0"));
            mobile = null;
            Action<PortableRead> lu = Lu;
            if (lu != null) lu(r);
            return Periode;
        }
    }

    // Journalise un evenement d'etat une seule fois par changement d'etat.
    void Etat(string login, string evt, string details)
    {
        if (_etat == evt) return;
        _etat = evt;
        PortableLog.Write(login, evt, details);
    }
}
