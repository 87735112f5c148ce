/*
 * Runs a seven-step setup dialog that selects the business software, links the workstation to an
 * account, records screen zones and the window position, and chooses videos. Go rebuilds the host
 * panel for one step. Next runs Validate on the current step, then either moves forward one step
 * or calls Finish, which closes the dialog with OK. All steps share one PosteConfig in _cfg, which
 * is published to PosteConfig.Current and saved as choices are committed. In Demo mode the saved
 * config is not read, Validate accepts every step, and network calls are replaced by sample data.
 * Run is the modal entry point and keeps Ouverts counting the wizards that are open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A painted side panel shows progress, a host panel holds the current page's controls, and the
/// Previous and Next buttons call Go and Next.
/// </summary>
internal sealed class WizardForm : Form
{
    /// <summary>
    /// The values are consecutive indexes used by Go, by Noms and by PaintSide. Next advances by
    /// adding 1, so their order is the order of the pages.
    /// </summary>
    public const int StepBienvenue = 0, StepLogiciel = 1, StepCompte = 2, StepZones = 3,
                     StepFenetre = 4, StepVideos = 5, StepFin = 6;

    private readonly Panel _side, _host;
    private readonly Button _prev, _next;
    private readonly bool _reparation;               // assembleur / « se reconnecter »
    /// <summary>
    /// Index of the page on screen. The timer tick, the preview callback and MajSuivantLogiciel
    /// read it to tell whether their page is still the one shown.
    /// </summary>
    private int _step;
    private PosteConfig _cfg;
    /// <summary>
    /// There is only one timer. Go stops it on every page change, and the FormClosed handler set in
    /// Run stops it on close.
    /// </summary>
    private readonly Timer _appsTimer = new Timer();

    // Mode démonstration : la configuration du poste n'est pas lue et les appels
    // réseau sont remplacés par des données d'exemple.
    public bool Demo;

    public WizardForm(int startStep) : this(startStep, false) { }

    public WizardForm(int startStep, bool demo)
    {
        Marque.Iconiser(this);
        Demo = demo;
        // Repair mode depends only on the start step. It hides Previous up to the account step,
        // and Valider on that step ends the wizard.
        _reparation = startStep == StepCompte;
        Text = "BrateLor – Installation";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = Dpi.Font("Segoe UI", 9.5f);
        Dpi.Suivre(this);
        ClientSize = new Size(Dpi.S(960), Dpi.S(620));
        BackColor = Color.White;

        _side = new Panel();
        _side.BackColor = Color.FromArgb(236, 244, 251);
        _side.Location = new Point(0, 0);
        _side.Size = new Size(Dpi.S(200), Dpi.S(620));
        _side.Paint += PaintSide;
        Controls.Add(_side);

        _host = new Panel();
        _host.Location = new Point(Dpi.S(228), Dpi.S(24));
        _host.Size = new Size(Dpi.S(708), Dpi.S(520));
        Controls.Add(_host);

        _prev = new Button();
        _prev.Text = "< Précédent";
        _prev.Location = new Point(Dpi.S(700), Dpi.S(572));
        _prev.Size = new Size(Dpi.S(110), Dpi.S(32));
        _prev.Click += delegate { Go(_step - 1); };
        Controls.Add(_prev);

        _next = new Button();
        _next.Text = "Suivant >";
        _next.Location = new Point(Dpi.S(820), Dpi.S(572));
        _next.Size = new Size(Dpi.S(116), Dpi.S(32));
        _next.Click += delegate { Next(); };
        Controls.Add(_next);
        AcceptButton = _next;

        // In demo the stored config is skipped. If Load returns null, a fresh config is used, so
        // _cfg is never null after this point.
        _cfg = demo ? null : PosteConfig.Load();
        if (_cfg == null) _cfg = new PosteConfig();
        // This change is in memory only. It is written by the next Save (Choisir, ValiderCompte or
        // Finish), and Finish sets it back to true.
        if (_reparation) { _cfg.AssistantTermine = false; }
        // The config is published and applied before Go, so the first page built already sees the
        // current settings.
        PosteConfig.Current = _cfg;
        Logiciel.Apply(_cfg);
        Go(startStep);
    }

    public PosteConfig Config { get { return _cfg; } }

    /// <summary>
    /// Number of wizards currently inside Run. It is decremented in the finally, so it returns to
    /// its earlier value even if the constructor throws.
    /// </summary>
    public static int Ouverts = 0;

    /// <summary>
    /// Returns true only when the dialog result is OK, and only Finish sets OK. Closing the window
    /// any other way returns false.
    /// </summary>
    public static bool Run(IWin32Window owner, int startStep)
    {
        Ouverts++;
        try
        {
            // Called again in the finally, so it runs once before the wizard opens and once after
            // it closes, whatever the outcome.
            ErreurGlobale.Rebrancher();
            using (WizardForm w = new WizardForm(startStep))
            {
                // À la fermeture : arrêter le rafraîchissement et clore l'aperçue restée ouverte.
                w.FormClosed += delegate { try { w._appsTimer.Stop(); w.FermerApercuFen(false); } catch { } };
                return w.ShowDialog(owner) == DialogResult.OK;
            }
        }
        finally { Ouverts--; ErreurGlobale.Rebrancher(); }
    }

    /// <summary>
    /// Draws the logo, then one 32-unit row per entry in Noms, spaced 40 units apart from 92. Rows
    /// before _step get a check mark in StatusFg, the active row gets a white box and bold Accent
    /// text, and later rows show their number in Muted. Example: with _step = 2, the rows read "✓
    /// Bienvenue", "✓ Logiciel métier", a bold "3. Votre compte", then "4. Zones d'identification"
    /// and so on.
    /// </summary>
    private void PaintSide(object sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Marque.Dessiner(g, Marque.LogoTexte, new RectangleF(Dpi.S(14), Dpi.S(16), Dpi.S(160), Dpi.S(56)));
        for (int i = 0; i < Noms.Length; i++)
        {
            bool actif = i == _step;
            bool fait = i < _step;
            Rectangle r = new Rectangle(Dpi.S(14), Dpi.S(92 + i * 40), Dpi.S(172), Dpi.S(32));
            if (actif)
            {
                using (SolidBrush b = new SolidBrush(Color.White)) { g.FillRectangle(b, r); }
            }
            using (Font f = Dpi.Font("Segoe UI", 9.5f, actif ? FontStyle.Bold : FontStyle.Regular))
            {
                TextRenderer.DrawText(g, (fait ? "✓ " : (i + 1) + ". ") + Noms[i], f,
                    new Rectangle(r.X + Dpi.S(8), r.Y, r.Width - Dpi.S(8), r.Height),
                    actif ? Ui.Accent : (fait ? Style2.StatusFg : Ui.Muted),
                    TextFormatFlags.VerticalCenter);
            }
        }
    }

    /// <summary>
    /// Clamps the step to 0..StepFin, so Previous from step 0 stays on 0. It closes any preview
    /// without saving and stops the list timer. It clears the host and re-enables Next before
    /// building the page, because the Logiciel page may disable Next again.
    /// </summary>
    public void Go(int step)
    {
        if (step < 0) { step = 0; }
        if (step > StepFin) { step = StepFin; }
        // The preview is closed before _step changes, so a late preview callback sees that its
        // page is gone.
        FermerApercuFen(false);
        _step = step;
        _appsTimer.Stop();
        _host.Controls.Clear();
        _next.Enabled = true;
        switch (step)
        {
            case StepBienvenue: BuildBienvenue(); break;
            case StepLogiciel:  BuildLogiciel();  break;
            case StepCompte:    BuildCompte();    break;
            case StepZones:     BuildZones();     break;
            case StepFenetre:   BuildFenetre();   break;
            case StepVideos:    BuildVideos();    break;
            default:            BuildFin();       break;
        }
        // Previous is hidden on the first page, on every page up to the account step in repair
        // mode, and always on Zones. Going back from Zones would otherwise reach the account page
        // again. Example: a normal wizard on Fenetre (4) shows it.
        _prev.Visible = (step > 0) && !(_reparation && step <= StepCompte) && step != StepZones;
        _next.Text = (step == StepFin) ? "Lancer BrateLor" : (step == StepCompte ? "Valider" : "Suivant >");
        // This runs after BuildLogiciel so that _apps exists. Next stays enabled only when a list
        // row is selected.
        if (step == StepLogiciel) { MajSuivantLogiciel(); }
        // The side panel is repainted so the markers follow the new _step.
        _side.Invalidate();
    }

    private void Next()
    {
        // Quitter la page de position : clore l'aperçue et valider la position qu'elle montre.
        if (_step == StepFenetre) { FermerApercuFen(true); }
        // Validate returns null to accept the step, or a message. With a message, the page stays
        // in place and the message is shown in a box.
        string err = Validate(_step);
        if (err != null)
        {
            MessageBox.Show(this, err, "BrateLor", MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }
        // In repair mode the wizard ends once the account is validated, without visiting the later
        // pages.
        if (_step == StepCompte && _reparation) { Finish(); return; }
        if (_step == StepFin) { Finish(); return; }
        Go(_step + 1);
    }

    /// <summary>
    /// Turns on autostart and marks the wizard as complete before saving. Setting DialogResult to
    /// OK is what makes Run return true.
    /// </summary>
    private void Finish()
    {
        Installation.SetAutostart(true);
        _cfg.AssistantTermine = true;
        try { _cfg.Save(); } catch { /* assistantTermine reste à 0 : l'assistant se rouvre au prochain démarrage */ }
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Returns null to accept a step. The Bienvenue, Fenetre and Fin pages have no check here. For
    /// the Videos page, validation also sends the changed selection to the server.
    /// </summary>
    private string Validate(int step)
    {
        if (Demo) { return null; }
        switch (step)
        {
            case StepLogiciel:
                if (string.IsNullOrEmpty(_cfg.LogicielProc))
                {
                    return "Choisissez votre logiciel métier.";
                }
                return null;
            case StepCompte:
                return ValiderCompte();
            case StepZones:
                // The key is the first doctor's key. With no doctor the key is empty, and
                // PortableDefini fails, so this step cannot pass.
                if (!PortableDefini(CleZones()))
                {
                    return "Définissez la zone des numéros de téléphone.";
                }
                return null;
            case StepVideos:
                return EnregistrerVideos();
            default:
                return null;
        }
    }

    // ---------------------------------------------------------------- Bienvenue
    private void BuildBienvenue()
    {
        Ui.Titre(_host, "Bienvenue dans BrateLor", 0);
        Ui.Texte(_host, "Quelques étapes simples vont vous permettre d’adapter BrateLor à vos besoins." +
            "\r\n\r\nGardez votre logiciel de consultation ouvert, comme lors de vos consultations.", 44, 100);
        ImageMarque img = new ImageMarque(Marque.LogoIcone);
        img.Size = new Size(Dpi.S(190), Dpi.S(190));
        // The logo is centred horizontally in the host panel.
        img.Location = new Point((_host.Width - img.Width) / 2, Dpi.S(190));
        _host.Controls.Add(img);
    }

    // ----------------------------------------------------------------- Logiciel
    private ListBox _apps;
    private bool _appsMaj;  // rafraîchissement en cours : n'enregistre pas le choix affiché
    private Label _appMsg;

    /// <summary>
    /// If a known software window is detected and none is chosen yet, it is chosen and saved at
    /// once. The list is then filled and refreshed every 3 seconds while the page is shown.
    /// </summary>
    private void BuildLogiciel()
    {
        Ui.Titre(_host, "Votre logiciel métier", 0);
        Ui.Texte(_host, "Cliquez sur votre logiciel de consultation, puis sur Suivant.", 40, 30);

        FenetreLogiciel reconnu = Demo ? null : LogicielsConnus.Detecter();
        if (reconnu != null && string.IsNullOrEmpty(_cfg.LogicielProc)) { Choisir(reconnu); }

        _apps = new ListBox();
        _apps.Location = new Point(0, Dpi.S(80));
        _apps.Size = new Size(Dpi.S(560), Dpi.S(260));
        _apps.IntegralHeight = false;
        _host.Controls.Add(_apps);
        _appMsg = Ui.Message(_host, 350, 40);

        // Only a selection made by the user records a choice. Changes made by RemplirApps or
        // Selectionner set _appsMaj and are ignored here.
        _apps.SelectedIndexChanged += delegate
        {
            if (_appsMaj) { return; }
            FenetreLogiciel f = _apps.SelectedItem as FenetreLogiciel;
            if (f == null) { return; }
            Choisir(f);
            AfficherChoix();
            MajSuivantLogiciel();
        };

        RemplirApps();
        AfficherChoix();
        // La liste se tient à jour toute seule : le logiciel de consultation peut être
        // ouvert après la première détection.
        _appsTimer.Interval = 3000;
        // Removing the handler before adding it keeps exactly one handler on the shared timer,
        // even though this page can be built many times.
        _appsTimer.Tick -= AppsTick;
        _appsTimer.Tick += AppsTick;
        if (!Demo) { _appsTimer.Start(); }
    }

    /// <summary>
    /// The timer stops itself once the wizard has left this page or the list is gone, so a leftover
    /// tick does no work.
    /// </summary>
    private void AppsTick(object sender, EventArgs e)
    {
        if (_step != StepLogiciel || _apps == null || _apps.IsDisposed)
        {
            _appsTimer.Stop();
            return;
        }
        try { RemplirApps(); }
        catch { /* la liste déjà affichée reste en place */ }
    }

    /// <summary>
    /// Next is enabled only while a row is actually selected. A saved choice whose program is not
    /// in the list leaves Next disabled.
    /// </summary>
    private void MajSuivantLogiciel()
    {
        if (_step != StepLogiciel) { return; }
        bool choisi = _apps != null && _apps.SelectedItem is FenetreLogiciel;
        _next.Enabled = choisi;
    }

    // Identité d'une ligne de la liste : la boîte n'est vidée et remplie à nouveau
    // que lorsque la liste a réellement bougé.
    private static string Cle(FenetreLogiciel f)
    {
        // Example: the demo Outlook entry, which has no profile, gives "OUTLOOK||Microsoft
        // Outlook". An entry with a profile gets "p" between the two bars. Null fields count as
        // empty.
        return (f.Proc ?? string.Empty) + "|" + (f.Profil != null ? "p" : string.Empty) + "|"
            + (f.Nom ?? string.Empty);
    }

    /// <summary>
    /// Builds the list from open windows, or from two sample entries in demo. The list is compared
    /// row by row with Cle. If nothing changed, only the selection is restored. Otherwise the box
    /// is rebuilt and the scroll position is kept.
    /// </summary>
    private void RemplirApps()
    {
        List<FenetreLogiciel> vues;
        if (Demo)
        {
            vues = new List<FenetreLogiciel>();
            vues.Add(LogicielsConnus.DepuisProfil(ProfilsLogiciel.Pilote));
            FenetreLogiciel outlook = new FenetreLogiciel();
            outlook.Id = "outlook";
            outlook.Nom = "Microsoft Outlook";
            outlook.Proc = "OUTLOOK";
            vues.Add(outlook);
        }
        else
        {
            vues = LogicielsConnus.Ouvertes();
        }
        bool inchange = vues.Count == _apps.Items.Count;
        for (int i = 0; inchange && i < vues.Count; i++)
        {
            inchange = Cle(vues[i]) == Cle((FenetreLogiciel)_apps.Items[i]);
        }
        // With both lists empty, the counts match, but the rebuild path still runs. It leaves the
        // box empty.
        if (inchange && _apps.Items.Count > 0) { Selectionner(); return; }
        // The scroll position is restored only if it still fits. Example: a TopIndex of 5 is
        // dropped when only 4 rows remain.
        int defile = _apps.Items.Count > 0 ? _apps.TopIndex : 0;
        // Raising the flag stops Clear and the new selection from overwriting the chosen software.
        // The finally lowers it even if filling fails.
        _appsMaj = true;
        try
        {
            _apps.BeginUpdate();
            _apps.Items.Clear();
            foreach (FenetreLogiciel f in vues) { _apps.Items.Add(f); }
            Selectionner();
            if (defile > 0 && defile < _apps.Items.Count) { _apps.TopIndex = defile; }
            _apps.EndUpdate();
        }
        finally { _appsMaj = false; }
        MajSuivantLogiciel();
    }

    /// <summary>
    /// Selects the first row whose process matches the saved one, ignoring case. If no row matches,
    /// the selection is left as it is. The previous flag value is restored rather than false,
    /// because RemplirApps calls this while its own flag is raised.
    /// </summary>
    private void Selectionner()
    {
        if (string.IsNullOrEmpty(_cfg.LogicielProc)) { return; }
        FenetreLogiciel courant = _apps.SelectedItem as FenetreLogiciel;
        if (courant != null && string.Equals(courant.Proc, _cfg.LogicielProc, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        bool avant = _appsMaj;
        _appsMaj = true;
        for (int i = 0; i < _apps.Items.Count; i++)
        {
            if (string.Equals(((FenetreLogiciel)_apps.Items[i]).Proc, _cfg.LogicielProc,
                    StringComparison.OrdinalIgnoreCase)) { _apps.SelectedIndex = i; break; }
        }
        _appsMaj = avant;
    }

    /// <summary>
    /// Copies the window's identity into the config. The class comes from the profile and is empty
    /// without one. The config is re-applied, and a failed Save still leaves the choice in memory.
    /// </summary>
    private void Choisir(FenetreLogiciel f)
    {
        _cfg.LogicielId = f.Id;
        _cfg.LogicielNom = f.Nom;
        _cfg.LogicielProc = f.Proc;
        _cfg.LogicielCls = f.Profil != null ? f.Profil.Cls : string.Empty;
        _cfg.MotifLogin = null;      // re-dériver du nouveau masque de fenêtre
        Logiciel.Apply(_cfg);
        try { _cfg.Save(); } catch { /* sélection non bloquante */ }
    }

    private void AfficherChoix()
    {
        if (string.IsNullOrEmpty(_cfg.LogicielProc))
        {
            Ui.Say(_appMsg, "Votre logiciel n’apparaît pas ? Ouvrez-le : la liste se met à jour seule.", Ui.Muted);
            return;
        }
        // The displayed name is taken from the saved id, process and name rather than from the
        // list row, so it also shows before the list is filled.
        string nom = NomsLogiciels.PourConfig(_cfg.LogicielId, _cfg.LogicielProc, _cfg.LogicielNom);
        // Logiciel.ProfilInterne is read after Apply, so the wording follows the software just
        // chosen.
        Ui.Say(_appMsg, Logiciel.ProfilInterne
            ? nom + " reconnu automatiquement ✓"
            : "Logiciel choisi : " + nom + " ✓", Ui.Ok);
    }

    // ------------------------------------------------------------------ Compte
    private CompteControl _compte;
    private bool _posteCree;   // la création a abouti : un second Valider ne la refait pas

    private void BuildCompte()
    {
        Ui.Titre(_host, _reparation ? "Associer à nouveau ce poste" : "Votre compte BrateLor", 0);
        _compte = new CompteControl(560, false, null);
        _compte.Location = new Point(0, Dpi.S(56));
        _host.Controls.Add(_compte);
        if (Demo)
        {
            _compte.Email.Text = "dr.exemple@example.test";
            _compte.Code.Enabled = true;
            _compte.Code.Text = string.Empty;   // saisissable dans la démo
            Ui.Say(_compte.Msg, "Code envoyé à d••••@example.test", Ui.Ok);
        }
    }

    /// <summary>
    /// Derives a login from the software window's title, but only when a login pattern is set. Any
    /// exception, a missing title or an invalid suggestion gives an empty string, so account
    /// creation never fails because of it.
    /// </summary>
    private static string LoginSilencieux()
    {
        try
        {
            if (string.IsNullOrEmpty(Logiciel.MotifLogin)) { return string.Empty; }
            string titre = LogicielsConnus.TitreFenetre();
            string d = titre == null ? string.Empty : PosteConfig.SuggestLogin(titre);
            titre = null;
            return Textes.LoginValide(d) ? d : string.Empty;
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Checks the form locally, then creates the workstation on the server with the trimmed email,
    /// the cleaned code and the silent login. The token is saved before the doctor is read. Then
    /// the config is filled and saved, and a greeting is shown.
    /// </summary>
    private string ValiderCompte()
    {
        // Both conditions are needed. If the token is missing, the whole creation runs again.
        if (_posteCree && SecretStore.HasToken()) { return null; }  // cliquer Valider deux fois
        string local = _compte.Valider();
        if (local != null) { return local; }
        // The wait cursor is reset in the finally even if CreerPoste throws.
        Cursor.Current = Cursors.WaitCursor;
        ApiResult r;
        string login = LoginSilencieux();
        try { r = InstallApi.CreerPoste(_compte.Email.Text.Trim(),
                Textes.CodeNettoye(_compte.Code.Text), login); }
        finally { Cursor.Current = Cursors.Default; }
        // The error appears in the account control and is also returned, so Next shows it again in
        // a message box.
        if (!r.Ok) { Ui.Say(_compte.Msg, Textes.Erreur(r), Ui.Err); return Textes.Erreur(r); }
        string jeton = r.Str("poste", "token");
        // A token shorter than 16 characters is treated as an incomplete reply, and nothing is
        // stored.
        if (jeton.Length < 16) { return "Réponse du serveur incomplète. Réessayez."; }
        try { SecretStore.SaveToken(jeton); }
        catch { return "Impossible d’enregistrer l’association de ce poste."; }
        jeton = null;
        MedecinPoste m = InstallApi.MedecinFrom(r, "medecin");
        if (m == null) { return "Réponse du serveur incomplète. Réessayez."; }
        // If the server returns no login, the one derived from the window title is used.
        if (string.IsNullOrEmpty(m.Login)) { m.Login = login; }
        m.Abonnement = r.Str("abonnement", "statut");
        _cfg.PosteId = r.Str("poste", "id");
        _cfg.PosteNom = r.Str("poste", "nom");
        _cfg.Server = BrateLorClient.BaseUrl;
        // Any earlier doctors are replaced by this single one. CleZones and the Videos page read
        // Medecins[0].
        _cfg.Medecins = new List<MedecinPoste> { m };
        _cfg.Save();
        _posteCree = true;
        string info = Textes.Abonnement(m.Abonnement);
        MessageBox.Show(this, "Bonjour " + m.Libelle + " ✓\r\n"
            + "Ce poste est associé à votre compte BrateLor."
            + (info.Length > 0 ? "\r\n" + info : string.Empty), "BrateLor",
            MessageBoxButtons.OK, Textes.AbonnementOk(m.Abonnement) ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        return null;
    }

    /// <summary>
    /// Fills a list view with one row per doctor and keeps the MedecinPoste in Tag. The second
    /// column shows "—" when there is no subscription text, the text itself when the subscription
    /// is OK, and otherwise "Inactif". The first row is selected.
    /// </summary>
    internal static void RemplirListe(ListView lv, PosteConfig cfg)
    {
        lv.Items.Clear();
        foreach (MedecinPoste m in cfg.Medecins)
        {
            ListViewItem it = new ListViewItem(m.Libelle);
            string info = Textes.Abonnement(m.Abonnement);
            it.SubItems.Add(info.Length == 0 ? "—" : (Textes.AbonnementOk(m.Abonnement) ? info : "Inactif"));
            it.Tag = m;
            lv.Items.Add(it);
        }
        if (lv.Items.Count > 0) { lv.Items[0].Selected = true; }
    }

    // --------------------------------------------------------------------- Zones
    private Panel _zones;

    // Reporte la fiche portable de l'ancienne clé vers la nouvelle ; une fiche déjà
    // en place sous la nouvelle clé n'est jamais écrasée.
    internal static void MigrerZones(string oldKey, string newKey)
    {
        // Keys that differ only in case count as the same, so nothing is copied.
        if (string.Equals(oldKey, newKey, StringComparison.OrdinalIgnoreCase)) { return; }
        try
        {
            PortableConfig p = PortableStore.Load(oldKey);
            if (p != null && PortableStore.Load(newKey) == null)
            {
                // The record is re-keyed by changing its Login before it is saved under the new
                // key. This method does not remove the old record.
                p.Login = newKey;
                PortableStore.Save(p);
            }
        }
        catch { /* migration best-effort */ }
    }

    private void BuildZones()
    {
        Ui.Titre(_host, "Sélection des zones d’identification", 0);
        Ui.Texte(_host, "BrateLor lit sur votre écran les informations nécessaires.", 40, 30);
        _zones = new Panel();
        _zones.Location = new Point(0, Dpi.S(88));
        _zones.Size = new Size(_host.Width, Dpi.S(400));
        _host.Controls.Add(_zones);
        RemplirZones();
    }

    /// <summary>
    /// Returns an empty key when there is no doctor, which PortableDefini treats as undefined.
    /// </summary>
    private string CleZones()
    {
        return _cfg.Medecins.Count > 0 ? _cfg.Medecins[0].Key : string.Empty;
    }

    private static bool PortableDefini(string key)
    {
        return !string.IsNullOrEmpty(key) && PortableStore.Load(key) != null;
    }

    /// <summary>
    /// Rebuilds the two rows from the saved state. Each Définir click calls this again, so the
    /// state labels show the result. Only the phone zone is required by Validate. The doctor-name
    /// zone is optional.
    /// </summary>
    private void RemplirZones()
    {
        _zones.Controls.Clear();
        string key = CleZones();
        int y = 0;
        LigneZone(ref y, "Sélectionnez la zone des numéros de téléphone", !Demo && PortableDefini(key),
            delegate { if (!Demo) { ZoneTools.DefinirPortable(this, key); } });
        LigneZone(ref y, "Sélectionnez la zone où apparaît le nom du médecin (facultatif, uniquement si plusieurs médecins se partagent le poste)",
            !Demo && MedecinZone.Load() != null, delegate
        {
            if (Demo) { return; }
            string err;
            IdentiteConfig id = null;
            // The wizard is made invisible while the zone is picked on screen. The finally makes
            // it visible again and brings it to the front, even after an exception.
            Opacity = 0;
            try { id = MedecinZone.Definir(this, out err); }
            catch { err = "Le réglage a échoué. Réessayez."; }
            finally { Opacity = 1; Activate(); }
            if (id != null)
            {
                // If saving fails, id is cleared, so the message below uses the warning icon.
                try { MedecinZone.Save(id); }
                catch { id = null; err = "Impossible d’enregistrer le réglage."; }
            }
            if (!string.IsNullOrEmpty(err))
            {
                // An information icon appears only when a zone was returned and saved but came
                // with a message.
                MessageBox.Show(this, err, "BrateLor", MessageBoxButtons.OK,
                    id != null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
        });
    }

    /// <summary>
    /// Lays out one row from y in unscaled units: a 44-high instruction, a state line at y+44, the
    /// button at y+14 and a separator at y+76. Then y moves on by 92. The text width is 708-120-24
    /// = 564. Example: the second row starts at 92, so its separator sits at 168.
    /// </summary>
    private void LigneZone(ref int y, string consigne, bool definie, Action definir)
    {
        int wBouton = 120;
        int w = 708 - wBouton - 24;
        Label libelle = new Label();
        libelle.Text = consigne;
        libelle.Font = Dpi.Font("Segoe UI", 10f);
        libelle.ForeColor = Style2.Name;
        libelle.Location = new Point(0, Dpi.S(y));
        libelle.Size = new Size(Dpi.S(w), Dpi.S(44));
        _zones.Controls.Add(libelle);
        Label etat = new Label();
        etat.Text = definie ? "✓ définie" : "à définir";
        etat.Font = Dpi.Font("Segoe UI", 9f);
        etat.ForeColor = definie ? Style2.StatusFg : Ui.Muted;
        etat.Location = new Point(0, Dpi.S(y + 44));
        etat.Size = new Size(Dpi.S(w), Dpi.S(20));
        _zones.Controls.Add(etat);
        Button b = new Button();
        b.Text = "Définir…";
        b.Location = new Point(Dpi.S(708 - wBouton), Dpi.S(y + 14));
        b.Size = new Size(Dpi.S(wBouton), Dpi.S(32));
        b.Click += delegate
        {
            // Une erreur du réglage est journalisée sans fermer l'assistant ; la liste
            // est ensuite rafraîchie.
            try { definir(); }
            catch (Exception ex) { ErreurGlobale.Journaliser(ex, "zones_assistant"); }
            RemplirZones();
        };
        _zones.Controls.Add(b);
        Label sep = new Label();
        sep.BackColor = Color.FromArgb(222, 230, 238);
        sep.Location = new Point(0, Dpi.S(y + 76));
        sep.Size = new Size(Dpi.S(708), 1);
        _zones.Controls.Add(sep);
        y += 92;
    }

    // ------------------------------------------------------------------- Fenêtre
    // La page de position ouvre l'aperçue (ApercuPosition) une fois la page affichée :
    // différée si la fenêtre existe déjà, sinon à l'affichage de l'assistant.
    private BoxForm _apercuFen;
    /// <summary>
    /// Shows "Position enregistrée ✓" once the preview reports a confirmed position.
    /// </summary>
    private Label _etatFen;

    /// <summary>
    /// When the form already has a handle, opening the preview is posted with BeginInvoke so it
    /// happens after this page is built. When the wizard starts on this page, OnShown opens it
    /// instead.
    /// </summary>
    private void BuildFenetre()
    {
        Ui.Titre(_host, "Taille et emplacement de la fenêtre", 0);
        Ui.Texte(_host, "Ajustez la taille de la fenêtre.\nPlacez-la où vous souhaitez qu’elle soit lors de vos consultations.", 40, 62);
        _etatFen = new Label();
        _etatFen.Location = new Point(0, Dpi.S(116));
        _etatFen.Size = new Size(Dpi.S(540), Dpi.S(28));
        _etatFen.Font = Dpi.Font("Segoe UI", 10f, FontStyle.Bold);
        _etatFen.ForeColor = Ui.Ok;
        _host.Controls.Add(_etatFen);
        if (!Demo && IsHandleCreated)
        {
            BeginInvoke((Action)OuvrirApercuFen);
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (_step == StepFenetre && !Demo)
        {
            OuvrirApercuFen();
        }
    }

    /// <summary>
    /// Opens the preview only on this page, while the form is alive, and when no preview is already
    /// open, so two previews never coexist. The callback clears the field first. It updates the
    /// label and focuses Next only if the position was confirmed and the page is still shown.
    /// </summary>
    private void OuvrirApercuFen()
    {
        if (_step != StepFenetre || IsDisposed
            || (_apercuFen != null && !_apercuFen.IsDisposed)) { return; }
        try
        {
            _apercuFen = ApercuPosition.Afficher(this, delegate(bool ok)
            {
                _apercuFen = null;
                if (!ok || IsDisposed || _step != StepFenetre || _etatFen == null
                    || _etatFen.IsDisposed) { return; }
                Ui.Say(_etatFen, "Position enregistrée ✓", Ui.Ok);
                _next.Enabled = true;
                _next.Focus();
            });
        }
        catch (Exception ex)
        {
            // After a failure, no preview is tracked, so a later call can try to open one again.
            _apercuFen = null;
            ErreurGlobale.Journaliser(ex, "apercu_assistant");
        }
    }

    /// <summary>
    /// With enregistrer true, the position shown is confirmed through Valider, which is what Next
    /// does on this page. Otherwise the preview is simply closed. Errors are logged, and the field
    /// is cleared either way, so a second call does nothing.
    /// </summary>
    private void FermerApercuFen(bool enregistrer)
    {
        BoxForm fen = _apercuFen;
        if (fen == null || fen.IsDisposed) { return; }
        try { if (enregistrer) { fen.Valider(); } else { fen.Close(); } }
        catch (Exception ex) { ErreurGlobale.Journaliser(ex, "apercu_fermer"); }
        _apercuFen = null;
    }

    // --------------------------------------------------------------------- Vidéos
    private ChoixVideos _choix;
    /// <summary>
    /// The key loaded here is the key EnregistrerVideos sends to, so the save goes to the same
    /// doctor the selection was loaded for.
    /// </summary>
    private string _choixCle;

    /// <summary>
    /// In demo the sample catalogue is loaded. Otherwise the server is queried with the stored
    /// token, and an exception or null reply becomes an empty config with Ok false. Without a
    /// doctor key, Charger receives null.
    /// </summary>
    private void BuildVideos()
    {
        Ui.Titre(_host, "Vos vidéos", 0);
        Ui.Texte(_host, "Positionnez les 6 vidéos toujours visibles (les plus fréquentes) et les 10 vidéos visibles en vue agrandie.", 40, 30);
        _choix = new ChoixVideos(220, 231, 43, 6, false);
        _choix.Location = new Point(0, Dpi.S(72));
        _host.Controls.Add(_choix);
        _choixCle = _cfg.Medecins.Count > 0 ? _cfg.Medecins[0].Key : null;
        BoutonsConfig b = null;
        if (Demo)
        {
            b = DemoVideos();
        }
        else if (_choixCle != null)
        {
            Cursor = Cursors.WaitCursor;
            try { b = BrateLorClient.GetBoutons(SecretStore.LoadToken(), _choixCle); }
            catch (Exception ex) { ErreurGlobale.Journaliser(ex, "assistant_videos"); }
            finally { Cursor = Cursors.Default; }
            if (b == null) { b = new BoutonsConfig(); b.Ok = false; }
        }
        _choix.Charger(b);
    }

    public ChoixVideos Choix { get { return _choix; } }

    // Catalogue d'exemple de la démo
    public static BoutonsConfig DemoVideos()
    {
        // The table has eight entries. A third column of "1" makes a video both available and
        // ready. The first four are copied into Direct slots 0 to 3, the fifth into Etendu slot 0,
        // and the last three stay only in the catalogue.
        BoutonsConfig b = new BoutonsConfig();
        b.Ok = true;
        string[][] cat =
        {
            new string[] { "cataracte", "Cataracte (pré-opératoire)", "1" },
            new string[] { "glaucome", "Glaucome", "1" },
            new string[] { "dmla", "DMLA", "1" },
            new string[] { "ivt", "Injection intravitréenne", "1" },
            new string[] { "dpv", "Décollement postérieur du vitré", "1" },
            new string[] { "secheresse", "Sécheresse oculaire", "1" },
            new string[] { "refractive", "Chirurgie réfractive", "0" },
            new string[] { "keratocone", "Kératocône", "0" }
        };
        for (int i = 0; i < cat.Length; i++)
        {
            VideoInfo v = new VideoInfo();
            v.Slug = cat[i][0]; v.Titre = cat[i][1]; v.Disponible = cat[i][2] == "1";
            v.Pret = v.Disponible;
            b.Catalogue.Add(v);
            if (i < 4) { b.Direct[i] = v.Clone(); }
            else if (i == 4) { b.Etendu[0] = v.Clone(); }
        }
        return b;
    }

    /// <summary>
    /// Returns null without calling the server unless the selection was received, changed and has a
    /// key. Otherwise it sends both lists. A null result means a network or exception failure, and
    /// a reply that is not OK gives the API message. Success clears Modifie, so another Next does
    /// not send the lists again.
    /// </summary>
    private string EnregistrerVideos()
    {
        if (_choix == null || !_choix.Recu || !_choix.Modifie || _choixCle == null) { return null; }
        BoutonsConfig r = null;
        Cursor = Cursors.WaitCursor;
        try { r = BrateLorClient.PutBoutons(SecretStore.LoadToken(), _choixCle, _choix.Direct(), _choix.Etendu()); }
        catch (Exception ex) { ErreurGlobale.Journaliser(ex, "assistant_videos_enreg"); }
        finally { Cursor = Cursors.Default; }
        if (r == null) { return "Enregistrement impossible (réseau). Réessayez."; }
        if (!r.Ok) { return Messages.ApiError(r.Http, r.Error); }
        _choix.Modifie = false;
        return null;
    }

    // ---------------------------------------------------------------------- Fin
    private void BuildFin()
    {
        TitreImage titre = new TitreImage("C’est prêt", Marque.Fete,
            Dpi.Font("Segoe UI", 24f, FontStyle.Bold), Ui.Accent);
        // The title is 72 units high and centred vertically, then raised by 24 units.
        titre.Bounds = new Rectangle(0, (_host.Height - Dpi.S(72)) / 2 - Dpi.S(24), _host.Width, Dpi.S(72));
        _host.Controls.Add(titre);
    }

    /// <summary>
    /// One label per step, in the order of the step constants. PaintSide draws one row for each
    /// entry.
    /// </summary>
    private static readonly string[] Noms =
    {
        "Bienvenue", "Logiciel métier", "Votre compte", "Zones d’identification",
        "Taille et emplacement", "Vidéos", "Terminé"
    };
}
