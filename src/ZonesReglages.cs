/*
 * Edits the two screen zones the app reads: the patient's phone numbers, stored per login, and the
 * connected doctor's name, which is optional and loaded without a login. Ligne builds one card per
 * zone, holding a status line and Define, View and Reset buttons. A one-second timer re-reads both
 * saved settings and ZoneStatus to refresh the status text, its colour and which buttons are
 * enabled. Defining a zone pauses the running PortableWatcher and hides this form while the picker
 * runs, then saves the result and sets PortableChanged or MedecinZoneChanged, which stay true once
 * set.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>Réglages des deux zones : lecture du portable du patient et identité du médecin.</summary>
internal sealed class ZonesForm : Form
{
    readonly string _login;
    Label _portState, _medState;
    Button _portReset, _portView, _medReset, _medView;
    /// <summary>
    /// Kept apart from the other buttons because RefreshZones enables it only when a login is
    /// present.
    /// </summary>
    Button _portDef;
    public bool PortableChanged;
    public bool MedecinZoneChanged;

    const int W = 660, CW = 628, CH = 112;
    /// <summary>
    /// Set by every Ligne call to the Define button it created, because Ligne returns only the
    /// status label and the View and Reset buttons.
    /// </summary>
    Button _lastDef;
    private readonly Timer _zoneTimer = new Timer();

    public ZonesForm(string login)
    {
        Marque.Iconiser(this);
        _login = login ?? string.Empty;
        Dialogue.Preparer(this, "Sélection des zones d’identification", "BrateLor lit sur votre écran les informations nécessaires.", W, 400);
        Dpi.Suivre(this);

        int y = 80;

        // Zone du portable du patient.
        Ligne(y, "Sélectionnez la zone des numéros de téléphone", OnViewPortable, delegate { OnPortable(this, EventArgs.Empty); }, OnResetPortable,
            out _portState, out _portView, out _portReset);
        // This read must come right after the phone-number card, before the second Ligne call
        // overwrites _lastDef.
        _portDef = _lastDef; y += 122;

        // Zone du médecin connecté (optionnelle).
        Ligne(y, "Sélectionnez la zone où apparaît le nom du médecin (facultatif, uniquement si plusieurs médecins se partagent le poste)",
            OnViewMedecin, OnMedecin, OnResetMedecin,
            out _medState, out _medView, out _medReset);
        y += 128;

        Button bClose = Dialogue.Bouton(this, "Fermer", 534, y, 110, true);
        bClose.DialogResult = DialogResult.OK;
        AcceptButton = bClose; CancelButton = bClose;
        ClientSize = new Size(Dpi.S(W), Dpi.S(y + 32 + 16));

        // The first refresh runs before the timer starts, so the status lines are filled as soon
        // as the form appears.
        RefreshZones();
        _zoneTimer.Interval = 1000;
        _zoneTimer.Tick += delegate { ErreurGlobale.Proteger("zones", RefreshZones); };
        _zoneTimer.Start();
        FormClosed += delegate { _zoneTimer.Stop(); };
    }

    void Ligne(int y, string titre, Action voir, Action redefinir, Action reinit,
        out Label etat, out Button voirB, out Button reinitB)
    {
        var card = Dialogue.NouvelleCarte(this, 16, y, CW, CH);
        Dialogue.Texte(card, titre, 16, 10, 596, 42, 10F, false, Style2.Name);
        const int bw = 120, by = 68;
        int right = 612;
        // The three 120-wide buttons are right-aligned on 612 with 8 gaps: x = 612 − 360 − 16 =
        // 236, which puts the buttons at 236, 364 and 492, and leaves the status label 236 − 24 =
        // 212 wide.
        int x = right - 3 * bw - 16;

        // AutoEllipsis cuts long status text that does not fit this width.
        etat = Dialogue.Texte(card, string.Empty, 16, by + 6, x - 24, 20, 9F, false, Style2.StatusFg);
        etat.AutoEllipsis = true;
        Button definirB = Dialogue.Bouton(card, "Définir…", x, by, bw, true);
        voirB = Dialogue.Bouton(card, "Voir la zone", x + bw + 8, by, bw, false);
        reinitB = Dialogue.Bouton(card, "Réinitialiser", x + 2 * (bw + 8), by, bw, false);

        voirB.Click += delegate { voir(); };
        definirB.Click += delegate { redefinir(); };
        reinitB.Click += delegate { reinit(); };
        _lastDef = definirB;
    }

    bool LoginOk()
    {
        if (!string.IsNullOrEmpty(_login)) return true;
        MessageBox.Show(this,
            "Ouvrez la session du médecin dans votre logiciel métier : ces zones se règlent pour chaque médecin.",
            "BrateLor");
        return false;
    }

    void RefreshMedecin()
    {
        IdentiteConfig mc = MedecinZone.Load();
        string etat; string det = string.Empty;
        if (mc == null) etat = "à définir (facultatif)";
        else
        {
            etat = "✓ définie";
            // DateTime.MinValue means no read has been recorded, so no time detail is shown.
            if (ZoneStatus.MedAt != DateTime.MinValue)
                det = (ZoneStatus.MedOk ? "lue à " : "illisible à ") + When(ZoneStatus.MedAt);
        }
        SetText(_medState, etat + (det.Length > 0 ? " · " + det : string.Empty),
            mc != null && ZoneStatus.MedAt != DateTime.MinValue && !ZoneStatus.MedOk);
        // Viewing and resetting need a saved zone.
        _medReset.Enabled = mc != null; _medView.Enabled = mc != null;
    }

    void OnViewMedecin()
    {
        IdentiteConfig mc = MedecinZone.Load();
        if (mc == null) return;
        bool found;
        MainWin main = Reader.FindMain(Logiciel.Proc, Logiciel.Cls, out found);
        MainWin w = Reader.IdentityWindow(mc, main);
        // With no matching window, or a minimized one, there is nothing on screen to highlight.
        if (w == null || w.Iconic)
        {
            MessageBox.Show(this, "Affichez la fenêtre de votre logiciel métier (non réduite), puis cliquez à nouveau sur « Voir la zone ».", "BrateLor");
            return;
        }
        Rectangle zw = IdentiteStore.ToWindow(mc, w.Rect);
        // ToWindow gives the zone relative to the window, so adding the window origin gives screen
        // coordinates: a window at (100,50) with a zone at (20,30,200,18) gives (120,80,200,18).
        ShowZone(new Rectangle(w.Rect.X + zw.X, w.Rect.Y + zw.Y, zw.Width, zw.Height), "Zone : médecin connecté");
    }

    void OnMedecin()
    {
        string msg = null;
        IdentiteConfig cfg = null;
        PortableWatcher watcher = PortableRuntime.Watcher;
        // The watcher is paused and this form made invisible while the picker runs, and the
        // finally block restores both even if Definir throws.
        if (watcher != null) watcher.Paused = true;
        Opacity = 0;
        // Any exception from the picker is replaced by a generic message.
        try { cfg = MedecinZone.Definir(this, out msg); } catch { msg = "Le réglage a échoué. Réessayez."; }
        finally { Opacity = 1; if (watcher != null) watcher.Paused = false; }
        Activate();
        // A save failure clears cfg, so its message shows as a warning; a message that comes with
        // a saved cfg shows as information.
        if (cfg != null)
        {
            try { MedecinZone.Save(cfg); MedecinZoneChanged = true; }
            catch { cfg = null; msg = "Impossible d’enregistrer le réglage."; }
        }
        RefreshZones();
        if (!string.IsNullOrEmpty(msg))
            MessageBox.Show(this, msg, "BrateLor", MessageBoxButtons.OK,
                cfg != null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    void OnResetMedecin()
    {
        DialogResult r = MessageBox.Show(this,
            "Oublier la zone du médecin connecté ? BrateLor reviendra à l’identifiant lu dans le titre de la fenêtre.",
            "BrateLor", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (r != DialogResult.Yes) return;
        MedecinZone.Delete();
        MedecinZoneChanged = true;
        RefreshZones();
    }

    static string When(DateTime t)
    {
        if (t == DateTime.MinValue) return string.Empty;
        // A read from today shows only the time; a read from an earlier day adds day and month in
        // the dd/MM format.
        return t.Date == DateTime.Today ? t.ToString("HH:mm:ss") : t.ToString("dd/MM HH:mm");
    }

    void RefreshZones()
    {
        RefreshMedecin();
        // Phone zones are stored per login, so with no login Define, View and Reset are all
        // disabled and the status asks for a session.
        _portDef.Enabled = !string.IsNullOrEmpty(_login);
        if (!_portDef.Enabled)
        {
            SetText(_portState, "Ouvrez la session du médecin dans votre logiciel", false);
            _portReset.Enabled = _portView.Enabled = false;
            return;
        }
        PortableConfig cfg = PortableStore.Load(_login);
        if (cfg == null) { SetText(_portState, "à définir", false); _portReset.Enabled = false; _portView.Enabled = false; }
        else
        {
            string det = ZoneStatus.PortAt == DateTime.MinValue
                ? string.Empty
                : (ZoneStatus.PortOk ? "lue à " : "illisible à ") + When(ZoneStatus.PortAt);
            SetText(_portState, "✓ définie" + (det.Length > 0 ? " · " + det : string.Empty),
                ZoneStatus.PortAt != DateTime.MinValue && !ZoneStatus.PortOk);
            _portReset.Enabled = true; _portView.Enabled = true;
        }
    }

    /// <summary>Met à jour seulement ce qui change : pas de flash de clignotement à chaque passage du timer.</summary>
    static void SetText(Label l, string text, bool warn)
    {
        if (l.Text != text) l.Text = text;
        // A failed read wins over the other colours; a prompt starting with "à définir" (which
        // includes the doctor's "à définir (facultatif)") or "Ouvrez" is muted, and any other text
        // uses the normal status colour.
        Color c = warn ? Theme.StatusErr
            : (text.StartsWith("à définir") || text.StartsWith("Ouvrez") ? Ui.Muted : Style2.StatusFg);
        if (l.ForeColor != c) l.ForeColor = c;
    }

    /// <summary>Affiche la zone pendant un instant en masquant la fenêtre des réglages.</summary>
    void ShowZone(Rectangle zone, string caption)
    {
        // This form stays invisible while the highlight shows; the highlight is not modal, so this
        // method returns at once.
        Opacity = 0;
        ZoneHighlight hl = new ZoneHighlight(zone, caption, 3000);
        hl.FormClosed += delegate
        {
            // Errors while restoring this form are ignored, so the highlight is still disposed.
            try { Opacity = 1; Activate(); } catch { }
            hl.Dispose();
        };
        hl.Show();
    }

    void OnViewPortable()
    {
        string reason;
        Rectangle? zone = PortableWatcher.ZoneOnScreen(PortableStore.Load(_login), out reason);
        // When no zone can be placed on screen, ZoneOnScreen returns the reason, and it is shown
        // as is.
        if (!zone.HasValue)
        {
            MessageBox.Show(this, reason, "BrateLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        ShowZone(zone.Value, "Zone : numéros de téléphone");
    }

    void OnResetPortable()
    {
        DialogResult r = MessageBox.Show(this,
            "Oublier la zone des numéros de téléphone pour ce médecin ?",
            "BrateLor", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (r != DialogResult.Yes) return;
        PortableStore.Delete(_login);
        PortableChanged = true;
        // Passing null for this login clears the running watcher's setting alongside the stored
        // one.
        if (PortableRuntime.Watcher != null) PortableRuntime.Watcher.SetConfig(_login, null);
        PortableLog.Write(_login, "setup_forgotten", string.Empty);
        RefreshZones();
    }

    void OnPortable(object sender, EventArgs e)
    {
        PortableWatcher watcher = PortableRuntime.Watcher;
        if (watcher != null) watcher.Paused = true;
        string msg = null; PortableConfig cfg = null;
        Opacity = 0;
        // Uses the same pause-and-hide pattern as the doctor zone; an exception becomes a generic
        // message.
        try { cfg = PortableSetup.Run(this, _login, out msg); }
        catch { msg = "Le repérage a échoué. Réessayez."; }
        finally
        {
            Opacity = 1;
            if (watcher != null) watcher.Paused = false;
        }
        Activate();
        if (cfg != null)
        {
            try
            {
                PortableStore.Save(cfg);
                PortableChanged = true;
                if (watcher != null) watcher.SetConfig(_login, cfg);
                // The log line has mode, process (or "-" if empty), whether the window is the main
                // one, and keyword (or "-").
                PortableLog.Write(_login, "setup_ok",
                    "mode=" + cfg.Mode
                    + " process=" + (string.IsNullOrEmpty(cfg.ProcName) ? "-" : cfg.ProcName)
                    + " main=" + (cfg.WinIsMain ? "true" : "false")
                    + " keyword=" + (string.IsNullOrEmpty(cfg.LabelKeyword) ? "-" : cfg.LabelKeyword));
            }
            catch { cfg = null; msg = "Impossible d’enregistrer le réglage."; }
        }
        else
        {
            // A null result without a message writes no log entry and shows no message box.
            if (msg != null)
                PortableLog.Write(_login, "setup_failed", string.Empty);
        }
        RefreshZones();
        if (!string.IsNullOrEmpty(msg))
            MessageBox.Show(this, msg, "BrateLor", MessageBoxButtons.OK, cfg != null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }
}
