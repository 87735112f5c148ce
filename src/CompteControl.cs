/*
 * A WinForms panel collects an e-mail, a one-time code obtained from InstallApi and, when asked
 * for, a software login; a modal dialog uses it to add a doctor. Clicking the send button runs
 * DemanderCode, which checks the e-mail, requests a code for the current Motif, then unlocks the
 * code field and sets CodeDemande. The dialog's OK handler calls Valider, which refuses until a
 * code was requested. It then sends the token, e-mail, cleaned code and login to
 * InstallApi.AjouterMedecin and exposes the returned doctor in Ajoute.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

// ============================================================
//  CONTRÔLE RÉUTILISABLE : e-mail + code (+ login éventuel)
// ============================================================
sealed class CompteControl : Panel
{
    public readonly TextBox Email;
    public readonly TextBox Code;
    public readonly TextBox Login;
    public readonly Button Envoyer;
    public readonly Button Detecter;
    public readonly Label Msg;
    /// <summary>
    /// Set to true only after a successful code request and never reset here; Valider rejects the
    /// form while it is false.
    /// </summary>
    public bool CodeDemande;
    /// <summary>
    /// Sent with the code request; AjoutMedecinForm replaces it with "ajout_medecin" right after
    /// construction, before any click.
    /// </summary>
    public string Motif = "installation";

    public CompteControl(int width, bool avecLogin, string loginAide)
    {
        Size = new Size(Dpi.S(width), Dpi.S(250));
        Email = Ui.Champ(this, "Votre e-mail :", 0, 250);
        // Button width never drops below 120; for width 560 it is 560 - 432 = 128.
        Envoyer = Ui.Bouton(this, "Recevoir un code", 432, -2, Math.Max(120, width - 432));
        Code = Ui.Champ(this, "Code reçu par e-mail :", 44, 110);
        Code.MaxLength = 7;
        Code.Font = Dpi.Font("Consolas", 12f);
        // Stays disabled until DemanderCode succeeds.
        Code.Enabled = false;

        // Without a login, Login and Detecter stay null, which is why DetecterLogin, Valider and
        // LoginSaisi test Login for null.
        if (avecLogin)
        {
            Login = Ui.Champ(this, "Identifiant (logiciel) :", 88, 110);
            Detecter = Ui.Bouton(this, "Détecter", 290, 86, 90);
            Label aide = new Label();
            aide.Text = loginAide;
            aide.ForeColor = Ui.Muted;
            aide.Location = new Point(Dpi.S(174), Dpi.S(120));
            aide.Size = new Size(Dpi.S(width - 174), Dpi.S(50));
            this.Controls.Add(aide);
            Detecter.Click += delegate { DetecterLogin(); };
        }

        Msg = Ui.Message(this, 170, 70);
        Envoyer.Click += delegate { DemanderCode(); };
    }

    // Détection du login depuis le titre de la fenêtre, sinon ce qui est saisi
    public void DetecterLogin()
    {
        if (Login == null)
        {
            return;
        }
        string titre = LogicielsConnus.TitreFenetre();
        // A null title is reported as the business software not being open.
        if (titre == null)
        {
            Ui.Say(Msg, "Ouvrez votre logiciel métier avec votre session, puis cliquez « Détecter ».", Ui.Err);
            return;
        }
        string suggestion = PosteConfig.SuggestLogin(titre);
        string typed = Login.Text.Trim();
        // When the title yields no suggestion but the user typed something, the typed login is
        // checked against the title instead of being replaced.
        if (suggestion.Length == 0 && typed.Length > 0)
        {
            bool match = PosteConfig.LoginInTitle(titre, typed);
            titre = null;
            if (match)
            {
                Ui.Say(Msg, "Identifiant « " + typed + " » trouvé dans le titre de la fenêtre ✓", Ui.Ok);
            }
            else
            {
                Ui.Say(Msg, "« " + typed + " » n’apparaît pas dans le titre de la fenêtre. Vérifiez l’identifiant.", Ui.Err);
            }
            return;
        }
        titre = null;
        // Neither a suggestion nor typed text: only a prompt is shown.
        if (suggestion.Length == 0)
        {
            Ui.Say(Msg, "Saisissez votre identifiant, puis « Détecter ».", Ui.Muted);
            return;
        }
        // A non-empty suggestion overwrites whatever was typed.
        Login.Text = suggestion;
        Ui.Say(Msg, "Identifiant détecté : " + suggestion, Ui.Ok);
    }

    private void DemanderCode()
    {
        string email = Email.Text.Trim();
        if (!Textes.EmailValide(email))
        {
            Ui.Say(Msg, "Saisissez votre e-mail d’inscription.", Ui.Err);
            return;
        }
        Envoyer.Enabled = false;
        Ui.Say(Msg, "Envoi du code…", Ui.Muted);
        // Repaints now so the disabled button and message appear before the blocking call on the
        // UI thread.
        this.Refresh();
        Cursor.Current = Cursors.WaitCursor;
        ApiResult r;
        try
        {
            r = InstallApi.DemanderCode(email, Motif);
        }
        finally
        {
            Cursor.Current = Cursors.Default;
            Envoyer.Enabled = true;
        }
        if (!r.Ok)
        {
            Ui.Say(Msg, Textes.Erreur(r), Ui.Err);
            return;
        }
        CodeDemande = true;
        Code.Enabled = true;
        Envoyer.Text = "Renvoyer un code";
        // Only a value of exactly six characters is copied into the field; an empty or
        // other-length value is ignored.
        string t = r.Str("code_test");
        if (t.Length == 6)
        {
            Code.Text = t; // mode test : pas d’e-mail en attente
        }
        Ui.Say(Msg, "Code envoyé à " + r.Str("email_masque"), Ui.Ok);
        Code.Focus();
    }

    // Contrôle avant envoi ; retourne le message d’erreur ou null si OK
    public string Valider()
    {
        if (!Textes.EmailValide(Email.Text.Trim()))
        {
            return "Saisissez votre adresse e-mail.";
        }
        if (!CodeDemande)
        {
            return "Cliquez d’abord sur « Recevoir un code ».";
        }
        if (!Textes.CodeValide(Code.Text))
        {
            return "Saisissez le code à 6 chiffres reçu par e-mail.";
        }
        if (Login != null && !Textes.LoginValide(Login.Text))
        {
            return Textes.Erreur(new ApiResult { Error = "login_invalide" });
        }
        return null;
    }

    public string LoginSaisi
    {
        // Trimmed and lower-cased; empty when the control has no login field.
        get { return Login == null ? String.Empty : Login.Text.Trim().ToLowerInvariant(); }
    }
}

// ============================================================
//  FENÊTRE : ajouter un médecin
// ============================================================
sealed class AjoutMedecinForm : Form
{
    private readonly CompteControl _c;
    private readonly string _token;
    public MedecinPoste Ajoute;

    public AjoutMedecinForm(string token)
    {
        Marque.Iconiser(this);
        _token = token;
        Text = "BrateLor – Ajouter un médecin";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = Dpi.Font("Segoe UI", 9.5f);
        Dpi.Suivre(this);
        ClientSize = new Size(Dpi.S(600), Dpi.S(384));

        Panel p = new Panel();
        p.Location = new Point(Dpi.S(20), Dpi.S(16));
        p.Size = new Size(Dpi.S(560), Dpi.S(314));
        this.Controls.Add(p);

        Ui.Texte(p, "Le médecin saisit SON e-mail, puis le code reçu. Ses envois restent à son nom.", 0, 54);
        // Built without a login field, so _c.LoginSaisi is always empty in this dialog.
        _c = new CompteControl(560, false, null);
        _c.Motif = "ajout_medecin";
        _c.Location = new Point(0, Dpi.S(62));
        p.Controls.Add(_c);

        Button ok = new Button();
        ok.Text = "Ajouter";
        ok.Location = new Point(Dpi.S(400), Dpi.S(342));
        ok.Size = new Size(Dpi.S(90), Dpi.S(30));
        ok.Click += OnOk;
        this.Controls.Add(ok);

        Button no = new Button();
        no.Text = "Annuler";
        no.DialogResult = DialogResult.Cancel;
        no.Location = new Point(Dpi.S(496), Dpi.S(342));
        no.Size = new Size(Dpi.S(84), Dpi.S(30));
        this.Controls.Add(no);
        CancelButton = no;
    }

    private void OnOk(object sender, EventArgs e)
    {
        // Nothing is sent until Valider returns null; its message goes to the control's own label.
        string err = _c.Valider();
        if (err != null)
        {
            Ui.Say(_c.Msg, err, Ui.Err);
            return;
        }
        Cursor.Current = Cursors.WaitCursor;
        ApiResult r;
        try
        {
            // Blocking call; only the cursor is restored in finally, and an exception escapes the
            // handler.
            r = InstallApi.AjouterMedecin(_token, _c.Email.Text.Trim(), Textes.CodeNettoye(_c.Code.Text), _c.LoginSaisi);
        }
        finally
        {
            Cursor.Current = Cursors.Default;
        }
        if (!r.Ok)
        {
            Ui.Say(_c.Msg, Textes.Erreur(r), Ui.Err);
            return;
        }
        // May be null when the response carries no doctor; the dialog still closes with OK, so
        // callers must test Ajoute.
        Ajoute = InstallApi.MedecinFrom(r, "medecin");
        if (Ajoute != null)
        {
            // Fallback to the entered login, which in this dialog is the empty string.
            if (String.IsNullOrEmpty(Ajoute.Login))
            {
                Ajoute.Login = _c.LoginSaisi;
            }
            // Abonnement is set only when "abonnement" is a dictionary that contains "statut";
            // otherwise it is left as MedecinFrom returned it.
            IDictionary ab = r.Data.ContainsKey("abonnement") ? r.Data["abonnement"] as IDictionary : null;
            if (ab != null && ab.Contains("statut"))
            {
                Ajoute.Abonnement = Convert.ToString(ab["statut"]);
            }
        }
        DialogResult = DialogResult.OK;
        Close();
    }
}
