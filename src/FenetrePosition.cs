/*
 * Saves and restores where the small window sits on screen, using two XML files in the config
 * folder. The first file maps a per-monitor key to an offset from that monitor's working area.
 * TryGet and Remember read the whole map, change one entry and write all of it back. Choisir
 * records one preferred placement with both relative and absolute coordinates, and it also updates
 * that map. TryChoix reads the preferred placement back and passes it to Restaurer, which picks
 * the monitor with the same name, or else the nearest monitor, and keeps the window inside it.
 * SnapAndClamp and Corner work only from rectangles passed in and never touch a file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;

static class FenetrePosition
{
    static string FilePath() { return Path.Combine(Paths.ConfigDir(), "fenetre.xml"); }

    /// <summary>Non stable si l'utilisateur déplace les écrans ou change le DPI du Moniteur.</summary>
    public static string ScreenKey(Screen s)
    {
        Rectangle b = s.Bounds;
        // A monitor named DISPLAY1 at 0,0 sized 1920x1080 gives "DISPLAY1|0,0,1920,1080". Moving
        // the monitor or changing its resolution produces a different key, so offsets saved under
        // the old key are no longer found.
        return (s.DeviceName ?? string.Empty) + "|" + b.X + "," + b.Y + "," + b.Width + "," + b.Height;
    }

    /// <summary>
    /// Any read or parse failure returns whatever was collected so far, so a damaged file behaves
    /// like a map with no saved positions. Entries whose x or y is not an integer are skipped, and
    /// a repeated cle keeps the last value.
    /// </summary>
    static Dictionary<string, Point> LoadAll()
    {
        Dictionary<string, Point> d = new Dictionary<string, Point>();
        try
        {
            if (!File.Exists(FilePath())) return d;
            XmlDocument doc = new XmlDocument();
            // With no resolver, the loader does not fetch external DTDs or entities while reading
            // the file.
            doc.XmlResolver = null;
            doc.Load(FilePath());
            foreach (XmlElement e in doc.DocumentElement.GetElementsByTagName("ecran"))
            {
                int x, y;
                if (int.TryParse(e.GetAttribute("x"), out x) && int.TryParse(e.GetAttribute("y"), out y))
                    d[e.GetAttribute("cle")] = new Point(x, y);
            }
        }
        catch { }
        return d;
    }

    /// <summary>
    /// Rewrites the whole file from the dictionary. Exceptions reach the caller, and Remember
    /// swallows them.
    /// </summary>
    static void SaveAll(Dictionary<string, Point> d)
    {
        XmlDocument doc = new XmlDocument();
        XmlElement root = doc.CreateElement("fenetre");
        doc.AppendChild(root);
        foreach (KeyValuePair<string, Point> kv in d)
        {
            XmlElement e = doc.CreateElement("ecran");
            e.SetAttribute("cle", kv.Key);
            e.SetAttribute("x", kv.Value.X.ToString());
            e.SetAttribute("y", kv.Value.Y.ToString());
            root.AppendChild(e);
        }
        doc.Save(FilePath());
    }

    public static bool TryGet(Screen s, out Point rel)
    {
        // Reads the file on every call. On a miss, rel is left at (0,0).
        return LoadAll().TryGetValue(ScreenKey(s), out rel);
    }

    /// <summary>
    /// Read-modify-write, so entries saved for other monitors are kept. Any failure is ignored.
    /// </summary>
    public static void Remember(Screen s, Point rel)
    {
        try
        {
            Dictionary<string, Point> d = LoadAll();
            d[ScreenKey(s)] = rel;
            SaveAll(d);
        }
        catch { }
    }

    /// <summary>Reset complet : placement par écran et dernier placement voulu.</summary>
    public static void ResetAll()
    {
        // Each file is deleted in its own try, so failing to delete the first does not stop the
        // second.
        try { if (File.Exists(FilePath())) File.Delete(FilePath()); } catch { }
        try { if (File.Exists(ChoixPath())) File.Delete(ChoixPath()); } catch { }
    }


    static string ChoixPath() { return Path.Combine(Paths.ConfigDir(), "fenetre-choix.xml"); }

    /// <summary>Mémorise le placement voulu : relatif à l'écran et absolu.</summary>
    public static void Choisir(Rectangle fenetre)
    {
        try
        {
            // Screen.FromRectangle returns the screen that holds the largest part of the window.
            Screen s = Screen.FromRectangle(fenetre);
            Rectangle work = s.WorkingArea;
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("position");
            doc.AppendChild(root);
            root.SetAttribute("version", "1");
            root.SetAttribute("ecran", s.DeviceName ?? string.Empty);
            root.SetAttribute("cle", ScreenKey(s));
            // A window at (2000, 50) on a monitor whose working area starts at (1920, 0) stores
            // rx=80, ry=50, ax=2000, ay=50.
            root.SetAttribute("rx", (fenetre.X - work.Left).ToString());
            root.SetAttribute("ry", (fenetre.Y - work.Top).ToString());
            root.SetAttribute("ax", fenetre.X.ToString());
            root.SetAttribute("ay", fenetre.Y.ToString());
            // Stores Dpi.F times 100, rounded; a factor of 1.25 is stored as 125.
            root.SetAttribute("echelle", ((int)Math.Round(Dpi.F * 100f)).ToString());
            doc.Save(ChoixPath());
            // The same relative offset also goes into the per-monitor map, so TryGet finds it for
            // this monitor.
            Remember(s, new Point(fenetre.X - work.Left, fenetre.Y - work.Top));
        }
        catch { }
    }

    /// <summary>Y a-t-il un placement voulu enregistre (menu Placer ici).</summary>
    public static bool AChoix()
    {
        try { return File.Exists(ChoixPath()); } catch { return false; }
    }

    /// <summary>Placement voulu tel quel s'il existe et si l'ecran est retrouve.</summary>
    public static bool TryChoix(Size taille, out Point p)
    {
        p = Point.Empty;
        try
        {
            // Returns false when the file is absent, when any of the four coordinates is missing
            // or not an integer, or on any error. In those cases p stays Point.Empty.
            if (!File.Exists(ChoixPath())) return false;
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(ChoixPath());
            XmlElement r = doc.DocumentElement;
            int rx, ry, ax, ay;
            if (!int.TryParse(r.GetAttribute("rx"), out rx) || !int.TryParse(r.GetAttribute("ry"), out ry)
                || !int.TryParse(r.GetAttribute("ax"), out ax) || !int.TryParse(r.GetAttribute("ay"), out ay))
                return false;
            // The monitor is matched by device name only, not by the full key. A monitor that
            // keeps its name but moves therefore still gets the relative offset.
            p = Restaurer(Screen.AllScreens, r.GetAttribute("ecran"), rx, ry, ax, ay, taille);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Copies each screen's working area and name into arrays, then delegates to the overload that
    /// works on plain arrays.
    /// </summary>
    public static Point Restaurer(Screen[] ecrans, string nom, int rx, int ry, int ax, int ay, Size taille)
    {
        Rectangle[] works = new Rectangle[ecrans.Length];
        string[] noms = new string[ecrans.Length];
        for (int i = 0; i < ecrans.Length; i++)
        {
            works[i] = ecrans[i].WorkingArea;
            noms[i] = ecrans[i].DeviceName;
        }
        return Restaurer(works, noms, nom, rx, ry, ax, ay, taille);
    }

    /// <summary>Version testable : ne dépend pas de Screen.PrimaryScreen ni de l'environnement d'exécution.</summary>
    public static Point Restaurer(Rectangle[] works, string[] noms, string nom,
        int rx, int ry, int ax, int ay, Size taille)
    {
        // The first screen whose name equals nom wins. A null or empty nom never matches, which
        // forces the nearest-screen branch.
        int idx = -1;
        for (int i = 0; i < works.Length; i++)
            if (!string.IsNullOrEmpty(nom) && noms[i] == nom) { idx = i; break; }

        Point p;
        if (idx >= 0)
        {
            // L'écran existe : position relative à sa zone de travail.
            p = new Point(works[idx].Left + rx, works[idx].Top + ry);
        }
        else
        {
            // Ecran débranché : position absolue, ramenée dans l'écran le plus proche.
            Point c = new Point(ax + taille.Width / 2, ay + taille.Height / 2);
            // Uses the squared distance from the window centre to each working area, which is 0
            // when the centre is inside. For a centre at (3000, 500) and an area spanning x
            // 0..1920 and y 0..1040: dx=1080, dy=0, d=1166400. The squares are computed in long.
            // On a tie the earlier screen is kept because the test is a strict less-than.
            long best = long.MaxValue;
            for (int i = 0; i < works.Length; i++)
            {
                long dx = c.X < works[i].Left ? works[i].Left - c.X
                        : (c.X > works[i].Right ? c.X - works[i].Right : 0);
                long dy = c.Y < works[i].Top ? works[i].Top - c.Y
                        : (c.Y > works[i].Bottom ? c.Y - works[i].Bottom : 0);
                long d = dx * dx + dy * dy;
                if (d < best) { best = d; idx = i; }
            }
            // With no screens at all, the absolute position is returned unchanged.
            if (idx < 0) return new Point(ax, ay);
            p = new Point(ax, ay);
        }
        Rectangle ew = works[idx];
        // Max is applied after Min, so a window wider than the area is aligned to its left edge.
        // With Left 0, Right 1920, width 300 and p.X 1800: Min gives 1620, and Max keeps 1620.
        int px = Math.Max(ew.Left, Math.Min(p.X, ew.Right - taille.Width));
        int py = Math.Max(ew.Top, Math.Min(p.Y, ew.Bottom - taille.Height));
        return new Point(px, py);
    }

    /// <summary>
    /// The base threshold in pixels; every use goes through Dpi.S.
    /// </summary>
    const int Snap = 18;

    /// <summary>Aimante aux bords (seuil Snap, 18 px à 100 %) puis garde la fenêtre dans l'écran.</summary>
    public static Point SnapAndClamp(Rectangle work, Rectangle win)
    {
        int x = win.X, y = win.Y;
        // The right-edge test runs after the left-edge test, so when both edges are within the
        // threshold the right edge wins. The same holds for bottom over top.
        if (Math.Abs(x - work.Left) <= Dpi.S(Snap)) x = work.Left;
        if (Math.Abs(work.Right - win.Right) <= Dpi.S(Snap)) x = work.Right - win.Width;
        if (Math.Abs(y - work.Top) <= Dpi.S(Snap)) y = work.Top;
        if (Math.Abs(work.Bottom - win.Bottom) <= Dpi.S(Snap)) y = work.Bottom - win.Height;
        // Clamping to the right and bottom comes first and to the left and top last. If the window
        // is bigger than the area, it is pinned to the top-left corner.
        if (x + win.Width > work.Right) x = work.Right - win.Width;
        if (y + win.Height > work.Bottom) y = work.Bottom - win.Height;
        if (x < work.Left) x = work.Left;
        if (y < work.Top) y = work.Top;
        return new Point(x, y);
    }

    /// <summary>Position du coin demandé ("hg", "hd", "bg", "bd" ; "hd" par défaut),
    /// avec marge et écart en haut.</summary>
    public static Point Corner(string coin, Rectangle work, Size size, int margin, int topGap)
    {
        // Any other value, including null, takes the default case, which is the top-right corner.
        // Bottom corners use margin from the bottom edge; top corners use topGap from the top
        // edge.
        switch (coin)
        {
            case "hg": return new Point(work.Left + margin, work.Top + topGap);
            case "bd": return new Point(work.Right - size.Width - margin,
                                        work.Bottom - size.Height - margin);
            case "bg": return new Point(work.Left + margin,
                                        work.Bottom - size.Height - margin);
            default: return new Point(work.Right - size.Width - margin, work.Top + topGap);
        }
    }
}
