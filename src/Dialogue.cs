/// <summary>Fenêtres de dialogue à cartes (réglages, zones, ce poste, installation) : bandeau, cartes, boutons, textes.</summary>
internal static class Dialogue {
    /// <summary>
    /// Shared light background for the dialogs; Preparer paints every dialog with it, and Carte
    /// falls back to it for the area outside its rounded shape when it has no parent.
    /// </summary>
    public static readonly System.Drawing.Color Fond = System.Drawing.Color.FromArgb(245, 248, 251);

    /// <summary>
    /// Sizes are given in unscaled units and go through Dpi.S, like every coordinate in these
    /// helpers. ClientSize must be set before the banner is built, because the banner takes its
    /// width from it.
    /// </summary>
    public static void Preparer(System.Windows.Forms.Form f, string titre, string sousTitre, int largeur, int hauteur) {
        f.Text = "DocFace – " + titre;
        f.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        f.MaximizeBox = false; f.MinimizeBox = false;
        f.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        f.Font = Dpi.Font("Segoe UI", 9f);
        f.BackColor = Fond;
        f.ShowInTaskbar = true;
        f.ClientSize = new System.Drawing.Size(Dpi.S(largeur), Dpi.S(hauteur));

        Bandeau b = new Bandeau(titre, sousTitre);
        // The banner keeps the default top-left anchoring, so it takes the width the form has now
        // and does not follow a later resize. Content placed below it must start under Dpi.S(64).
        b.Bounds = new System.Drawing.Rectangle(0, 0, f.ClientSize.Width, Dpi.S(64));
        f.Controls.Add(b);
    }

    /// <summary>
    /// Every button is 32 units high. The primaire flag picks bold text and the filled colours
    /// instead of the white look. The button is added to the parent and returned, so the caller
    /// attaches its Click handler.
    /// </summary>
    public static System.Windows.Forms.Button Bouton(System.Windows.Forms.Control parent, string texte, int x, int y, int w, bool primaire) {
        System.Windows.Forms.Button b = new System.Windows.Forms.Button();
        b.Text = texte;
        b.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        b.Font = Dpi.Font("Segoe UI", 9f, primaire ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular);
        b.BackColor = primaire ? Style2.Btn : System.Drawing.Color.White;
        b.ForeColor = primaire ? System.Drawing.Color.White : Style2.Head;
        b.FlatAppearance.BorderColor = primaire ? Style2.BtnBorder : Style2.Border;
        b.FlatAppearance.MouseOverBackColor = primaire ? Style2.BtnHover : Style2.Badge;
        b.Cursor = System.Windows.Forms.Cursors.Hand;
        b.Bounds = new System.Drawing.Rectangle(Dpi.S(x), Dpi.S(y), Dpi.S(w), Dpi.S(32));
        parent.Controls.Add(b);
        return b;
    }

    /// <summary>
    /// Places a white rounded card at unscaled coordinates inside the parent and returns it, so
    /// texts and buttons can be added onto it.
    /// </summary>
    public static Carte NouvelleCarte(System.Windows.Forms.Control parent, int x, int y, int w, int h) {
        Carte c = new Carte();
        c.Bounds = new System.Drawing.Rectangle(Dpi.S(x), Dpi.S(y), Dpi.S(w), Dpi.S(h));
        parent.Controls.Add(c);
        return c;
    }

    /// <summary>
    /// The label has a transparent background, so it shows the white of a card or the dialog
    /// background behind it. The pt argument is a font size; it is not scaled like x, y, w and h.
    /// </summary>
    public static System.Windows.Forms.Label Texte(System.Windows.Forms.Control parent, string texte, int x, int y, int w, int h, float pt, bool gras, System.Drawing.Color c) {
        System.Windows.Forms.Label l = new System.Windows.Forms.Label();
        l.Text = texte;
        l.Font = Dpi.Font("Segoe UI", pt, gras ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular);
        l.ForeColor = c;
        l.BackColor = System.Drawing.Color.Transparent;
        l.Bounds = new System.Drawing.Rectangle(Dpi.S(x), Dpi.S(y), Dpi.S(w), Dpi.S(h));
        parent.Controls.Add(l);
        return l;
    }
}

// Bandeau d'en-tête : logo sur fond blanc arrondi, titre et sous-titre.
internal sealed class Bandeau : System.Windows.Forms.Control {
    private readonly string _t;
    private readonly string _s;
    public Bandeau(string t, string s) {
        // A null subtitle becomes empty. The title is kept as given.
        _t = t; _s = s ?? string.Empty;
        SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.ResizeRedraw
               | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Style2.Head;
    }

    /// <summary>
    /// Layout example at scale 1 with a height of 64: the logo square is 36, ly = (64 − 36) / 2 =
    /// 14 and lx = 16. The icon is inset 2.5 on each side, so it is 31 × 31. Text starts at tx = 16
    /// + 36 + 12 = 64.
    /// </summary>
    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e) {
        System.Drawing.Graphics g = e.Graphics;
        Style2.Prepare(g, BackColor);
        float d = Dpi.Sf(36f), ly = (Height - d) / 2f, lx = Dpi.Sf(16f);
        using (System.Drawing.Drawing2D.GraphicsPath p = Style2.Arrondi(new System.Drawing.RectangleF(lx, ly, d, d), Dpi.Sf(8f)))
        using (System.Drawing.SolidBrush fb = new System.Drawing.SolidBrush(System.Drawing.Color.White))
            g.FillPath(fb, p);
        float p2 = Dpi.Sf(2.5f);
        Marque.Dessiner(g, Marque.LogoIcone, new System.Drawing.RectangleF(lx + p2, ly + p2, d - 2 * p2, d - 2 * p2));
        int tx = (int)(lx + d) + Dpi.S(12);
        // The title sits in a band from y 10 to 36, and the subtitle in a band from y 36 to 56.
        // Both are cut with an ellipsis when wider than the control minus a 12-unit right margin.
        using (System.Drawing.Font ft = Dpi.Font("Segoe UI", 12.5f, System.Drawing.FontStyle.Bold))
            System.Windows.Forms.TextRenderer.DrawText(g, _t, ft, new System.Drawing.Rectangle(tx, Dpi.S(10), Width - tx - Dpi.S(12), Dpi.S(26)), System.Drawing.Color.White,
                System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.NoPadding);
        using (System.Drawing.Font fs = Dpi.Font("Segoe UI", 9f))
            System.Windows.Forms.TextRenderer.DrawText(g, _s, fs, new System.Drawing.Rectangle(tx, Dpi.S(36), Width - tx - Dpi.S(12), Dpi.S(20)), Style2.HeadSub,
                System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.NoPadding);
    }
}

internal sealed class Carte : System.Windows.Forms.Panel {
    public Carte() {
        SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.ResizeRedraw
               | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = System.Drawing.Color.White;
    }
    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e) {
        System.Drawing.Graphics g = e.Graphics;
        // The parent's colour is passed to Style2.Prepare, so the corners outside the rounded path
        // match what the card sits on.
        Style2.Prepare(g, Parent != null ? Parent.BackColor : Dialogue.Fond);
        using (System.Drawing.Drawing2D.GraphicsPath p = Style2.Arrondi(Style2.Interieur(Size, 1f), Dpi.Sf(9f))) {
            using (System.Drawing.SolidBrush fb = new System.Drawing.SolidBrush(System.Drawing.Color.White)) g.FillPath(fb, p);
            using (System.Drawing.Pen pe = new System.Drawing.Pen(System.Drawing.Color.FromArgb(210, 224, 238))) g.DrawPath(pe, p);
        }
    }
}
