/*
 * Builds a settings dialog of stacked cards, each of which opens a sub-dialog or runs an action,
 * and records what changed in public flags and in Result. The constructor lays the cards out top
 * to bottom from a running y, then sizes the client area from the final y. A one-second timer
 * rewrites the update label from MiseAJour.Etat, which OnMaj also sets, and the timer stops when
 * the form closes. The size combo is rebuilt after each choice and after the position preview,
 * under a flag that keeps the rebuild from re-triggering a choice.
 */
using System;
using System.Windows.Forms;

internal sealed class ReglagesForm : Form
{
    private readonly string _login;
    private readonly string _token;
    private readonly Func<BoutonsConfig> _boutons;
    private readonly Label _maj;
    /// <summary>
    /// These flags start false and are only ever set to true here, so changes accumulate across
    /// several sub-dialogs opened in one session.
    /// </summary>
    public bool PortableChanged, PosteChanged, PositionChanged, MedecinZoneChanged;
    /// <summary>
    /// Stays null unless the display dialog closes with OK and a non-null result; the last accepted
    /// result replaces any earlier one.
    /// </summary>
    public BoutonsConfig Result;

    /// <summary>
    /// Layout units before Dpi scaling: W is the form width, CW and CH are each card's size, and BW
    /// is the width of the right-hand button or combo.
    /// </summary>
    const int W = 580, CW = 548, CH = 78, BW = 220;
    ComboBox _taille;
    /// <summary>
    /// True while RemplirTaille refills the combo, so the selection handler ignores the
    /// programmatic index changes that the refill causes.
    /// </summary>
    bool _tailleMaj;

    public ReglagesForm(string login, string token, string medecin, Func<BoutonsConfig> boutons)
    {
        Marque.Iconiser(this);
        _login = login ?? string.Empty;
        _token = token;
        _boutons = boutons;
        Dialogue.Preparer(this, "Réglages", "BrateLor" + (string.IsNullOrEmpty(medecin) ? "" : " · " + medecin), W, 600);
        Dpi.Suivre(this);

        // y is the top of the next card; each card takes 88 units, which is its height of 78 plus
        // a 10 gap.
        int y = 80;
        Section(y, "Comptes des médecins", "Médecins de ce poste et abonnements.", "Ouvrir…", OnComptes); y += 88;
        Section(y, "Affichage", "Choix et ordre des vidéos : 6 boutons en direct, 10 en vue agrandie.", "Ouvrir…", OnAffichage); y += 88;
        Section(y, "Zones d’identification", "Où BrateLor lit le portable du patient et le médecin connecté.", "Ouvrir…", OnZones); y += 88;
        Section(y, "Position de la fenêtre", "Une fenêtre d’exemple apparaît : ajustez-la, placez-la, puis validez.", "Sauvegarder la position de la fenêtre", OnPosition); y += 88;

        var cTaille = Dialogue.NouvelleCarte(this, 16, y, CW, CH);
        Dialogue.Texte(cTaille, "Taille de la fenêtre", 16, 10, 280, 22, 10F, true, Style2.Name);
        Dialogue.Texte(cTaille, "Textes, initiales et boutons s’agrandissent ensemble.", 16, 34, 280, 36, 9F, false, Style2.Line);
        _taille = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Dpi.Font("Segoe UI", 9.5F), Location = new System.Drawing.Point(Dpi.S(312), Dpi.S(25)), Width = Dpi.S(BW) };
        cTaille.Controls.Add(_taille);
        RemplirTaille();
        _taille.SelectedIndexChanged += delegate
        {
            // Besides refill events, this rejects the extra entry that RemplirTaille appends for a
            // non-preset size: with four presets that entry sits at index 4, which equals
            // Choix.Length.
            if (_tailleMaj || _taille.SelectedIndex < 0 || _taille.SelectedIndex >= FenetreTaille.Choix.Length) return;
            // Choix holds percentages, so a choice of 125 becomes a factor of 1.25.
            FenetreTaille.Choisir(FenetreTaille.Choix[_taille.SelectedIndex] / 100.0F);
            // The refill selects the new size and drops any earlier custom entry.
            RemplirTaille();
        };
        y += 88;

        // Mise à jour (client installé uniquement).
        var cMaj = Dialogue.NouvelleCarte(this, 16, y, CW, CH);
        Dialogue.Texte(cMaj, "Mise à jour", 16, 10, 280, 22, 10F, true, Style2.Name);
        _maj = Dialogue.Texte(cMaj, "", 16, 34, 280, 36, 9F, false, Style2.Line);
        Button bMaj = Dialogue.Bouton(cMaj, "Rechercher une mise à jour", 312, 23, BW, false);
        bMaj.Click += delegate { OnMaj(); };
        y += 94;

        Button fermer = Dialogue.Bouton(this, "Fermer", 454, y, 110, true);
        fermer.DialogResult = DialogResult.OK;
        // Close answers both Enter and Escape, and its OK result closes the dialog.
        AcceptButton = fermer; CancelButton = fermer;
        // The height is the button row's y plus the button height of 32 and a bottom margin of 16,
        // scaled together.
        ClientSize = new System.Drawing.Size(Dpi.S(W), Dpi.S(y + 32 + 16));

        // Shows the status once right away, because the first timer tick comes only a second
        // later.
        AfficherMaj();
        _t.Interval = 1000;
        _t.Tick += delegate { ErreurGlobale.Proteger("reglages_maj", AfficherMaj); };
        _t.Start();
        FormClosed += delegate { _t.Stop(); };
    }

    void RemplirTaille()
    {
        _tailleMaj = true;
        try
        {
            _taille.Items.Clear();
            for (int i = 0; i < FenetreTaille.Choix.Length; i++)
                _taille.Items.Add(FenetreTaille.Noms[i] + " (" + FenetreTaille.Choix[i] + " %)");
            // Fen.Taille is a factor: 1.1 rounds to 110 and is looked up in Choix, and a value not
            // found there gets its own appended label so the combo still shows it.
            int pct = (int)Math.Round(Fen.Taille * 100.0F);
            int idx = Array.IndexOf(FenetreTaille.Choix, pct);
            if (idx < 0) { _taille.Items.Add(FenetreTaille.Libelle(Fen.Taille)); idx = _taille.Items.Count - 1; }
            _taille.SelectedIndex = idx;
        }
        finally { _tailleMaj = false; }
    }

    private readonly Timer _t = new Timer();

    void AfficherMaj()
    {
        string etat = string.IsNullOrEmpty(MiseAJour.Etat) ? string.Empty : MiseAJour.Etat;
        string txt = "Version installée : " + AppVersion.Current + (etat.Length > 0 ? "\r\n" + etat : string.Empty);
        // Assigning only on change avoids a repaint on every tick.
        if (_maj.Text != txt) _maj.Text = txt;
    }

    void Section(int y, string titre, string desc, string bouton, Action clic)
    {
        var c = Dialogue.NouvelleCarte(this, 16, y, CW, CH);
        Dialogue.Texte(c, titre, 16, 10, 280, 22, 10F, true, Style2.Name);
        Dialogue.Texte(c, desc, 16, 34, 280, 36, 9F, false, Style2.Line);
        Button b = Dialogue.Bouton(c, bouton, 312, 23, BW, true);
        b.Click += delegate
        {
            // An exception from any section action becomes a warning box instead of escaping the
            // click handler.
            try { clic(); }
            catch (Exception ex) { MessageBox.Show(this, ErreurGlobale.Message(ex), "BrateLor", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
    }

    /// <summary>Login pour les réglages : session courante, sinon unique médecin du poste.</summary>
    string Cle()
    {
        // With no session and either zero or several doctors on the station, the key is empty, and
        // ZonesForm treats an empty key as having no session.
        if (!string.IsNullOrEmpty(_login)) return _login;
        PosteConfig cur = PosteConfig.Current;
        return cur != null && cur.Medecins.Count == 1 ? cur.Medecins[0].Key : string.Empty;
    }

    void OnComptes()
    {
        if (PosteConfig.Current == null)
        {
            MessageBox.Show(this, "Disponible sur un poste où BrateLor est installé.", "BrateLor");
            return;
        }
        bool changePos;
        // A position change also counts as a station change, whatever ShowFor returned.
        if (PosteForm.ShowFor(this, out changePos)) PosteChanged = true;
        if (changePos) { PositionChanged = true; PosteChanged = true; }
    }

    void OnAffichage()
    {
        // Unlike the zones dialog, this one has no fallback to the station's only doctor.
        if (string.IsNullOrEmpty(_login))
        {
            MessageBox.Show(this, "Ouvrez votre logiciel métier (session du médecin) : BrateLor doit savoir quel médecin est connecté pour afficher ses vidéos.", "BrateLor");
            return;
        }
        // The wait cursor is restored even if the delegate throws; the exception then reaches the
        // section's warning box.
        Cursor = Cursors.WaitCursor;
        BoutonsConfig cur;
        try { cur = _boutons != null ? _boutons() : null; }
        finally { Cursor = Cursors.Default; }
        using (var f = new SettingsForm(_login, _token, cur))
            if (f.ShowDialog(this) == DialogResult.OK && f.Result != null)
                Result = f.Result;
    }

    void OnZones()
    {
        using (var f = new ZonesForm(Cle()))
        {
            f.ShowDialog(this);
            if (f.PortableChanged) PortableChanged = true;
            if (f.MedecinZoneChanged) MedecinZoneChanged = true;
        }
    }

    void OnPosition()
    {
        if (ApercuPosition.Ouvrir(this)) PositionChanged = true;
        // Refills whatever the preview returns, so the combo matches the current Fen.Taille.
        RemplirTaille();
    }

    void OnMaj()
    {
        // AfficherMaj is called directly so the new status shows without waiting for the next
        // tick.
        if (!Installation.IsInstalledApp())
        {
            MiseAJour.Etat = "Mises à jour : uniquement pour BrateLor installé.";
            AfficherMaj();
            return;
        }
        MiseAJour.Etat = "Recherche d’une mise à jour…";
        AfficherMaj();
        // Later changes to MiseAJour.Etat reach the label only through the one-second timer.
        MiseAJour.Start(BrateLorClient.BaseUrl);
        MiseAJour.CheckNow();
    }
}
