using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Fenêtre des boutons, à côté du logiciel métier : médecin connecté, portable du patient
/// (lu dans la zone, saisi ou sélectionné à l'écran), 6 vidéos en direct et 10 en vue agrandie.
/// Un clic sur une vidéo l'envoie au portable affiché. Aucun numéro n'est écrit dans un fichier.
/// </summary>
internal sealed class BoxForm : Form
{
    const int Largeur = 372, Marge = 10, Ecart = 6, HautTitre = 34, HautChamp = 30, HautBouton = 46, HautBarre = 18, HautEtat = 24;
    const string NomDemo = "Dr EXEMPLE Jean", Invite = "Cliquez sur une vidéo pour l’envoyer au patient.";

    public bool Demo;
    public bool ApercuValide;
    bool _apercu, _ouvert, _badge, _maj, _fin, _lueDepuisTick, _glisse, _absent;
    Point _prise;
    float _taille;

    readonly GearHit _gear = new GearHit();
    readonly TextBox _tel = new TextBox();
    readonly Label _lblTel = new Label(), _ok = new Label(), _etat = new Label();
    readonly Button _selection = new Button(), _valider = new Button();
    readonly VideoButton[] _direct = new VideoButton[6], _etendu = new VideoButton[10];
    readonly ExpandBar _barre = new ExpandBar();

    // Champ Portable : texte affiché et son origine ("zone", "manuel", "selection", "invalide").
    string _texte = string.Empty, _source, _dernierOcr, _ctx, _login, _nom = string.Empty, _statut = string.Empty;
    bool _statutErreur;
    DateTime _dernierEnvoiUtc = DateTime.MinValue;

    NotifyIcon _icone;
    PortableWatcher _watcher;
    Thread _lecteur;
    readonly System.Windows.Forms.Timer _minute = new System.Windows.Forms.Timer();
    readonly DateTime _debut = DateTime.UtcNow;

    public BoxForm()
    {
        Marque.Iconiser(this);
        Text = "DocFace";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = true;
        TopMost = true;
        BackColor = Style2.Fond;
        Dpi.Suivre(this);

        _gear.BackColor = Style2.Head; _gear.ForeColor = Color.White;
        _gear.Click += delegate { OuvrirReglages(); };
        Controls.Add(_gear);

        _lblTel.Text = "Portable";
        _lblTel.ForeColor = Style2.Line;
        _lblTel.TextAlign = ContentAlignment.MiddleLeft;
        _tel.TabStop = false;     // pas de champ sélectionné à l'affichage
        // _maj is set while Placer writes the box. Without it, every programmatic update would
        // re-enter Saisie and relabel the source as "manuel".
        _tel.TextChanged += delegate { if (!_maj) Saisie(_tel.Text); };
        _tel.Leave += delegate { FinSaisie(); };
        _tel.KeyDown += delegate (object s, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) FinSaisie(); };
        _tel.Click += delegate { if (_tel.ReadOnly) { _tel.ReadOnly = false; _tel.SelectAll(); } };
        _ok.Text = "✓ OK";
        _ok.TextAlign = ContentAlignment.MiddleCenter;
        _ok.BackColor = Style2.StatusBg; _ok.ForeColor = Style2.StatusFg;
        _selection.Text = "Sélectionner à l’écran";
        _selection.FlatStyle = FlatStyle.Flat;
        _selection.FlatAppearance.BorderColor = Style2.Border;
        _selection.BackColor = Color.White; _selection.ForeColor = Style2.Head;
        _selection.Click += delegate { SelectionnerEcran(); };
        _valider.Text = "Valider cette position";
        _valider.FlatStyle = FlatStyle.Flat;
        _valider.BackColor = Style2.Btn; _valider.ForeColor = Color.White;
        _valider.Visible = false;
        _valider.Click += delegate { Valider(); };
        _etat.ForeColor = Style2.Line;
        _etat.TextAlign = ContentAlignment.MiddleLeft;
        _etat.AutoEllipsis = true;
        Controls.AddRange(new Control[] { _lblTel, _tel, _ok, _selection, _etat, _valider, _barre });

        for (int i = 0; i < 16; i++)
        {
            VideoButton b = new VideoButton();
            // b is declared inside the loop body, so each handler captures its own button.
            b.Click += delegate { Envoyer(b.Tag as VideoInfo); };
            if (i < 6) _direct[i] = b; else _etendu[i - 6] = b;
            Controls.Add(b);
        }
        _barre.Click += delegate { Agrandir(!_ouvert); };

        foreach (Control c in new Control[] { this, _lblTel, _etat })
        {
            c.MouseDown += Prendre;
            c.MouseMove += Glisser;
            c.MouseUp += Lacher;
        }
        ContextMenuStrip = CreerMenuNotification();
        FenetreTaille.Changee += SurTailleChangee;
        _taille = Fen.Taille;
        Disposer();
        MajChamp();
        Etat(string.Empty, false);
    }

    // ------------------------------------------------------------------ disposition

    int P(float v) { return (int)Math.Round(Fen.Sf(v)); }

    /// <summary>Place tout pour la taille courante : identique à une fenêtre neuve de cette taille.</summary>
    void Disposer()
    {
        SuspendLayout();
        float t = Fen.Taille;
        int w = P(Largeur), y = P(HautTitre);
        Font = Dpi.Font("Segoe UI", 9f * t);
        _gear.Bounds = new Rectangle(w - P(HautTitre), 0, P(HautTitre), P(HautTitre));
        y += P(8);
        _lblTel.Font = Dpi.Font("Segoe UI", 9f * t);
        _lblTel.Bounds = new Rectangle(P(Marge), y, P(60), P(HautChamp));
        _tel.Font = Dpi.Font("Segoe UI", 11f * t, FontStyle.Bold);
        _tel.Bounds = new Rectangle(P(74), y + (P(HautChamp) - _tel.Height) / 2, P(140), _tel.Height);
        _ok.Font = Dpi.Font("Segoe UI", 9f * t, FontStyle.Bold);
        // _ok and _selection share the same spot; MajChamp always shows exactly one of them.
        _ok.Bounds = new Rectangle(P(222), y + P(3), P(56), P(HautChamp - 6));
        _selection.Font = Dpi.Font("Segoe UI", 8.5f * t);
        _selection.Bounds = new Rectangle(P(222), y, w - P(222 + Marge), P(HautChamp));
        y += P(HautChamp + 8);
        // This gives two columns. At factor 1, each button is (372 − 26) / 2 = 173 wide.
        int bw = (w - P(2 * Marge + Ecart)) / 2;
        for (int i = 0; i < 6; i++)
            _direct[i].Bounds = new Rectangle(P(Marge) + i % 2 * (bw + P(Ecart)), y + i / 2 * P(HautBouton + Ecart), bw, P(HautBouton));
        y += 3 * P(HautBouton + Ecart);
        for (int i = 0; i < 10; i++)
        {
            _etendu[i].Visible = _ouvert;
            _etendu[i].Bounds = new Rectangle(P(Marge) + i % 2 * (bw + P(Ecart)), y + i / 2 * P(HautBouton + Ecart), bw, P(HautBouton));
        }
        // The extended rows add height only when open: 5 rows of 2 buttons.
        if (_ouvert) y += 5 * P(HautBouton + Ecart);
        _barre.Bounds = new Rectangle(0, y, w, P(HautBarre));
        _barre.Ouvert = _ouvert;
        y += P(HautBarre);
        _etat.Font = Dpi.Font("Segoe UI", 8.5f * t);
        _etat.Bounds = new Rectangle(P(Marge), y, w - P(2 * Marge), P(HautEtat));
        _valider.Font = Dpi.Font("Segoe UI", 9f * t, FontStyle.Bold);
        // _valider sits where _etat is; in preview _etat is hidden.
        _valider.Bounds = new Rectangle(P(Marge), y + P(2), w - P(2 * Marge), P(HautEtat + 4));
        // The extra 8 makes room for _valider, which is 4 taller than the status line and starts 2
        // lower.
        if (_apercu) y += P(8);
        ClientSize = new Size(w, y + P(HautEtat));
        ResumeLayout();
        Invalidate();
    }

    public void AppliquerTaille(float t)
    {
        Fen.Taille = Fen.Borner(t);
        _taille = Fen.Taille;
        Disposer();
    }

    /// <summary>Reprend la taille choisie pendant que la fenêtre était cachée ; replace si demandé.</summary>
    public void SynchroTaille(bool placer)
    {
        // _taille is the size this window was last laid out at. It can differ from the global size
        // while the window was hidden.
        if (_taille != Fen.Taille) AppliquerTaille(Fen.Taille);
        if (placer) PlacerCommeAuDemarrage();
    }

    void SurTailleChangee()
    {
        if (IsDisposed) return;
        SynchroTaille(false);
        // The window is re-clamped after resizing so a larger window stays on screen.
        if (Visible) Location = FenetrePosition.SnapAndClamp(Screen.FromControl(this).WorkingArea, Bounds);
    }

    public void Agrandir(bool ouvert)
    {
        _ouvert = ouvert;
        Disposer();
        if (Visible) Location = FenetrePosition.SnapAndClamp(Screen.FromControl(this).WorkingArea, Bounds);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Style2.Prepare(g, BackColor);
        int h = P(HautTitre);
        using (SolidBrush b = new SolidBrush(Style2.Head)) g.FillRectangle(b, 0, 0, Width, h);
        float d = Fen.Sf(24f), m = (h - d) / 2f;
        using (SolidBrush b = new SolidBrush(Style2.Badge)) g.FillEllipse(b, Fen.Sf(Marge), m, d, d);
        using (Font f = Dpi.Font("Segoe UI", 8f * Fen.Taille, FontStyle.Bold))
            TextRenderer.DrawText(g, Style2.Initiales(_nom), f, Rectangle.Round(new RectangleF(Fen.Sf(Marge), m, d, d)), Style2.Head,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        using (Font f = Dpi.Font("Segoe UI", 10f * Fen.Taille, FontStyle.Bold))
            TextRenderer.DrawText(g, _nom.Length > 0 ? _nom : "DocFace", f, new Rectangle(P(Marge + 32), 0, _gear.Left - P(Marge + 36), h), Color.White,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        using (Pen p = new Pen(Style2.Border)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
    }

    // ------------------------------------------------------------------ position

    public void PlacerCommeAuDemarrage()
    {
        Point p, rel;
        Screen ecran = Screen.PrimaryScreen;
        // The order is the chosen position, then the remembered offset from the primary working
        // area, then the configured corner ("hd" when there is no config).
        if (FenetrePosition.TryChoix(Size, out p)) Location = p;
        else if (FenetrePosition.TryGet(ecran, out rel))
            Location = FenetrePosition.SnapAndClamp(ecran.WorkingArea, new Rectangle(ecran.WorkingArea.Left + rel.X, ecran.WorkingArea.Top + rel.Y, Width, Height));
        else
            Location = FenetrePosition.Corner(PosteConfig.Current != null ? PosteConfig.Current.Coin : "hd", ecran.WorkingArea, Size, Dpi.S(8), Dpi.S(40));
    }

    void Prendre(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        _glisse = true;
        // The cursor's offset from the top-left corner is kept, so the window does not jump under
        // the cursor.
        _prise = new Point(Cursor.Position.X - Left, Cursor.Position.Y - Top);
    }

    void Glisser(object sender, MouseEventArgs e)
    {
        if (_glisse) Location = new Point(Cursor.Position.X - _prise.X, Cursor.Position.Y - _prise.Y);
    }

    void Lacher(object sender, MouseEventArgs e)
    {
        if (!_glisse) return;
        _glisse = false;
        Screen s = Screen.FromControl(this);
        Location = FenetrePosition.SnapAndClamp(s.WorkingArea, Bounds);
        // The preview never records a drag; only Valider stores its position.
        if (!_apercu) FenetrePosition.Remember(s, new Point(Left - s.WorkingArea.Left, Top - s.WorkingArea.Top));
    }

    /// <summary>Mode aperçu : exemple de fenêtre à placer, puis « Valider cette position ».</summary>
    public void ActiverApercu()
    {
        Demo = true;
        _apercu = true;
        _valider.Visible = true;
        _etat.Visible = false;
        ContextMenuStrip = CreerMenuNotification();
        Disposer();
    }

    public void Valider()
    {
        FenetrePosition.Choisir(Bounds);
        ApercuValide = true;
        Close();
    }

    // ------------------------------------------------------------------ champ Portable

    /// <summary>Le champ prend le texte donné et son origine.</summary>
    void Placer(string texte, string source)
    {
        _texte = texte ?? string.Empty;
        // Empty text never keeps a source, so a cleared field counts as untouched.
        _source = _texte.Length == 0 ? null : source;
        _maj = true;
        try { _tel.Text = _texte; }
        finally { _maj = false; }
        MajChamp();
    }

    void Effacer() { _dernierOcr = null; Placer(string.Empty, null); }

    /// <summary>✓ OK et champ en lecture seule quand un portable valide est affiché ; sinon saisie et sélection proposées.</summary>
    void MajChamp()
    {
        bool confirme = NumeroConfirmePourTest;
        _badge = confirme;
        _ok.Visible = confirme;
        _selection.Visible = !confirme;
        _tel.ReadOnly = confirme;
        _tel.ForeColor = _source == "invalide" ? Theme.StatusErr : Style2.Name;
        if (_source == "invalide") Etat("Numéro invalide : un portable commence par 06 ou 07.", true);
        else if (_statutErreur && (_statut.StartsWith("Numéro invalide") || confirme && (_statut.StartsWith("Aucun") || _statut.StartsWith("Zone trop petite")))) Etat(string.Empty, false);
    }

    void Saisie(string texte) { Placer(texte, "manuel"); }

    void FinSaisie()
    {
        // Placer resets the source to "manuel", which also clears a previous "invalide".
        if (_texte.Length > 0 && PhoneFr.NormalizeMobile(_texte) == null) { _source = "invalide"; MajChamp(); }
        else if (PhoneFr.NormalizeMobile(_texte) != null && _source == "manuel") Placer(PhoneFr.Display(_texte), "manuel");
    }

    void Selection(string tel) { Placer(PhoneFr.Display(tel), "selection"); }

    /// <summary>Lecture de la zone : un numéro nouveau remplace le champ ; le même numéro relu ne remplace pas une saisie.</summary>
    void Lecture(PortableRead r)
    {
        _lueDepuisTick = true;
        if (r.Mobile != null)
        {
            // Re-reading the same number does not overwrite a typed or selected entry. A different
            // number always replaces it.
            if (r.Mobile == _dernierOcr && _source != "zone" && _source != null) return;
            _dernierOcr = r.Mobile;
            Placer(PhoneFr.Display(r.Mobile), "zone");
        }
        else
        {
            _dernierOcr = null;
            // A number that disappears from the zone clears the field only if the field came from
            // the zone.
            if (_source == "zone") Placer(string.Empty, null);
        }
    }

    /// <summary>Autre dossier ou autre fenêtre : la saisie est effacée ; le numéro lu aussi, sauf si la zone vient d'être relue.</summary>
    void Contexte(string ctx, bool zoneActualisee)
    {
        if (ctx == _ctx) return;
        _ctx = ctx;
        // After a fresh zone read, a zone number belongs to the new record and is kept.
        if (zoneActualisee && _source == "zone") return;
        Effacer();
    }

    void ZoneChangee() { Effacer(); }

    void Login(string login)
    {
        // The same login polled again must not clear the field every second.
        if (login == _login) return;
        _login = login;
        Effacer();
        MedecinPoste m = PosteConfig.Current != null ? PosteConfig.Current.ByKey(login) : null;
        _nom = m != null ? m.Libelle : (login ?? string.Empty);
        Invalidate();
        // The demo stops here, before any watcher or network call.
        if (Demo) return;
        if (_watcher != null) _watcher.SetConfig(login, PortableStore.Load(login));
        ChargerBoutons();
    }

    public string TelPourTest(out string source) { source = _source; return PhoneFr.NormalizeMobile(_texte); }
    public bool NumeroConfirmePourTest { get { return PhoneFr.NormalizeMobile(_texte) != null; } }
    public bool BadgeOkVisiblePourTest { get { return _badge; } }
    public bool SelectionVisiblePourTest { get { return !_badge; } }
    public void TestContexte(string ctx, bool zoneActualisee) { Contexte(ctx, zoneActualisee); }
    public void TestLecture(string tel, int frames, DateTime appearUtc)
    {
        Lecture(new PortableRead { Mobile = tel, Frames = frames, AppearUtc = appearUtc, AtUtc = DateTime.UtcNow, OcrAvailable = true });
    }
    public void TestSaisie(string texte) { Saisie(texte); }
    public void TestFinSaisie() { FinSaisie(); }
    public void TestSelection(string tel) { Selection(tel); }
    public void TestZoneChangee() { ZoneChangee(); }
    public void TestLogin(string login) { Login(login); }

    // ------------------------------------------------------------------ démonstration

    /// <summary>Fenêtre d'exemple : portable (vide possible) de l'origine donnée, titres des boutons directs ("!" = à venir).</summary>
    public void DemoRemplir(string tel, string source, string[] titres)
    {
        _nom = NomDemo;
        Remplir(_direct, titres);
        Placer(string.IsNullOrEmpty(tel) ? string.Empty : PhoneFr.Display(tel), source);
        Etat(Invite, false);
        Invalidate();
    }

    public void DemoEtendu(string[] titres) { Remplir(_etendu, titres); }

    public void DemoSaisie(string texte) { Saisie(texte); FinSaisie(); }

    static void Remplir(VideoButton[] boutons, string[] titres)
    {
        for (int i = 0; i < boutons.Length; i++)
        {
            VideoInfo v = null;
            if (titres != null && i < titres.Length)
            {
                // A leading "!" marks a video as coming soon; it is stripped from the title.
                bool bientot = titres[i].StartsWith("!");
                v = new VideoInfo { Slug = "demo" + i, Titre = bientot ? titres[i].Substring(1) : titres[i], Disponible = !bientot };
                v.Pret = v.Disponible;
            }
            Montrer(boutons[i], v);
        }
    }

    static void Montrer(VideoButton b, VideoInfo v)
    {
        b.Tag = v;
        b.Vide = v == null;
        b.Text = v == null ? string.Empty : (string.IsNullOrEmpty(v.Titre) ? v.Slug : v.Titre);
        b.Bientot = v != null && !v.Disponible;
        b.Icone = Icones.Pour(b.Text);
        b.Cursor = v != null && v.Disponible ? Cursors.Hand : Cursors.Default;
        b.Invalidate();
    }

    void Afficher(BoutonsConfig c)
    {
        if (c == null || !c.Ok)
        {
            // A missing config is reported as HTTP 0.
            Etat("Vidéos non chargées : " + Messages.ApiError(c != null ? c.Http : 0, c != null ? c.Error : null), true);
            return;
        }
        for (int i = 0; i < 6; i++) Montrer(_direct[i], c.Direct[i]);
        for (int i = 0; i < 10; i++) Montrer(_etendu[i], c.Etendu[i]);
        Etat(Invite, false);
    }

    void Etat(string texte, bool erreur)
    {
        _statut = texte ?? string.Empty;
        _statutErreur = erreur;
        _etat.Text = _statut;
        _etat.ForeColor = erreur ? Theme.StatusErr : Style2.Line;
    }

    // ------------------------------------------------------------------ menu

    public ContextMenuStrip CreerMenuNotification()
    {
        ContextMenuStrip m = new ContextMenuStrip();
        m.Font = Dpi.Font("Segoe UI", 9f);
        if (_apercu) m.Items.Add("Valider cette position", null, delegate { Valider(); });
        else
        {
            m.Items.Add("Afficher DocFace", null, delegate { Show(); Activate(); });
            m.Items.Add("Réglages…", null, delegate { OuvrirReglages(); });
        }
        ToolStripMenuItem taille = new ToolStripMenuItem("Taille de la fenêtre");
        for (int i = 0; i < FenetreTaille.Choix.Length; i++)
        {
            // The choice is stored in percent, so 125 becomes 1.25. The checkmark compares rounded
            // percents.
            float t = FenetreTaille.Choix[i] / 100f;
            ToolStripMenuItem it = new ToolStripMenuItem(FenetreTaille.Noms[i] + " (" + FenetreTaille.Choix[i] + " %)", null, delegate { FenetreTaille.Choisir(t); });
            taille.DropDownItems.Add(it);
        }
        taille.DropDownOpening += delegate
        {
            for (int i = 0; i < taille.DropDownItems.Count; i++)
                ((ToolStripMenuItem)taille.DropDownItems[i]).Checked = (int)Math.Round(Fen.Taille * 100f) == FenetreTaille.Choix[i];
        };
        m.Items.Add(taille);
        if (!_apercu)
        {
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Quitter DocFace", null, delegate { Close(); });
        }
        return m;
    }

    void OuvrirReglages()
    {
        if (Demo) return;
        string token = SecretStore.LoadToken(), login = _login;
        using (ReglagesForm f = new ReglagesForm(login, token, _nom, delegate { return BrateLorClient.GetBoutons(token, login); }))
        {
            f.ShowDialog(this);
            if (f.Result != null) Afficher(f.Result);
            if (f.PosteChanged)
            {
                // If reloading fails, the previous config is kept. Clearing _login forces the next
                // poll to reapply the login, since Login ignores a repeated value.
                PosteConfig.Current = PosteConfig.Load() ?? PosteConfig.Current;
                Logiciel.Apply(PosteConfig.Current);
                _login = null;
            }
            if (f.PositionChanged) PlacerCommeAuDemarrage();
        }
    }

    // ------------------------------------------------------------------ fonctionnement réel

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (Demo) return;
        PlacerCommeAuDemarrage();
        // One watcher is shared process-wide and started only once.
        if (PortableRuntime.Watcher == null)
        {
            PortableRuntime.Watcher = new PortableWatcher();
            PortableRuntime.Watcher.Start();
        }
        _watcher = PortableRuntime.Watcher;
        _watcher.Lu += SurLecture;
        _watcher.ZoneChangee += SurZoneChangee;
        _icone = new NotifyIcon { Icon = SystemIcons.Application, Text = "DocFace", ContextMenuStrip = CreerMenuNotification(), Visible = true };
        _icone.DoubleClick += delegate { Show(); Activate(); };
        Etat("Ouvrez votre logiciel métier.", false);
        _lecteur = new Thread(Lire) { IsBackground = true, Name = "Lecteur", Priority = ThreadPriority.BelowNormal };
        _lecteur.Start();
        MiseAJour.Start(BrateLorClient.BaseUrl);
        _minute.Interval = 60000;
        _minute.Tick += delegate { ErreurGlobale.Proteger("minute", Minute); };
        _minute.Start();
    }

    void SurLecture(PortableRead r) { Ui(delegate { Lecture(r); }); }
    void SurZoneChangee() { Ui(ZoneChangee); }

    void Ui(Action a)
    {
        // Posting is skipped after closing or before the handle exists. An
        // InvalidOperationException raised during teardown is swallowed.
        try { if (!_fin && IsHandleCreated) BeginInvoke((MethodInvoker)delegate { ErreurGlobale.Proteger("fenetre", a); }); }
        catch (InvalidOperationException) { }
    }

    /// <summary>Fil de lecture du logiciel métier : médecin connecté et dossier affiché.</summary>
    void Lire()
    {
        while (!_fin)
        {
            try
            {
                Dossier d = Reader.Read();
                Ui(delegate { Appliquer(d); });
            }
            catch (Exception ex) { ErreurGlobale.Journaliser(ex, "lecture_dossier"); }
            Thread.Sleep(1000);
        }
    }

    void Appliquer(Dossier d)
    {
        if (!d.OplusOpen)
        {
            Etat(d.ProcAlive ? "Affichez la fenêtre de votre logiciel métier." : "Ouvrez votre logiciel métier.", false);
            _absent = true;
            return;
        }
        if (_absent) { _absent = false; Etat(Invite, false); }
        if (!string.IsNullOrEmpty(d.Login)) Login(d.Login);
        else if (_login == null) Etat("Médecin connecté non reconnu : ouvrez votre session.", false);
        if (d.Contexte != null)
        {
            // This reports whether the zone was read since the last poll, then resets the flag for
            // the next one.
            bool relue = _lueDepuisTick;
            _lueDepuisTick = false;
            Contexte(d.Contexte, relue);
        }
    }

    void ChargerBoutons()
    {
        string token = SecretStore.LoadToken(), login = _login;
        Etat("Chargement des vidéos…", false);
        ThreadPool.QueueUserWorkItem(delegate
        {
            BoutonsConfig c = BrateLorClient.GetBoutons(token, login);
            // The result is dropped if the doctor changed while loading.
            Ui(delegate { if (login == _login) Afficher(c); });
        });
    }

    void Envoyer(VideoInfo v)
    {
        if (Demo || v == null) return;
        if (!v.Disponible) { Etat("« " + v.Titre + " » : vidéo à venir.", false); return; }
        // The number is captured at click time; later edits do not affect this send.
        string source, tel = TelPourTest(out source);
        if (tel == null) { Etat("Aucun portable : saisissez-le ou sélectionnez-le à l’écran.", true); return; }
        string token = SecretStore.LoadToken(), login = _login;
        // The send time feeds the idle-restart check.
        _dernierEnvoiUtc = DateTime.UtcNow;
        Etat("Envoi de « " + v.Titre + " »…", false);
        ThreadPool.QueueUserWorkItem(delegate
        {
            ApiResult r = BrateLorClient.Envoyer(token, login, v.Slug, tel);
            Ui(delegate
            {
                if (r.Ok) Etat("« " + v.Titre + " » envoyée au " + PhoneFr.Display(tel) + " ✓", false);
                else Etat(r.Error == "abonnement_inactif" ? "Envoi refusé : abonnement inactif." : Textes.Erreur(r), true);
            });
        });
    }

    /// <summary>« Sélectionner à l'écran » : capture, rectangle tracé à la souris, lecture du portable.</summary>
    void SelectionnerEcran()
    {
        if (Demo) return;
        Rectangle vs = SystemInformation.VirtualScreen;
        if (_watcher != null) _watcher.Paused = true;
        // The window is made invisible and the UI pumped, then a 250 ms pause, so the screenshot
        // does not include it. The watcher is paused meanwhile.
        Opacity = 0;
        try
        {
            Application.DoEvents();
            Thread.Sleep(250);
            using (Bitmap ecran = new Bitmap(vs.Width, vs.Height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(ecran)) g.CopyFromScreen(vs.X, vs.Y, 0, 0, vs.Size, CopyPixelOperation.SourceCopy);
                Rectangle sel;
                using (ZoneOverlay ov = new ZoneOverlay(ecran, vs, "Tracez un rectangle sur le numéro de portable, puis relâchez.   Échap : annuler"))
                {
                    if (ov.ShowDialog(this) != DialogResult.OK) return;
                    sel = ov.Selection;
                }
                sel.Intersect(vs);
                if (sel.Width < 8 || sel.Height < 6) { Etat("Zone trop petite. Réessayez.", true); return; }
                Cursor = Cursors.WaitCursor;
                string tel;
                // The selection is converted to bitmap coordinates; the virtual screen may start
                // at negative X or Y.
                using (Bitmap crop = ecran.Clone(new Rectangle(sel.X - vs.X, sel.Y - vs.Y, sel.Width, sel.Height), PixelFormat.Format32bppArgb))
                    tel = ZoneOcr.ReadAny(crop);
                if (tel != null) Selection(tel);
                else Etat("Aucun numéro de portable (06 ou 07) lu dans la zone sélectionnée.", true);
            }
        }
        finally { Opacity = 1; Cursor = Cursors.Default; if (_watcher != null) _watcher.Paused = false; }
    }

    /// <summary>Chaque minute : version saine confirmée, redémarrage sur une mise à jour prête quand personne n'envoie.</summary>
    void Minute()
    {
        if (!Installation.IsInstalledApp()) return;
        string sain = Path.Combine(Paths.ExeDir(), "healthy.txt");
        // The marker is written once, only after at least a minute of running.
        if (!File.Exists(sain) && (DateTime.UtcNow - _debut).TotalMinutes >= 1) File.WriteAllText(sain, DateTime.Now.ToString("s"));
        if (MiseAJour.VersionPrete == null || !IdleRestartAllowed(DateTime.Now, _dernierEnvoiUtc, DateTime.UtcNow)) return;
        PortableLog.Write(_login, "update_restart", "version=" + MiseAJour.VersionPrete);
        // The new process receives this process's id after --after-exit.
        Process.Start(new ProcessStartInfo(Path.Combine(Installation.Root(), "DocFace.exe"), "--after-exit " + Process.GetCurrentProcess().Id) { UseShellExecute = false });
        Close();
    }

    /// <summary>Redémarrage permis hors consultation (12 h–14 h ou à partir de 19 h) et sans envoi depuis 30 minutes.</summary>
    public static bool IdleRestartAllowed(DateTime localNow, DateTime lastSendUtc, DateTime nowUtc)
    {
        // Allowed hours are 12:00–13:59 and 19:00–23:59. With no send yet (MinValue), only the
        // hour decides.
        bool horsConsultation = (localNow.Hour >= 12 && localNow.Hour < 14) || localNow.Hour >= 19;
        return horsConsultation && (nowUtc - lastSendUtc).TotalMinutes >= 30;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // _fin is set first, so the reader loop ends and no more work is posted to the closing
        // window.
        _fin = true;
        FenetreTaille.Changee -= SurTailleChangee;
        _minute.Stop();
        if (_watcher != null) { _watcher.Lu -= SurLecture; _watcher.ZoneChangee -= SurZoneChangee; }
        if (_icone != null) { _icone.Visible = false; _icone.Dispose(); }
        base.OnFormClosed(e);
    }
}
