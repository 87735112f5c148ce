using System;
using System.Windows.Forms;

/// <summary>« Ce poste » : médecins et abonnements, coin de la fenêtre, version installée.</summary>
internal sealed class PosteForm : Form
{
    readonly PosteConfig _cfg;
    readonly bool _demo;
    readonly ListView _liste;
    readonly ComboBox _coin;
    readonly Label _maj;
    readonly Timer _t = new Timer();
    bool _modifie;
    bool _coinMaj;

    const int W = 620, CW = 588;
    static readonly string[] Coins = { "hd", "hg", "bd", "bg" };
    static readonly string[] NomsCoins = { "Haut droite", "Haut gauche", "Bas droite", "Bas gauche" };

    public PosteForm(PosteConfig cfg, bool demo)
    {
        Marque.Iconiser(this);
        Dpi.Suivre(this);
        _cfg = cfg;
        _demo = demo;
        Dialogue.Preparer(this, "Ce poste", "Médecins de ce poste, abonnements et réglages de la fenêtre.", W, 620);

        // Nom de l'ordinateur.
        Carte cNom = Dialogue.NouvelleCarte(this, 16, 80, CW, 52);
        Dialogue.Texte(cNom, "Ordinateur", 16, 14, 160, 24, 10f, true, Style2.Name);
        Label nom = Dialogue.Texte(cNom, string.IsNullOrEmpty(cfg.PosteNom) ? "—" : cfg.PosteNom, 180, 14, CW - 196, 24, 10f, false, Style2.Name);
        nom.AutoEllipsis = true;

        // Médecins.
        Carte cMed = Dialogue.NouvelleCarte(this, 16, 142, CW, 240);
        Dialogue.Texte(cMed, "Médecins de ce poste", 16, 10, 300, 24, 10f, true, Style2.Name);
        _liste = new ListView();
        _liste.View = View.Details;
        _liste.FullRowSelect = true;
        _liste.MultiSelect = false;
        _liste.HideSelection = false;
        _liste.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        _liste.BorderStyle = BorderStyle.FixedSingle;
        _liste.Font = Dpi.Font("Segoe UI", 9.5f);
        _liste.Bounds = new System.Drawing.Rectangle(Dpi.S(16), Dpi.S(40), Dpi.S(CW - 32), Dpi.S(140));
        _liste.Columns.Add("Médecin", Dpi.S(300));
        _liste.Columns.Add("Abonnement", Dpi.S(230));
        cMed.Controls.Add(_liste);
        Button ajouter = Dialogue.Bouton(cMed, "Ajouter un médecin…", 16, 192, 170, true);
        Button changer = Dialogue.Bouton(cMed, "Changer l’identifiant…", 194, 192, 170, false);
        Button retirer = Dialogue.Bouton(cMed, "Retirer", 372, 192, 96, false);
        Button actualiser = Dialogue.Bouton(cMed, "Actualiser", 476, 192, 96, false);
        ajouter.Click += delegate { Agir("ce_poste_ajout", OnAjouter); };
        changer.Click += delegate { Agir("ce_poste_login", OnChangerLogin); };
        retirer.Click += delegate { Agir("ce_poste_retrait", OnRetirer); };
        actualiser.Click += delegate { Agir("ce_poste_sync", OnActualiser); };

        // Coin de la fenêtre.
        Carte cCoin = Dialogue.NouvelleCarte(this, 16, 392, CW, 78);
        Dialogue.Texte(cCoin, "Coin de la fenêtre", 16, 10, 320, 22, 10f, true, Style2.Name);
        Dialogue.Texte(cCoin, "Coin de l’écran où s’ouvre la fenêtre des boutons.", 16, 34, 320, 36, 9f, false, Style2.Line);
        _coin = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Dpi.Font("Segoe UI", 9.5f) };
        _coin.Bounds = new System.Drawing.Rectangle(Dpi.S(CW - 16 - 220), Dpi.S(25), Dpi.S(220), Dpi.S(28));
        _coin.Items.AddRange(NomsCoins);
        // An unknown Coin value shows the first entry without changing the configuration.
        int i = Array.IndexOf(Coins, cfg.Coin ?? "hd");
        // While this flag is set, OnCoin ignores selection changes, so filling the combo box does
        // not save or reset positions.
        _coinMaj = true;
        _coin.SelectedIndex = i < 0 ? 0 : i;
        _coinMaj = false;
        _coin.SelectedIndexChanged += delegate { Agir("ce_poste_coin", OnCoin); };
        cCoin.Controls.Add(_coin);

        // Mise à jour.
        Carte cMaj = Dialogue.NouvelleCarte(this, 16, 480, CW, 78);
        Dialogue.Texte(cMaj, "Mise à jour", 16, 10, 320, 22, 10f, true, Style2.Name);
        _maj = Dialogue.Texte(cMaj, string.Empty, 16, 34, CW - 32, 38, 9f, false, Style2.Line);

        Button fermer = Dialogue.Bouton(this, "Fermer", W - 16 - 110, 572, 110, true);
        fermer.DialogResult = DialogResult.OK;
        AcceptButton = fermer; CancelButton = fermer;
        ClientSize = new System.Drawing.Size(Dpi.S(W), Dpi.S(572 + 32 + 16));

        WizardForm.RemplirListe(_liste, _cfg);
        AfficherMaj();
        _t.Interval = 1000;
        // Refreshes the update status every second while the form is open; the timer stops when
        // the form closes.
        _t.Tick += delegate { ErreurGlobale.Proteger("ce_poste_maj", AfficherMaj); };
        _t.Start();
        FormClosed += delegate { _t.Stop(); };
    }

    /// <summary>Ouvre « Ce poste » sur PosteConfig.Current. Vrai si la configuration du poste a changé ;
    /// changePos : le coin de la fenêtre a changé.</summary>
    public static bool ShowFor(IWin32Window owner, out bool changePos)
    {
        // cfg is edited in place, so the coin is captured before the dialog opens in order to
        // detect a change afterwards.
        changePos = false;
        PosteConfig cfg = PosteConfig.Current;
        if (cfg == null) return false;
        string coin = cfg.Coin;
        using (PosteForm f = new PosteForm(cfg, false))
        {
            f.ShowDialog(owner);
            changePos = !string.Equals(coin, cfg.Coin, StringComparison.Ordinal);
            if (f._modifie) PosteConfig.Current = cfg;
            return f._modifie || changePos;
        }
    }

    void AfficherMaj()
    {
        string etat = MiseAJour.Etat ?? string.Empty;
        string txt = "Version installée : " + AppVersion.Current + (etat.Length > 0 ? "\r\n" + etat : string.Empty);
        if (_maj.Text != txt) _maj.Text = txt;
    }

    // Exécute une action du formulaire (rien en démonstration) ; une erreur est journalisée et expliquée.
    void Agir(string ctx, Action a)
    {
        // In demo mode every action does nothing.
        if (_demo) return;
        try { a(); }
        catch (Exception ex)
        {
            ErreurGlobale.Journaliser(ex, ctx);
            MessageBox.Show(this, ErreurGlobale.Message(ex), "DocFace", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // Enregistre poste.xml et rafraîchit la liste.
    void Enregistrer()
    {
        // The flag is set before saving, so the caller still learns of the in-memory change when
        // the save fails; the list is refreshed in both cases.
        _modifie = true;
        try { _cfg.Save(); }
        catch (Exception ex)
        {
            ErreurGlobale.Journaliser(ex, "ce_poste_enregistrer");
            MessageBox.Show(this, "Impossible d’enregistrer la configuration de ce poste. " + ErreurGlobale.Message(ex), "DocFace",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        WizardForm.RemplirListe(_liste, _cfg);
    }

    MedecinPoste Choisi()
    {
        // A row whose Tag is not a MedecinPoste counts as no selection.
        MedecinPoste m = _liste.SelectedItems.Count > 0 ? _liste.SelectedItems[0].Tag as MedecinPoste : null;
        if (m == null) MessageBox.Show(this, "Sélectionnez d’abord un médecin dans la liste.", "DocFace");
        return m;
    }

    static void Attendre(bool oui) { Cursor.Current = oui ? Cursors.WaitCursor : Cursors.Default; }

    void Avertir(string texte) { MessageBox.Show(this, texte, "DocFace", MessageBoxButtons.OK, MessageBoxIcon.Warning); }

    void OnAjouter()
    {
        using (AjoutMedecinForm f = new AjoutMedecinForm(SecretStore.LoadToken()))
        {
            // When the dialog is cancelled or no doctor is returned, nothing is added or saved.
            if (f.ShowDialog(this) != DialogResult.OK || f.Ajoute == null) return;
            _cfg.Medecins.Add(f.Ajoute);
        }
        Enregistrer();
    }

    void OnChangerLogin()
    {
        MedecinPoste m = Choisi();
        if (m == null) return;
        string login = Ui.Demander(this, "Identifiant",
            "Identifiant de " + m.Libelle + " dans votre logiciel métier (lettres, chiffres, . _ -) :", m.Login);
        if (login == null) return;
        // The login is lowercased before it is sent, matching the lowercasing applied by Key.
        login = login.ToLowerInvariant();
        ApiResult r;
        Attendre(true);
        // The server is updated first; the local login changes only if it reports success.
        try { r = InstallApi.ChangerLogin(SecretStore.LoadToken(), m.Id, login); }
        finally { Attendre(false); }
        if (!r.Ok) { Avertir(Textes.Erreur(r)); return; }
        // The old key must be read before Login changes, because Key is derived from Login.
        string ancienne = m.Key;
        m.Login = login;
        WizardForm.MigrerZones(ancienne, m.Key);
        Enregistrer();
    }

    void OnRetirer()
    {
        MedecinPoste m = Choisi();
        if (m == null) return;
        if (MessageBox.Show(this, "Retirer " + m.Libelle + " de ce poste ? Ses envois ne seront plus possibles depuis ce poste.",
                "DocFace", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        ApiResult r;
        Attendre(true);
        try { r = InstallApi.Retirer(SecretStore.LoadToken(), m.Id); }
        finally { Attendre(false); }
        // The doctor leaves the local list only after the server confirms the removal.
        if (!r.Ok) { Avertir(Textes.Erreur(r)); return; }
        _cfg.Medecins.Remove(m);
        Enregistrer();
    }

    void OnActualiser()
    {
        string err;
        bool ok;
        Attendre(true);
        try { ok = InstallApi.SyncMedecins(SecretStore.LoadToken(), _cfg, out err); }
        finally { Attendre(false); }
        // On failure nothing is saved and the error text is wrapped to reuse the common error
        // messages.
        if (!ok) { Avertir(Textes.Erreur(new ApiResult { Error = err })); return; }
        Enregistrer();
    }

    void OnCoin()
    {
        // Ignores programmatic changes and an empty selection.
        if (_coinMaj || _coin.SelectedIndex < 0) return;
        string c = Coins[_coin.SelectedIndex];
        // Selecting the current corner again keeps the saved window positions.
        if (c == _cfg.Coin) return;
        _cfg.Coin = c;
        FenetrePosition.ResetAll();   // le coin choisi l'emporte sur la position enregistrée
        Enregistrer();
    }
}
