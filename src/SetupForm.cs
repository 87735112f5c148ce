using System;
using System.Threading;
using System.Windows.Forms;

/// <summary>Petite fenêtre de progression de l'installation (--install, premier lancement).</summary>
internal sealed class SetupForm : Form
{
    readonly ProgressBar _barre;
    readonly Label _etat;
    int _valeur;
    bool _enCours;   // installation en cours : la fenêtre ne se ferme pas

    public SetupForm()
    {
        Marque.Iconiser(this);
        Dpi.Suivre(this);
        Dialogue.Preparer(this, "Installation", "DocFace " + AppVersion.Current + " s’installe sur ce compte Windows.", 480, 200);

        Carte c = Dialogue.NouvelleCarte(this, 16, 80, 448, 104);
        _etat = Dialogue.Texte(c, string.Empty, 16, 14, 416, 24, 10f, true, Style2.Name);
        _barre = new ProgressBar();
        _barre.Minimum = 0; _barre.Maximum = 100;
        _barre.Bounds = new System.Drawing.Rectangle(Dpi.S(16), Dpi.S(46), Dpi.S(416), Dpi.S(20));
        c.Controls.Add(_barre);
        Dialogue.Texte(c, "Vos réglages existants sont conservés.", 16, 74, 416, 22, 9f, false, Style2.Line);
        Valeur = 0;

        FormClosing += delegate (object s, FormClosingEventArgs e)
        {
            if (_enCours && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
        };
    }

    /// <summary>Avancement, de 0 à 100.</summary>
    public int Valeur
    {
        get { return _valeur; }
        set
        {
            _valeur = Math.Max(0, Math.Min(100, value));
            _barre.Value = _valeur;
            _etat.Text = _valeur >= 100 ? "Installation terminée ✓" : "Installation… " + _valeur + " %";
        }
    }

    /// <summary>Installe l'exécutable en cours sur un fil de travail, montre l'avancement,
    /// puis démarre le lanceur ; une erreur est journalisée et expliquée.</summary>
    public static void RunSetup()
    {
        Exception erreur = null;
        using (SetupForm f = new SetupForm())
        {
            f.Shown += delegate
            {
                f._enCours = true;
                Thread t = new Thread(() =>
                {
                    try
                    {
                        Installation.Install(Paths.ExePath(), true, v => f.BeginInvoke((Action)(() => f.Valeur = v)));
                        Thread.Sleep(400);   // laisser voir « terminée »
                    }
                    catch (Exception ex) { erreur = ex; }
                    f.BeginInvoke((Action)(() => { f._enCours = false; f.Close(); }));
                });
                t.SetApartmentState(ApartmentState.STA);
                t.IsBackground = true;
                t.Name = "Installation";
                t.Start();
            };
            f.ShowDialog();
        }
        if (erreur != null)
        {
            ErreurGlobale.Journaliser(erreur, "installation");
            MessageBox.Show(ErreurGlobale.Message(erreur), "DocFace – Installation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
