/*
 * A settings dialog that hosts a ChoixVideos chooser, loaded with the current BoutonsConfig. On
 * save, it sends the chooser's direct and extended lists to the server with the stored token and
 * login. If the server accepts, the returned config is exposed through Result and Saved, and the
 * dialog closes with OK. The DocFace banner is added after the layout is built, by pushing every
 * existing control down by its height.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// ============================================================
//  FENÊTRE "Affichage des boutons" — un ChoixVideos (liste des
//  vidéos + emplacements, glisser-déposer), enregistrement côté
//  serveur.
// ============================================================
internal sealed class SettingsForm : Form
{
    /// <summary>
    /// Login and token are kept only to be passed to BrateLorClient.PutBoutons on save.
    /// </summary>
    readonly string _login;
    readonly string _token;
    readonly ChoixVideos _choix;
    bool _saved;

    /// <summary>
    /// Stays null unless a save reached the server and came back with Ok.
    /// </summary>
    public BoutonsConfig Result;
    public bool Saved { get { return _saved; } }

    public SettingsForm(string login, string token, BoutonsConfig current)
    {
        Marque.Iconiser(this);
        _login = login;
        _token = token;

        Text = "DocFace – Affichage des boutons";
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(Dpi.S(760), Dpi.S(556));
        MinimumSize = new Size(Dpi.S(760), Dpi.S(520));
        Font = Dpi.Font("Segoe UI", 9f);
        Dpi.Suivre(this);
        ShowInTaskbar = true;

        _choix = new ChoixVideos(260, 220, 44, 6, true);
        _choix.Location = new Point(Dpi.S(12), Dpi.S(12));
        // Only the height is scaled here; the width set by ChoixVideos is kept, and the bottom
        // anchor lets the list grow when the window is resized.
        _choix.Size = new Size(_choix.Width, Dpi.S(492));
        _choix.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
        Controls.Add(_choix);

        Button save = new Button { Text = "Enregistrer", Location = new Point(Dpi.S(536), Dpi.S(516)), Size = new Size(Dpi.S(100), Dpi.S(28)), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        save.Click += OnSave;
        Controls.Add(save);
        Button cancel = new Button { Text = "Annuler", Location = new Point(Dpi.S(644), Dpi.S(516)), Size = new Size(Dpi.S(100), Dpi.S(28)), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(cancel);
        // Escape triggers the same cancel handler, so the window closes without saving.
        CancelButton = cancel;

        // Bandeau DocFace + désignation de la fenêtre. Insertion des 64 pixels
        // sous le client existant : les contrôles s'ancrent en haut/gauche le
        // temps du décalage, puis retrouvent leurs ancrages d'origine.
        int banH = Dpi.S(64);
        var anchors = new System.Collections.Generic.Dictionary<Control, AnchorStyles>();
        foreach (Control c in Controls) { anchors[c] = c.Anchor; c.Anchor = AnchorStyles.Top | AnchorStyles.Left; }
        foreach (Control c in Controls) c.Top += banH;
        // Raises the minimum height by the banner height, for example 520 + 64 at 100% scaling, so
        // the window cannot shrink over the shifted controls.
        MinimumSize = new Size(MinimumSize.Width, MinimumSize.Height + banH);
        ClientSize = new Size(ClientSize.Width, ClientSize.Height + banH);
        // Original anchors come back only after the resize, so later user resizing behaves as
        // designed.
        foreach (var kv in anchors) kv.Key.Anchor = kv.Value;
        BackColor = Style2.Fond;
        var bandeau = new Bandeau("Affichage des boutons", "Glissez les vidéos de la liste vers les emplacements · 6 en direct, 10 en vue agrandie");
        // The banner is added after the shift, so it stays at the top and is not moved itself.
        bandeau.Bounds = new Rectangle(0, 0, ClientSize.Width, banH);
        bandeau.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        Controls.Add(bandeau);
        // Only buttons are restyled: Save gets the bold primary look, and any other button gets
        // the white secondary look.
        foreach (Control c in Controls)
        {
            var b = c as Button;
            if (b == null) continue;
            bool prim = b == save;
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = prim ? Style2.Btn : Color.White;
            b.ForeColor = prim ? Color.White : Style2.Head;
            b.Font = Dpi.Font("Segoe UI", 9f, prim ? FontStyle.Bold : FontStyle.Regular);
            b.FlatAppearance.BorderColor = prim ? Style2.BtnBorder : Style2.Border;
        }

        _choix.Charger(current);
    }

    void OnSave(object sender, EventArgs e)
    {
        // Until the chooser reports Recu, a click does nothing and shows no message.
        if (!_choix.Recu) return;
        _choix.Msg.Text = "Enregistrement…";
        string[] direct = _choix.Direct();
        string[] etendu = _choix.Etendu();
        BoutonsConfig res = null; string err = null;
        // Any exception from the call is reduced to a generic network error.
        try { res = BrateLorClient.PutBoutons(_token, _login, direct, etendu); }
        catch (Exception) { err = "Erreur réseau"; }
        if (err != null) { _choix.Msg.Text = err; return; }
        // A null response is reported as HTTP status 0 with no error text.
        if (res == null || !res.Ok) { _choix.Msg.Text = Messages.ApiError(res != null ? res.Http : 0, res != null ? res.Error : null); return; }
        Result = res; _saved = true;
        DialogResult = DialogResult.OK; Close();
    }
}
