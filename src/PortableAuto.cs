/*
 * Records once where a phone-number area sits on screen and a compact fingerprint of the fixed
 * label next to it. Run shows a prompt, copies the whole virtual screen, takes a list of visible
 * windows and lets the user draw a rectangle over the frozen capture. It then hands everything to
 * Analyze, which works only on that bitmap and those rectangles. Analyze checks through OCR that
 * the area holds a 06 or 07 number, stores coordinates relative to the window under the area's
 * centre (or absolute screen coordinates), and looks for a label left of, above or inside the
 * area, kept only if LireLibelle accepts it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PixelFormat=System.Drawing.Imaging.PixelFormat;

// Config portable auto-apprise : geometrie fenetre + empreintes compactes du libelle.

internal static partial class PortableSetup
{
    /// <summary>
    /// KeywordOf tries these in this order and returns the first match, so order decides the
    /// result: "Tél. portable" yields "portable", not "tel", because "portable" is tried first.
    /// </summary>
    static readonly string[] Keywords = { "portable", "mobile", "telephone", "tel", "port", "gsm", "cell" };

    // Point d'entree : saisie de la zone puis analyse -- renvoie la config ou message
    public static PortableConfig Run(IWin32Window owner, string login, out string message)
    {
        message = null;
        using (var sel = new SetupToast())
        {
            // Cancelling returns null with a null message, while every failure path sets a
            // message, so callers can tell the two apart.
            if (sel.ShowDialog(owner) != DialogResult.OK) { message = null; return null; } // choix utilisateur
        }
        // Pumping messages and pausing let the closed prompt be repainted away before the screen
        // is copied.
        Application.DoEvents();
        Thread.Sleep(450);
        // The virtual screen spans all monitors and its origin can be negative, which is why every
        // crop below subtracts virt.X and virt.Y.
        var b = SystemInformation.VirtualScreen;
        // The windows are listed before the overlay opens, so the overlay is not among them.
        var wins = WinList.Snapshot(null, null);        // fenetres visibles, tous processus
        Bitmap shot = null;
        try
        {
            shot = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(b.X, b.Y, 0, 0, b.Size, CopyPixelOperation.SourceCopy);
            Rectangle sel;
            // Analyze treats the selection as virtual-screen coordinates and clips it to the
            // capture.
            using (var ov = new ZoneOverlay(shot, b)) { if (ov.ShowDialog(owner) != DialogResult.OK) { message = null; return null; } sel = ov.Selection; }
            Rectangle labelAbs;
            var cfg = Analyze(login, shot, b, wins, sel, out message, out labelAbs);
            if (cfg != null)
            {
                // After a short pause the label area is captured again and compared with the
                // stored hash and mean. The result is only logged, failures are swallowed, and cfg
                // is returned unchanged.
                Thread.Sleep(300);
                try
                {
                    using (var test = PixelSig.Capture(labelAbs))
                    {
                        int cw; ulong cs = PixelSig.DHash(test, out cw);
                        int d = PixelSig.Hamming(cs, cfg.LabelHash);
                        PortableLog.Write(login, "setup_live_check", "label_dist=" + d + " mean_diff=" + Math.Abs(cw - cfg.LabelMean));
                    }
                }
                catch { }
            }
            return cfg;
        }
        catch { message = "Le repérage a échoué. Réessayez."; return null; }
        finally { if (shot != null) shot.Dispose(); }
    }

    // Analyse zone + capture, PURE (testable hors ecran) -- lit le libelle, empreinte compacte
    public static PortableConfig Analyze(string login, Bitmap shot, Rectangle virt, List<WinInfo> wins, Rectangle sel, out string message, out Rectangle labelAbs)
    {
        // sel is a struct copy, so clipping it leaves the caller's value alone. Clipping keeps
        // later Clone rectangles inside the bitmap. The area must then be at least 12 by 8 pixels.
        message = null; labelAbs = Rectangle.Empty; sel.Intersect(virt);
        if (sel.Width < 12 || sel.Height < 8) { message = "Zone trop petite. Réessayez."; return null; }

        // Controle : la zone contient-elle un numero de portable ?
        bool ocrOk;
        bool hasMobile = ZoneHasMobile(shot, virt, sel, out ocrOk);
        // ocrOk separates an unavailable OCR engine from a readable zone that simply holds no
        // mobile number.
        if (!ocrOk) { message = "La reconnaissance de texte de Windows est indisponible sur ce poste."; return null; }
        if (!hasMobile)
        {
            message = "Aucun numéro de portable (06 ou 07) n’a été lu dans la zone entourée. "
                    + "Affichez un dossier qui a un portable, puis entourez toutes les cases téléphone, avec une petite marge.";
            return null;
        }

        var cfg = new PortableConfig { Login = login };

        // Fenetre qui contient le centre de la zone
        Point center = new Point(sel.X + sel.Width / 2, sel.Y + sel.Height / 2);
        WinInfo? hit = null;
        // The first listed window containing the centre is chosen, so the list order decides
        // between overlapping windows. A null list means screen mode.
        if (wins != null) foreach (var w in wins) if (w.Rect.Contains(center)) { hit = w; break; }

        Rectangle clip; Rectangle winRect;
        if (hit != null)
        {
            var w = hit.Value;
            cfg.Mode = "window";
            cfg.ProcName = WinList.ProcName(w.Pid); cfg.WinClass = w.Cls;
            cfg.WinW = w.Rect.Width; cfg.WinH = w.Rect.Height;
            int biggestAmongSame = 0;
            // The hit window itself is counted, so WinIsMain holds when it is at least as large as
            // every window of the same process and class. For windows of 800x600 and 400x300,
            // picking the 800x600 one gives 480000 >= 480000, which is true.
            foreach (var o in wins) if (o.Pid == w.Pid && o.Cls == w.Cls) biggestAmongSame = Math.Max(biggestAmongSame, o.Rect.Width * o.Rect.Height);
            cfg.WinIsMain = w.Rect.Width * w.Rect.Height >= biggestAmongSame;
            winRect = w.Rect;
            // Without a process name the window cannot be matched later, so the rectangles are
            // stored as absolute screen coordinates.
            if (string.IsNullOrEmpty(cfg.ProcName)) { cfg.Mode = "screen"; winRect = new Rectangle(0, 0, 0, 0); } // processus inconnu -> plein ecran
        }
        else { cfg.Mode = "screen"; winRect = new Rectangle(0, 0, 0, 0); }
        // The label search is bounded by the window (clipped to the screen) in window mode, and by
        // the whole virtual screen otherwise.
        clip = (cfg.Mode == "window") ? Rectangle.Intersect(winRect, virt) : virt;

        // Le libelle fixe (2 passes) : a gauche de la zone d'abord ; sinon au-dessus ;
        // sinon SA PROPRE zone, si elle ne contient pas de vrai numero (ex. "Domicile"
        // vu avec sa case, ou un libelle place a l'interieur)
        Rectangle labRect;
        bool foundLabel = FindLabel(shot, virt, clip, sel, out labRect);
        if (foundLabel) foundLabel = LireLibelle(shot, virt, labRect, cfg);
        Rectangle lab2;
        // The label inside the area is tried only when no label was found outside it or when the
        // outside candidate was rejected as digits.
        if (!foundLabel && LabelInside(shot, virt, sel, out lab2) && LireLibelle(shot, virt, lab2, cfg)) { labRect = lab2; foundLabel = true; }
        if (!foundLabel) { message = "Je n’ai pas trouvé de libellé fixe (comme « Portable ») à côté des cases téléphone. Entourez les cases avec leurs libellés, puis réessayez."; return null; }
        labelAbs = labRect; // coordonnees reelles pour la verification live

        if (cfg.Mode == "window")
        {
            // The stored rectangles are window-relative. With the window at (100,50) and the
            // selection at (400,300), Zone starts at (300,250).
            cfg.Zone = new Rectangle(sel.X - winRect.X, sel.Y - winRect.Y, sel.Width, sel.Height);
            cfg.Label = new Rectangle(labRect.X - winRect.X, labRect.Y - winRect.Y, labRect.Width, labRect.Height);
        }
        else { cfg.Zone = sel; cfg.Label = labRect; }
        cfg.CreatedLocal = DateTime.Now.ToString("yyyy-MM-dd HH:mm"); // horodatage local (temoin utilisateur, pas cryptographique)
        message = "Zone des numéros repérée ✓" + (string.IsNullOrEmpty(cfg.LabelKeyword) ? string.Empty : " (libellé « " + cfg.LabelKeyword + " » trouvé)") + ".\r\nÀ chaque ouverture de dossier, DocFace y lira le numéro de portable.";
        return cfg;
    }

    // Teste un candidat de libelle : lu en OCR (le libelle doit etre lisible) puis photographie compacte.
    static bool LireLibelle(Bitmap shot, Rectangle virt, Rectangle label, PortableConfig cfg)
    {
        // The label is given in screen coordinates and converted to bitmap coordinates for the
        // crop.
        using (var lab = shot.Clone(new Rectangle(label.X - virt.X, label.Y - virt.Y, label.Width, label.Height), PixelFormat.Format32bppArgb))
        {
            string det;
            // OCR reads a prepared copy, but the hash below is computed on the raw crop.
            using (var pre = ZoneOcr.Prepare(lab, 4, 2)) det = OcrHelper.Recognize(pre);
            int dig = 0;
            if (det != null) foreach (char ch in det) if (char.IsDigit(ch)) dig++;
            // Three or more digits marks the candidate as a number. "Tél 2" passes and "06 12" is
            // rejected, before cfg is touched.
            if (dig >= 3) { det = null; return false; }   // c'est le numero, pas le libelle
            int lm; cfg.LabelHash = PixelSig.DHash(lab, out lm); cfg.LabelMean = lm; // photographie compacte
            // An empty keyword does not reject the label; only the digit test does.
            cfg.LabelKeyword = KeywordOf(det); det = null;
            return true;
        }
    }

    public static bool ZoneHasMobile(Bitmap shot, Rectangle virt, Rectangle sel, out bool ocrOk)
    {
        return ZoneHasMobile(shot, virt, sel, out ocrOk, null);
    }
    // debugFake : trace optionnelle de la lecture (tests)
    public static bool ZoneHasMobile(Bitmap shot, Rectangle virt, Rectangle sel, out bool ocrOk, StringBuilder debugFake)
    {
        // A 2-pixel margin gives OCR some room, and clipping keeps the crop inside the capture
        // when the selection touches a screen edge.
        Rectangle zr = sel; zr.Inflate(2, 2); zr.Intersect(virt);
        using (var crop = shot.Clone(new Rectangle(zr.X - virt.X, zr.Y - virt.Y, zr.Width, zr.Height), PixelFormat.Format32bppArgb))
        {
            string mob = ZoneOcr.ReadMobile(crop, out ocrOk, debugFake);
            return mob != null;
        }
    }

    static string KeywordOf(string txt)
    {
        if (string.IsNullOrEmpty(txt)) return string.Empty;
        // FormD decomposition followed by dropping non-spacing marks removes accents, so
        // "Téléphone" becomes "telephone".
        string s = txt.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (char ch in s) if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(char.ToLowerInvariant(ch));
        string low = sb.ToString();
        // \b anchors only the start of the keyword, so prefixes match: "portables" matches
        // "portable".
        foreach (var k in Keywords) if (System.Text.RegularExpressions.Regex.IsMatch(low, @"\b" + k)) return k;
        return string.Empty;
    }

    public static bool FindLabel(Bitmap shot, Rectangle virt, Rectangle bounds, Rectangle zone, out Rectangle label)
    {
        label = Rectangle.Empty;
        // A gauche de la zone (meme ligne)
        int h = zone.Height;
        // The left strip has the zone's height and is at most 320 pixels wide, limited by
        // bounds.Left. It must be at least 11 pixels wide.
        int leftEnd = zone.Left - 1;
        int leftStart = Math.Max(bounds.Left, zone.Left - 320);
        if (leftEnd - leftStart >= 10)
        {
            var lr = new Rectangle(leftStart, zone.Top, leftEnd - leftStart + 1, h); lr.Intersect(virt);
            if (lr.Width >= 10 && lr.Height >= 6)
            {
                var g = PixelSig.Gray(shot, new Rectangle(lr.X - virt.X, lr.Y - virt.Y, lr.Width, lr.Height));
                Rectangle cl;
                if (ClusterLeft(g, lr.Width, lr.Height, out cl))
                {
                    // The cluster is relative to the strip: it is shifted to screen coordinates,
                    // padded by 2 pixels, then clipped back into the strip.
                    cl.Offset(lr.X, lr.Y); cl.Inflate(2, 2); cl.Intersect(lr);
                    if (cl.Width >= 10 && cl.Height >= 6) { label = cl; return true; }
                }
            }
        }
        // Au-dessus de la zone (grilles 2 lignes : libelle sur la ligne du dessus)
        int aboveEnd = zone.Top - 1;
        // The strip above is up to 2h+6 rows tall and is 20 pixels wider than the zone. For h=20
        // it covers the 46 rows ending just above the zone.
        int aboveStart = Math.Max(bounds.Top, zone.Top - 2 * h - 6);
        if (aboveEnd - aboveStart >= 6)
        {
            var ar = new Rectangle(Math.Max(bounds.Left, zone.Left - 10), aboveStart, zone.Width + 20, aboveEnd - aboveStart + 1);
            ar.Intersect(virt);
            if (ar.Width >= 10 && ar.Height >= 6)
            {
                var g = PixelSig.Gray(shot, new Rectangle(ar.X - virt.X, ar.Y - virt.Y, ar.Width, ar.Height));
                Rectangle cl;
                if (ClusterAbove(g, ar.Width, ar.Height, out cl))
                {
                    cl.Offset(ar.X, ar.Y); cl.Inflate(2, 2); cl.Intersect(ar);
                    if (cl.Width >= 10 && cl.Height >= 6) { label = cl; return true; }
                }
            }
        }
        return false;
    }

    static int Background(byte[,] g, int w, int h)
    {
        var hist = new int[256];
        for (int x = 0; x < w; x++) for (int y = 0; y < h; y++) hist[g[x, y]]++;
        // Background is the most frequent gray level; the strict > lets ties go to the lowest
        // value.
        int best = 0; for (int v = 1; v < 256; v++) if (hist[v] > hist[best]) best = v;
        return best;
    }

    // Dernier groupe de colonnes d'encre a gauche de la zone : c'est le libelle
    static bool ClusterLeft(byte[,] g, int w, int h, out Rectangle r)
    {
        r = Rectangle.Empty;
        int bg = Background(g, w, h);
        var col = new int[w];
        // A pixel counts as ink when it differs from the background by more than 60 levels.
        for (int x = 0; x < w; x++) for (int y = 0; y < h; y++) if (Math.Abs(g[x, y] - bg) > 60) col[x]++;
        // For h=20, up to 18 blank columns may sit inside a label, and a label must be at least 6
        // columns wide.
        int gap = Math.Max(8, (int)(h * 0.9));
        int minWidth = Math.Max(5, h / 3);
        int x2 = w - 1;
        while (x2 >= 0)
        {
            while (x2 >= 0 && col[x2] == 0) x2--;
            if (x2 < 0) return false;
            int end = x2; int start = x2; int gapRun = 0; int ink = 0;
            // Scanning runs from the zone side outward, so the nearest ink is found first. A
            // cluster ends after more than gap blank columns.
            while (x2 >= 0) { if (col[x2] > 0) { start = x2; gapRun = 0; ink += col[x2]; } else { gapRun++; if (gapRun > gap) break; } x2--; }
            // A cluster that is too narrow or has under 20 ink pixels is skipped, and the scan
            // goes on leftward from where it stopped.
            if (end - start + 1 >= minWidth && ink >= 20)
            {
                int top = h, bot = -1;
                for (int x = start; x <= end; x++) for (int y = 0; y < h; y++) if (Math.Abs(g[x, y] - bg) > 60) { if (y < top) top = y; if (y > bot) bot = y; }
                if (bot < top) return false;
                // FromLTRB takes exclusive right and bottom edges, hence the +1.
                r = Rectangle.FromLTRB(start, top, end + 1, bot + 1);
                return true;
            }
        }
        return false;
    }

    // Groupe de lignes d'encre juste au-dessus de la zone
    static bool ClusterAbove(byte[,] g, int w, int h, out Rectangle r)
    {
        r = Rectangle.Empty;
        int bg = Background(g, w, h);
        var row = new int[h];
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) if (Math.Abs(g[x, y] - bg) > 60) row[y]++;
        int y2 = h - 1;
        while (y2 >= 0)
        {
            while (y2 >= 0 && row[y2] == 0) y2--;
            if (y2 < 0) return false;
            int end = y2; int start = y2; int gapRun = 0; int ink = 0;
            // This works like ClusterLeft but on rows from the bottom up, with a fixed tolerance
            // of 3 blank rows and a minimum height of 5 rows.
            while (y2 >= 0) { if (row[y2] > 0) { start = y2; gapRun = 0; ink += row[y2]; } else { gapRun++; if (gapRun > 3) break; } y2--; }
            if (end - start + 1 >= 5 && ink >= 20)
            {
                int left = w, rt = -1;
                for (int y = start; y <= end; y++) for (int x = 0; x < w; x++) if (Math.Abs(g[x, y] - bg) > 60) { if (x < left) left = x; if (x > rt) rt = x; }
                if (rt < left) return false;
                r = Rectangle.FromLTRB(left, start, rt + 1, end + 1);
                return true;
            }
        }
        return false;
    }
}
