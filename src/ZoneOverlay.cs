using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

/// <summary>Consignes avant un repérage à l'écran : « Capturer l'écran » (OK) ou « Annuler ».</summary>
internal sealed class SetupToast : Form
{
    const int W = 520;

    public SetupToast()
        : this("DocFace - Zone des numéros de téléphone",
               "1. Dans votre logiciel métier, ouvrez le dossier d’un patient qui a un numéro de portable.\r\n" +
               "2. Cliquez sur « Capturer l’écran », puis entourez avec la souris les cases des numéros de téléphone et leurs libellés.")
    {
    }

    public SetupToast(string titre, string texte)
    {
        Marque.Iconiser(this);
        Dpi.Suivre(this);
        string sujet = titre ?? string.Empty;
        if (sujet.StartsWith("DocFace - ", StringComparison.Ordinal)) sujet = sujet.Substring(10);
        Dialogue.Preparer(this, sujet, "Repérage à l’écran, en deux étapes.", W, 200);
        Text = titre;
        TopMost = true;

        // Hauteur du texte mesurée : les consignes sont de longueur variable.
        Label l = Dialogue.Texte(this, texte, 0, 0, W - 64, 20, 9.5f, false, Style2.Name);
        Size besoin = TextRenderer.MeasureText(l.Text, l.Font, new Size(l.Width, int.MaxValue), TextFormatFlags.WordBreak);
        // At least 40 scaled pixels high, plus 6 of margin under the measured text.
        int h = Math.Max(Dpi.S(40), besoin.Height + Dpi.S(6));
        Carte c = Dialogue.NouvelleCarte(this, 16, 80, W - 32, 0);
        c.Height = h + Dpi.S(28);
        Controls.Remove(l);
        c.Controls.Add(l);
        l.Bounds = new Rectangle(Dpi.S(16), Dpi.S(14), l.Width, h);

        int y = c.Bottom + Dpi.S(14);
        // Buttons are right-aligned: Annuler ends 16 from the right edge, and Capturer sits 8 to
        // its left.
        Button capturer = Dialogue.Bouton(this, "Capturer l’écran", W - 16 - 110 - 8 - 160, 0, 160, true);
        Button annuler = Dialogue.Bouton(this, "Annuler", W - 16 - 110, 0, 110, false);
        capturer.Top = y; annuler.Top = y;
        capturer.DialogResult = DialogResult.OK;
        annuler.DialogResult = DialogResult.Cancel;
        AcceptButton = capturer; CancelButton = annuler;
        ClientSize = new Size(Dpi.S(W), y + capturer.Height + Dpi.S(16));
    }
}

/// <summary>
/// Sélection d'une zone sur une capture de tout l'écran virtuel : la capture est affichée
/// plein cadre, assombrie hors de la sélection ; la souris trace un rectangle, Échap annule.
/// </summary>
internal sealed class ZoneOverlay : Form
{
    const string ConsigneParDefaut = "Tracez un rectangle autour des numéros de téléphone, puis relâchez.   Échap : annuler";

    readonly Bitmap _shot;      // capture (appartient à l'appelant)
    readonly Bitmap _sombre;    // même capture, assombrie
    readonly Rectangle _virt;
    readonly string _consigne;
    readonly Font _police;
    Point _debut;
    Rectangle _sel;             // sélection en cours, coordonnées de la capture
    bool _trace;

    /// <summary>Zone choisie, en coordonnées écran.</summary>
    public Rectangle Selection;

    public ZoneOverlay(Bitmap shot, Rectangle virt) : this(shot, virt, null) { }

    public ZoneOverlay(Bitmap shot, Rectangle virt, string hint)
    {
        Marque.Iconiser(this);
        Dpi.Suivre(this);
        _shot = shot;
        _virt = virt;
        _consigne = string.IsNullOrEmpty(hint) ? ConsigneParDefaut : hint;
        _police = Dpi.Font("Segoe UI", 11f, FontStyle.Bold);
        // The darkened copy is built once so each paint is a straight blit, not a re-blend of the
        // veil.
        _sombre = new Bitmap(shot.Width, shot.Height, PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(_sombre))
        using (SolidBrush voile = new SolidBrush(Color.FromArgb(110, 0, 0, 0)))
        {
            g.DrawImage(shot, new Rectangle(0, 0, shot.Width, shot.Height));
            g.FillRectangle(voile, 0, 0, shot.Width, shot.Height);
        }

        Text = "DocFace – Sélection";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        BackColor = Color.Black;
        Cursor = Cursors.Cross;
        DoubleBuffered = true;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Bounds = virt;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Bounds are applied again here.
        Bounds = _virt;   // le système peut avoir ajusté la taille à la création
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Activate();
        Focus();
    }

    /// <summary>Rendu de la fenêtre pendant le tracé de sel (coordonnées de la capture), sans l'afficher.</summary>
    public Bitmap DemoRendu(Rectangle sel)
    {
        Bitmap b = new Bitmap(_shot.Width, _shot.Height);
        using (Graphics g = Graphics.FromImage(b)) Peindre(g, sel);
        return b;
    }

    /// <summary>
    /// Left empty so no background erase happens before Peindre, which covers the whole surface.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e) { Peindre(e.Graphics, _sel); }

    // Dessin commun à l'écran et à DemoRendu.
    void Peindre(Graphics g, Rectangle sel)
    {
        Rectangle tout = new Rectangle(0, 0, _shot.Width, _shot.Height);
        // Nearest-neighbour with half-pixel offset copies capture pixels 1:1, with no blur or
        // shift.
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.DrawImage(_sombre, tout, tout, GraphicsUnit.Pixel);
        sel.Intersect(tout);
        if (sel.Width > 0 && sel.Height > 0)
        {
            g.DrawImage(_shot, sel, sel, GraphicsUnit.Pixel);
            // Back to default offset so the border lands on whole pixels.
            g.PixelOffsetMode = PixelOffsetMode.Default;
            using (Pen p = new Pen(Color.FromArgb(240, 80, 20), Math.Max(2f, Dpi.Sf(2f))))
            {
                p.Alignment = PenAlignment.Inset;
                // DrawRectangle covers width+1 pixels, hence the -1; Max(1, …) keeps a 1-pixel
                // selection drawable.
                g.DrawRectangle(p, sel.X, sel.Y, Math.Max(1, sel.Width - 1), Math.Max(1, sel.Height - 1));
            }
        }
        g.PixelOffsetMode = PixelOffsetMode.Default;

        // Consigne en haut, centrée sur l'écran principal quand il est dans la capture.
        Rectangle zone = tout;
        Rectangle princ = Screen.PrimaryScreen.Bounds;
        // Screen coordinates to capture coordinates: with the virtual screen at (-1920, 0), a
        // primary screen at (0, 0) sits at (1920, 0) in the capture.
        princ.Offset(-_virt.X, -_virt.Y);
        princ.Intersect(tout);
        if (princ.Width > 0 && princ.Height > 0) zone = princ;
        Size t = TextRenderer.MeasureText(g, _consigne, _police, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        // The 40-pixel padding is split 20 on each side of the text.
        Rectangle bandeau = new Rectangle(zone.X + (zone.Width - t.Width - Dpi.S(40)) / 2, zone.Y + Dpi.S(24), t.Width + Dpi.S(40), t.Height + Dpi.S(20));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath chemin = Style2.Arrondi(bandeau, Dpi.Sf(8f)))
        using (SolidBrush fond = new SolidBrush(Color.FromArgb(230, Style2.Head)))
            g.FillPath(fond, chemin);
        g.SmoothingMode = SmoothingMode.None;
        TextRenderer.DrawText(g, _consigne, _police, bandeau, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        _trace = true;
        _debut = e.Location;
        Changer(Rectangle.Empty);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_trace) return;
        // Normalised so that dragging up or to the left still gives a positive size.
        Changer(Rectangle.FromLTRB(Math.Min(_debut.X, e.X), Math.Min(_debut.Y, e.Y), Math.Max(_debut.X, e.X), Math.Max(_debut.Y, e.Y)));
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left || !_trace) return;
        _trace = false;
        Rectangle r = _sel;
        r.Intersect(new Rectangle(0, 0, _shot.Width, _shot.Height));
        // Under 4 pixels in either direction counts as a click; the overlay stays open for another
        // try.
        if (r.Width < 4 || r.Height < 4) { Changer(Rectangle.Empty); return; }   // simple clic : on recommence
        // Client coordinates equal capture pixels because the borderless form covers _virt
        // exactly; adding the origin gives screen coordinates.
        Selection = new Rectangle(r.X + _virt.X, r.Y + _virt.Y, r.Width, r.Height);
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Caught here so Escape cancels whatever control has focus.
        if (keyData == Keys.Escape)
        {
            DialogResult = DialogResult.Cancel;
            Close();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // Ne redessine que ce qui change entre l'ancienne et la nouvelle sélection.
    void Changer(Rectangle r)
    {
        Rectangle avant = _sel;
        _sel = r;
        // The union covers both the area the old selection leaves and the one the new selection
        // takes.
        Rectangle a = avant.IsEmpty ? r : (r.IsEmpty ? avant : Rectangle.Union(avant, r));
        if (a.IsEmpty) return;
        // Margin so the old border is fully repainted.
        a.Inflate(Dpi.S(4), Dpi.S(4));
        Invalidate(a);
    }

    protected override void Dispose(bool disposing)
    {
        // _shot belongs to the caller and is not disposed here.
        if (disposing) { _sombre.Dispose(); _police.Dispose(); }
        base.Dispose(disposing);
    }
}
