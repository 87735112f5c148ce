/// <summary>
/// A clickable strip with a separator line along its top edge and a centred chevron: it points down
/// while closed and up while open. The background lightens while the mouse is over it. Setting
/// Ouvert stores the state, switches the accessible name and tooltip between "Réduire" and
/// "Agrandir", and repaints. The strip never changes Ouvert by itself, so its owner must set it,
/// for example on click. Drawing sizes go through Fen.Sf, and the pen is never thinner than 1.6.
/// </summary>
internal sealed class ExpandBar : System.Windows.Forms.Control {
    public ExpandBar() {
        SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.ResizeRedraw
               | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = System.Windows.Forms.Cursors.Hand;
        TabStop = false;
        // _tip is created by its field initializer before the constructor body runs, so this
        // setter call already gives the tooltip its text.
        Ouvert = false;
    }
    private bool _hover;
    private bool _ouvert;
    private readonly System.Windows.Forms.ToolTip _tip = new System.Windows.Forms.ToolTip();

    public bool Ouvert {
        get { return _ouvert; }
        set { _ouvert = value; AccessibleName = value ? "Réduire" : "Agrandir"; _tip.SetToolTip(this, AccessibleName); Invalidate(); }
    }
    protected override void Dispose(bool disposing) { if (disposing) _tip.Dispose(); base.Dispose(disposing); }
    protected override void OnMouseEnter(System.EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(System.EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e) {
        System.Drawing.Graphics g = e.Graphics;
        Style2.Prepare(g, _hover ? System.Drawing.Color.FromArgb(214, 236, 234) : Style2.StatusBg);
        using (System.Drawing.Pen sep = new System.Drawing.Pen(System.Drawing.Color.FromArgb(206, 224, 236), 1f))
            g.DrawLine(sep, 0f, 0.5f, Width, 0.5f);
        // The chevron is 14 wide and 7 high before scaling. Adding 0.5 to cy nudges it below the
        // 1-pixel separator drawn at the top.
        float w = Fen.Sf(14f), h = Fen.Sf(7f), cx = Width / 2f, cy = Height / 2f + 0.5f;
        using (System.Drawing.Pen p = new System.Drawing.Pen(Style2.Head, System.Math.Max(1.6f, Fen.Sf(2.2f)))) {
            p.StartCap = p.EndCap = System.Drawing.Drawing2D.LineCap.Round;
            p.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
            if (_ouvert)
                g.DrawLines(p, new[] { new System.Drawing.PointF(cx - w / 2, cy + h / 2),
                    new System.Drawing.PointF(cx, cy - h / 2), new System.Drawing.PointF(cx + w / 2, cy + h / 2) });
            else
                g.DrawLines(p, new[] { new System.Drawing.PointF(cx - w / 2, cy - h / 2),
                    new System.Drawing.PointF(cx, cy + h / 2), new System.Drawing.PointF(cx + w / 2, cy - h / 2) });
        }
    }
}
