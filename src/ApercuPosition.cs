internal static class ApercuPosition {
    // Construit (sans afficher) la fenêtre d'aperçu, remplie avec le message de démonstration.
    public static BoxForm Creer() {
        // Must run before the constructor, because BoxForm lays itself out from Fen.Taille while
        // it is being built.
        Fen.Taille = FenetreTaille.Charger();
        BoxForm d = new BoxForm();
        d.ActiverApercu();
        d.DemoRemplir("06 12 34 56 78", "zone",
            new string[] { "Cataracte", "Glaucome", "DMLA", "Injection intravitréenne", "Chirurgie réfractive", "!Décollement de rétine" });
        return d;
    }

    // Masque les vraies fenêtres d'attente pendant le réglage (elles sont réaffichées ensuite).
    private static System.Collections.Generic.List<BoxForm> Cacher() {
        var l = new System.Collections.Generic.List<BoxForm>();
        foreach (System.Windows.Forms.Form f in System.Windows.Forms.Application.OpenForms) {
            BoxForm b = f as BoxForm;
            // Only real windows that are visible now are collected, so Reafficher shows again
            // exactly what was on screen before. Demo previews are left alone.
            if (b != null && !b.Demo && b.Visible) l.Add(b);
        }
        foreach (BoxForm b in l) { try { b.Hide(); } catch { } }
        return l;
    }
    private static void Reafficher(System.Collections.Generic.List<BoxForm> l, bool ok) {
        foreach (BoxForm b in l) {
            // The size is synced because it may have changed in the preview. The saved position is
            // applied only when one was validated. A failure on one window does not stop the
            // others from reappearing.
            try { if (b.IsDisposed) continue; b.SynchroTaille(false); b.Show(); if (ok) b.PlacerCommeAuDemarrage(); } catch { }
        }
    }

    /// Place une fenêtre d'attente : à l'emplacement enregistré, sinon en haut à droite de l'écran principal,
    /// en évitant si possible le rectangle donné (la fenêtre propriétaire par exemple).
    public static void Placer(BoxForm d, System.Drawing.Rectangle eviter) {
        // A position the user saved always wins over the computed one.
        if (FenetrePosition.AChoix()) { d.PlacerCommeAuDemarrage(); return; }
        System.Drawing.Rectangle t = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
        int m = Dpi.S(16);
        var rect = new System.Drawing.Rectangle(t.Right - d.Width - m, t.Top + m, d.Width, d.Height);
        // The candidates are tried in this order: right of the owner, left of the owner, then the
        // top-left corner. A candidate must lie fully inside the working area and not overlap the
        // owner. If none qualifies, the overlapping top-right spot is kept.
        if (!eviter.IsEmpty && rect.IntersectsWith(eviter)) {
            var essais = new[]{
                new System.Drawing.Rectangle(eviter.Right + m, t.Top + m, d.Width, d.Height),
                new System.Drawing.Rectangle(eviter.Left - m - d.Width, t.Top + m, d.Width, d.Height),
                new System.Drawing.Rectangle(t.Left + m, t.Top + m, d.Width, d.Height)
            };
            foreach (var r in essais)
                if (t.Contains(r) && !r.IntersectsWith(eviter)) { rect = r; break; }
        }
        d.Location = rect.Location;
    }

    /// Affiche un exemple de fenêtre d'attente le temps d'ajuster sa position (glisser-déposer),
    /// puis l'enregistre pour que les fenêtres d'attente s'affichent ensuite au même endroit.
    /// Retourne vrai si une position a été enregistrée.
    public static bool Ouvrir(System.Windows.Forms.IWin32Window owner) {
        var cachees = Cacher();
        bool valide = false;
        try {
            using (var d = Creer()) {
                var f = owner as System.Windows.Forms.Form;
                // The owner bounds are taken before showing, so the dialog's own activation does
                // not affect the area to avoid.
                System.Drawing.Rectangle ev = f != null ? f.Bounds : System.Drawing.Rectangle.Empty;
                d.Shown += delegate { Placer(d, ev); d.Activate(); };
                d.ShowDialog(owner);
                valide = d.ApercuValide;
            }
        } finally { Reafficher(cachees, valide); }
        if (valide) System.Windows.Forms.MessageBox.Show(owner, "Position enregistrée ✓", "DocFace",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
        return valide;
    }

    // Aperçu NON modal (même fenêtre, vraies fenêtres masquées).
    // 'fin' reçoit true si la position a été enregistrée.
    public static BoxForm Afficher(System.Windows.Forms.Form owner, System.Action<bool> fin) {
        var cachees = Cacher();
        BoxForm d = Creer();
        d.FormClosed += delegate {
            Reafficher(cachees, d.ApercuValide);
            // An error thrown by the caller's callback is logged rather than rethrown, so the
            // close handler always finishes.
            if (fin != null) { try { fin(d.ApercuValide); } catch (System.Exception ex) { ErreurGlobale.Journaliser(ex, "apercu_fin"); } }
        };
        d.Shown += delegate { Placer(d, owner != null ? owner.Bounds : System.Drawing.Rectangle.Empty); };
        d.Show(owner);
        return d;
    }
}
