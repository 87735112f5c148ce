// Reconnaît quel médecin de ce poste est connecté, en lisant la zone qui l'affiche
// dans le logiciel métier (nom ou identifiant).
internal static class MedecinZone {
    /// <summary>
    /// Last configuration read from disk. It is null when the file is missing or unreadable, and
    /// that null is cached too until the next refresh.
    /// </summary>
    private static IdentiteConfig _cache;

    /// <summary>
    /// Creates the configuration folder on each call, so saving never fails on a missing folder.
    /// </summary>
    public static string FilePath() {
        string d = Paths.ConfigDir();
        System.IO.Directory.CreateDirectory(d);
        return System.IO.Path.Combine(d, "zone-medecin.xml");
    }
    /// <summary>
    /// Any read error gives null, which callers treat the same as "zone not configured".
    /// </summary>
    public static IdentiteConfig Load() {
        try { return IdentiteStore.LoadFile(FilePath()); } catch { return null; }
    }
    /// <summary>
    /// Setting _cacheAt to MinValue makes the next Config() reload at once. Clearing _sig stops
    /// Lire from reusing a result read under the old zone.
    /// </summary>
    public static void Save(IdentiteConfig c) { IdentiteStore.SaveFile(c, FilePath()); _cacheAt = System.DateTime.MinValue; _sig = string.Empty; }
    public static void Delete() {
        try { string f = FilePath(); if (System.IO.File.Exists(f)) System.IO.File.Delete(f); } catch { }
        _cacheAt = System.DateTime.MinValue;
        _sig = string.Empty;
    }

    // configuration de la zone, relue au plus toutes les 5 secondes
    private static IdentiteConfig Config() {
        if ((System.DateTime.UtcNow - _cacheAt).TotalSeconds > 5d) { _cache = Load(); _cacheAt = System.DateTime.UtcNow; }
        return _cache;
    }

    // lit la zone et renvoie la clé du médecin reconnu ; "" = non reconnu, null = zone non configurée
    public static string Lire(MainWin logiciel) {
        IdentiteConfig c = Config();
        PosteConfig p = PosteConfig.Current;
        // Returns null, not "", when there is no zone, no post configuration or no doctor. This
        // lets callers tell "unconfigured" apart from "not recognised".
        if (c == null || p == null || p.Medecins.Count == 0) return null;
        MainWin m = Reader.IdentityWindow(c, logiciel);
        // A missing or minimised window returns "" without touching the cached fingerprint or the
        // diagnostic status.
        if (m == null || m.Iconic) return string.Empty;
        System.Drawing.Rectangle zone = IdentiteStore.ToWindow(c, m.Rect);
        string methode;
        using (System.Drawing.Bitmap img = WindowCapture.Region(m.Hwnd, m.Rect, zone, c.Capture, out methode)) {
            if (img == null) { Noter(string.Empty); return string.Empty; }
            string sig = PixelSig.Fingerprint(img);
            // OCR is skipped when the pixels match the last capture. The cached key is reused only
            // if it is empty or still belongs to a doctor of this post; a doctor removed since
            // forces a new OCR.
            if (sig == _sig && (_cle.Length == 0 || p.ByKey(_cle) != null)) return _cle;          // même contenu déjà reconnu : inutile de relancer l'OCR
            string txt = BandOcr.Recognize(img);
            string cle = Trouver(txt, p.Medecins);
            txt = null;
            // The fingerprint is stored even when nobody was recognised, so an unchanged
            // unreadable zone is not OCR'd again.
            _sig = sig; _cle = cle; Noter(cle);
            return cle;
        }
    }

    // Note le résultat de la lecture pour l'écran de diagnostic.
    private static void Noter(string cle) {
        // cle is "" or a key here, never null. MedNom stays empty when the key is no longer in the
        // post.
        ZoneStatus.MedAt = System.DateTime.Now; ZoneStatus.MedOk = !string.IsNullOrEmpty(cle);
        MedecinPoste mp = cle.Length > 0 && PosteConfig.Current != null ? PosteConfig.Current.ByKey(cle) : null;
        ZoneStatus.MedNom = mp != null ? mp.Libelle : string.Empty;
    }

    // --- reconnaissance du médecin dans un texte -------------------------------
    public static string Norm(string s) {
        var sb = new System.Text.StringBuilder();
        foreach (char ch in (s ?? string.Empty).Normalize(System.Text.NormalizationForm.FormD)) {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            sb.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '.' ? char.ToLowerInvariant(ch) : ' ');
        }
        return " " + string.Join(" ", sb.ToString().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries)) + " ";
    }
    private static bool Contient(string normTexte, string mot) {
        string m = Norm(mot).Trim();
        // Thanks to the padding, this is a whole-word match: "dupont" matches " dr dupont " but
        // not " dupontel ". A multi-word name must appear with its words in a row. Words shorter
        // than 2 characters never match.
        return m.Length >= 2 && normTexte.Contains(" " + m + " ");
    }
    /// <summary>
    /// A matching login scores 3 and a matching surname of at least 3 characters scores 2. A first
    /// name adds 1 only on top of one of those. Example: for "Dr Jean Martin", Martin/Jean scores 3
    /// and Martin/Paul scores 2, so the first wins. Two doctors both scoring 2 only for "Martin"
    /// give a tie, which returns "". A higher score later clears the tie.
    /// </summary>
    public static string Trouver(string texte, System.Collections.Generic.List<MedecinPoste> medecins) {
        if (string.IsNullOrEmpty(texte) || medecins == null) return string.Empty;
        string t = Norm(texte);
        int meilleur = 0; string cle = string.Empty; bool egalite = false;
        foreach (MedecinPoste m in medecins) {
            int score = 0;
            if (!string.IsNullOrEmpty(m.Login) && Contient(t, m.Login)) score += 3;          // l'identifiant est unique : précis
            if (!string.IsNullOrEmpty(m.Nom) && Norm(m.Nom).Trim().Length >= 3 && Contient(t, m.Nom)) score += 2;  // le nom suffit à lui seul
            if (!string.IsNullOrEmpty(m.Prenom) && score > 0 && Contient(t, m.Prenom)) score++;
            if (score > meilleur) { meilleur = score; cle = m.Key; egalite = false; }
            else if (score == meilleur && score > 0) egalite = true;
        }
        // A minimum of 2 means a surname or login match is always required.
        return meilleur >= 2 && !egalite ? cle : string.Empty;
    }

    /// <summary>Définit, par capture + OCR, la zone qui montre le médecin connecté (configuration par
    /// poste). Le bon médecin doit être reconnaissable dans la zone entourée. Retourne la configuration
    /// créée, ou null (message = explication à afficher).</summary>
    public static IdentiteConfig Definir(System.Windows.Forms.IWin32Window owner, out string message) {
        message = null;
        PosteConfig p = PosteConfig.Current;
        if (p == null || p.Medecins.Count == 0) { message = "Ajoutez d’abord les médecins de ce poste (Comptes des médecins)."; return null; }
        using (var pret = new SetupToast("DocFace - Zone du médecin connecté",
            "1. Dans votre logiciel métier, affichez l’endroit où apparaît le NOM (ou l’identifiant) du médecin connecté.\r\n" +
            "2. Cliquez sur « Capturer l’écran », puis entourez ce nom avec la souris.")) {
            if (pret.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return null;
        }
        // Pumps messages and waits, so the closed instructions dialog has time to repaint away
        // before the screenshot.
        System.Windows.Forms.Application.DoEvents();
        System.Threading.Thread.Sleep(450);

        System.Drawing.Rectangle vs = System.Windows.Forms.SystemInformation.VirtualScreen;
        // The window list is taken before the overlay opens. The first window in this list whose
        // rectangle holds the selection's centre is the one chosen.
        System.Collections.Generic.List<WinInfo> fenetres = WinList.Snapshot(null, null);
        System.Drawing.Bitmap fond = null;
        try {
            // The bitmap covers the whole virtual screen, whose origin can be negative with
            // monitors to the left or above. Hence the offsets used when cutting the selection.
            fond = new System.Drawing.Bitmap(vs.Width, vs.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(fond))
                g.CopyFromScreen(vs.X, vs.Y, 0, 0, vs.Size, System.Drawing.CopyPixelOperation.SourceCopy);

            System.Drawing.Rectangle sel;
            using (ZoneOverlay ov = new ZoneOverlay(fond, vs, "Entourez le nom du médecin connecté, puis relâchez.   Échap : annuler")) {
                if (ov.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return null;
                sel = ov.Selection;
            }
            sel.Intersect(vs);
            // The selection is first clipped to the virtual screen. Anything under 16 × 8 pixels
            // is refused.
            if (sel.Width < 16 || sel.Height < 8) { message = "Zone trop petite. Réessayez."; return null; }

            System.Drawing.Point centre = new System.Drawing.Point(sel.X + sel.Width / 2, sel.Y + sel.Height / 2);
            WinInfo? cible = null;
            foreach (WinInfo w in fenetres) if (w.Rect.Contains(centre)) { cible = w; break; }
            if (cible == null) { message = "La zone doit se trouver dans la fenêtre de votre logiciel. Réessayez."; return null; }
            WinInfo win = cible.Value;
            string proc = WinList.ProcName(win.Pid);
            if (string.IsNullOrEmpty(proc)) { message = "Fenêtre non reconnue. Réessayez."; return null; }
            if (!OcrHelper.Available()) { message = "La reconnaissance de texte de Windows est indisponible sur ce poste."; return null; }

            string reconnu;
            // Converts screen coordinates to bitmap coordinates. Example: with vs.X = −1920 and
            // sel.X = −1000, the cut starts at x = 920.
            using (System.Drawing.Bitmap zone = fond.Clone(new System.Drawing.Rectangle(sel.X - vs.X, sel.Y - vs.Y, sel.Width, sel.Height),
                                                           System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
                string txt = BandOcr.Recognize(zone);
                reconnu = Trouver(txt, p.Medecins);
                txt = null;
            }
            if (reconnu.Length == 0) {
                var noms = new System.Collections.Generic.List<string>();
                foreach (MedecinPoste m in p.Medecins) noms.Add(m.Libelle);
                message = "Je n’ai reconnu aucun médecin de ce poste dans la zone entourée (" + string.Join(", ", noms.ToArray()) +
                          ").\r\nEntourez le nom ou l’identifiant du médecin, avec une petite marge, et réessayez.";
                return null;
            }

            var c = new IdentiteConfig();
            c.Login = "_medecin";       // marqueur « zone du médecin » (pas un identifiant de médecin)
            c.ProcName = proc; c.WinClass = win.Cls; c.WinW = win.Rect.Width; c.WinH = win.Rect.Height;
            // The zone is kept relative to the window's top-left corner, along with the window
            // class and size. Lire later passes it with the live window rectangle to
            // IdentiteStore.ToWindow.
            c.Zone = new System.Drawing.Rectangle(sel.X - win.Rect.X, sel.Y - win.Rect.Y, sel.Width, sel.Height);
            c.CreatedLocal = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            // The default is "screen". It becomes "window" only if a window capture really used
            // the "window" method and its OCR finds the same doctor. Any error here keeps
            // "screen", which adds the visibility warning to the message.
            c.Capture = "screen";
            try {
                string methode;
                using (System.Drawing.Bitmap z = WindowCapture.Region(win.Hwnd, win.Rect, c.Zone, "window", out methode)) {
                    if (z != null && methode == "window" && Trouver(BandOcr.Recognize(z), p.Medecins) == reconnu)
                        c.Capture = "window";
                }
            } catch { }

            MedecinPoste mpFound = p.ByKey(reconnu);
            message = "Zone du médecin enregistrée ✓ : " + (mpFound != null ? mpFound.Libelle : "médecin") + " reconnu.\r\n" +
                      "DocFace saura désormais quel médecin est connecté, quel que soit le titre de la fenêtre." +
                      (c.Capture == "window" ? string.Empty : "\r\nAttention : cette zone devra rester visible (non recouverte) pour être lue.");
            return c;
        } catch { message = "Le réglage a échoué. Réessayez."; return null;
        } finally { if (fond != null) fond.Dispose(); }
    }
    /// <summary>
    /// _cacheAt starts at MinValue so the first Config() call always loads. _sig and _cle start
    /// empty, meaning nothing has been recognised yet.
    /// </summary>
    private static System.DateTime _cacheAt = System.DateTime.MinValue;
    private static string _sig = string.Empty;
    private static string _cle = string.Empty;
}
