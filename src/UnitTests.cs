/*
 * Runs a console self-test suite for the installer, updater, launcher, window placement and
 * screen-reading parts of the program. It prints one ok/FAIL line per check and returns 0 only
 * when every check passed. Run points the installation root and the data folder at a fresh
 * temporary directory, calls each test group in a fixed order and deletes that directory at the
 * end. Every check goes through T, which updates the shared counters and failure list that Run
 * reports. The order matters: TestManifest creates the RSA key that Signed uses later in TestStage
 * and TestMockServer, and several groups share installation state that Reset clears between
 * scenarios.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Tests de l'installeur DocFace 1.0.6 : versions, manifeste signé, téléchargement /
// vérification, lanceur (version courante / pending / rollback / altération),
// installation par utilisateur, préservation des données, redémarrage silencieux,
// position des fenêtres, identité du logiciel métier, zone des numéros du portable,
// migration sans zone du patient, serveur simulé, bout en bout.
static class UnitTests
{
    /// <summary>
    /// Pass and failure counts and the names of failed checks, shared by every test group and read
    /// by Run's summary.
    /// </summary>
    static int _ok, _ko;
    static readonly List<string> Fails = new List<string>();
    /// <summary>
    /// Test signing key created in TestManifest; Signed uses it, so any group that signs manifests
    /// must run after TestManifest.
    /// </summary>
    static RSACryptoServiceProvider _rsa;

    /// <summary>
    /// Records one check: a false condition increments _ko and keeps the name for the final list, a
    /// true one increments _ok, and either way one line is printed, so the console output matches
    /// the counters.
    /// </summary>
    static void T(string name, bool cond)
    {
        if (cond) _ok++; else { _ko++; Fails.Add(name); }
        Console.WriteLine((cond ? "  ok   " : "  FAIL ") + name);
    }
    static string Tmp()
    {
        // Directory under the system temp folder named with the first 8 hex characters of a new
        // GUID, so repeated runs do not collide; it is created before being returned.
        string d = Path.Combine(Path.GetTempPath(), "docface_ut_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(d);
        return d;
    }

    public static int Run(string[] args)
    {
        // Options are read as name/value pairs. The scan starts at index 1, so args[0] is never
        // taken as an option, and the condition i + 1 < args.Length keeps the value lookup inside
        // the array; a trailing name without a value is ignored.
        string server = null, email = null;
        for (int i = 1; i + 1 < args.Length; i++)
        {
            if (args[i] == "--server") server = args[i + 1];
            if (args[i] == "--email") email = args[i + 1];
        }
        // RootOverride and DataOverride send every install and data path used by the tests into
        // this temporary tree, which the finally block deletes recursively.
        string root = Tmp();
        Installation.RootOverride = Path.Combine(root, "DocFace");
        Directory.CreateDirectory(Installation.RootOverride);
        Paths.DataOverride = Path.Combine(root, "data");
        try
        {
            // The group order is significant: TestManifest sets _rsa and
            // MiseAJour.PublicKeyOverride before TestStage and TestMockServer sign manifests, and
            // TestLauncher, TestInstall and TestMockServer reuse the same installation root.
            Section("Versions");
            TestVersions();
            Section("Manifeste signé");
            TestManifest();
            Section("Téléchargement / préparation");
            TestStage();
            Section("Lanceur : mise à jour et retour arrière");
            TestLauncher();
            Section("Installation par utilisateur");
            TestInstall();
            Section("Configuration du poste");
            TestPosteConfig();
            Section("Position de la fenêtre");
            TestFenetre();
            Section("Assistant : contrôles de saisie");
            TestTextes();
            Section("Redémarrage silencieux");
            TestIdle();
            Section("1.0.6 : nom réel du logiciel métier");
            TestNomsLogiciels();
            Section("1.0.6 : zone des numéros (portable seulement)");
            TestMobileOcr();
            Section("1.0.6 : champ Portable, sélection, changement de patient");
            TestChampPortable();
            Section("1.0.6 : suppression de la zone « nom du patient »");
            TestMigrationPatient();
            Section("Client d'installation (serveur simulé)");
            TestMockServer();
            // The end-to-end group runs only when --server was given; without --email a fixed test
            // address is used.
            if (server != null)
            {
                Section("Bout en bout : " + server);
                TestE2E(server, email ?? "dr.installateur@example.test");
            }
        }
        catch (Exception e)
        {
            // An unexpected exception skips the remaining groups but is counted as one failure, so
            // the summary still prints and the exit code becomes 1.
            T("exception inattendue " + e.GetType().Name + ": " + e.Message, false);
        }
        finally
        {
            // Cleanup errors, such as a file still held open, are swallowed so they cannot hide
            // the test results.
            try { Directory.Delete(root, true); } catch { }
        }

        Console.WriteLine();
        Console.WriteLine("RESULTAT " + _ok + " ok, " + _ko + " echec(s)");
        foreach (string f in Fails) Console.WriteLine("  echec: " + f);
        // Process exit code: 0 when no check failed, 1 otherwise.
        return _ko == 0 ? 0 : 1;
    }
    static void Section(string s) { Console.WriteLine("[" + s + "]"); }

    // ---------- 1.0.6 : nom réel du logiciel métier ---------------------------------
    static void TestNomsLogiciels()
    {
        // The expected results show the lookup order: a known profile id or executable path first,
        // then a known name in the description, product or process name, and for unknown software
        // the file description, then the product name, then the bare process name.
        T("Oplus reconnu par l'identifiant de profil",
          NomsLogiciels.Nom("oplus", "cl", "", "", "", "") == "Oplus");
        T("Oplus reconnu par le chemin de l'exe",
          NomsLogiciels.Nom("", "cl", @"C:\Program Files\Oplus\bin\cl.exe", "", "", "") == "Oplus");
        T("affichage : nom (processus.exe)",
          NomsLogiciels.Affiche("Oplus", "cl") == "Oplus (cl.exe)");
        T("PourConfig : profil oplus sans nom enregistré -> Oplus",
          NomsLogiciels.PourConfig("oplus", "cl", "") == "Oplus");
        T("Weda reconnu par la description",
          NomsLogiciels.Nom("", "client", "", "Weda Connect", "", "") == "Weda");
        T("Doctolib reconnu par le produit",
          NomsLogiciels.Nom("", "app", "", "", "Doctolib", "") == "Doctolib");
        T("Crossway reconnu par le processus",
          NomsLogiciels.Nom("", "crossway", "", "", "", "") == "Crossway");
        T("inconnu : FileDescription",
          NomsLogiciels.Nom("", "abc", "", "Logiciel Exemple Pro", "Produit X", "") == "Logiciel Exemple Pro");
        T("inconnu sans description : ProductName",
          NomsLogiciels.Nom("", "abc", "", "", "Produit X", "") == "Produit X");
        T("inconnu sans métadonnées : nom du processus",
          NomsLogiciels.Nom("", "abc", "", "", "", "") == "abc");
        // Known-name detection has to match whole words: the description of a video player
        // contains the short fragments quoted in the check name, and Connu must still return null.
        T("pas de faux positif « port » / « eo » dans un mot",
          NomsLogiciels.Connu(NomsLogiciels.Signature("", "video", "", "Lecteur vidéo", "", "")) == null);
        // FenetreLogiciel.ToString must give the same "name (process.exe)" text as
        // NomsLogiciels.Affiche, since that string is what the list shows.
        FenetreLogiciel f = new FenetreLogiciel();
        f.Id = "oplus"; f.Proc = "cl"; f.Nom = "Oplus";
        T("liste : « Oplus (cl.exe) »", f.ToString() == "Oplus (cl.exe)");
    }

    // ---------- 1.0.6 : zone des numéros (fixe + portable ensemble) -----------------
    static void TestMobileOcr()
    {
        // These Extract cases fix the selection rules: only numbers starting 06 or 07 are
        // returned, a line labelled Portable or Mobile wins over any other mobile number, and
        // without a readable label the first mobile number is taken; a landline is never returned,
        // even when no mobile is present.
        T("fixe + portable mélangés : portable retenu",
          MobileOcr.Extract("Personnel 01 99 00 12 34\nTravail 01 99 00 56 78\nPortable 06 39 98 12 34") == "0639981234");
        T("portable dans la case Travail",
          MobileOcr.Extract("Personnel 01 99 00 12 34\nTravail 07 00 00 11 22\nPortable") == "0700001122");
        T("aucun portable : rien (jamais un fixe)",
          MobileOcr.Extract("Personnel 01 99 00 12 34\nTravail 04 99 00 56 78\nPortable") == null);
        // Une ligne « Portable » l'emporte sur un numéro commençant par 06.
        T("priorité à la ligne « Portable »",
          MobileOcr.Extract("Personnel 06 39 98 00 01\nTravail 01 99 00 56 78\nPortable 07 00 00 11 22") == "0700001122");
        T("libellé « Mobile » reconnu",
          MobileOcr.Extract("Domicile 06 39 98 00 01\nMobile : 06 39 98 00 02") == "0639980002");
        // Sans libellé : premier numéro portable.
        T("sans libellé lisible : premier portable",
          MobileOcr.Extract("06 39 98 00 03\n07 00 00 11 22") == "0639980003");
        // Formats.
        T("format compact 0639981234", MobileOcr.Extract("Portable 0639981234") == "0639981234");
        T("format points", MobileOcr.Extract("Portable 06.39.98.12.34") == "0639981234");
        T("format tirets", MobileOcr.Extract("Portable 06-39-98-12-34") == "0639981234");
        T("format barres", MobileOcr.Extract("Portable 06/39/98/12/34") == "0639981234");
        T("format +33 6", MobileOcr.Extract("Portable +33 6 39 98 12 34") == "0639981234");
        T("format +33 (0)6", MobileOcr.Extract("Portable +33 (0)6 39 98 12 34") == "0639981234");
        T("format 0033 7", MobileOcr.Extract("Portable 0033 7 00 00 11 22") == "0700001122");
        T("format +337 collé", MobileOcr.Extract("Portable +33700001122") == "0700001122");
        // Deux numéros sur la même ligne.
        int deuxParLigne = MobileOcr.Tous("01 99 00 12 34 06 39 98 12 34").Count;
        T("deux numéros sur la même ligne", deuxParLigne == 2);
        T("deux numéros : le portable",
          MobileOcr.Extract("01 99 00 12 34 06 39 98 12 34") == "0639981234");
        // Lecture nette ou non.
        bool nette;
        // The out flag tells whether the reading needed no character correction: "O6" still yields
        // the number, but nette is false.
        T("lecture nette", MobileOcr.Extract("Portable 06 39 98 12 34", out nette) == "0639981234" && nette == true);
        T("lettre lue comme chiffre : pas nette", MobileOcr.Extract("Portable O6 39 98 12 34", out nette) == "0639981234" && nette == false);
        // Garde-fous.
        T("numéro tronqué : rien", MobileOcr.Extract("Portable 06 39 98 12") == null);
        T("texte vide : rien", MobileOcr.Extract("") == null && MobileOcr.Extract(null) == null);
        T("+33 1 (fixe international) : rien", MobileOcr.Extract("Travail +33 1 99 00 12 34") == null);

        // Rétrocompatibilité : une ancienne configuration (case portable seule) se lit
        // comme avant.
        T("ancienne config (case portable seule)",
          MobileOcr.Extract("06 39 98 12 34") == "0639981234");
        // NormalizeMobile turns +33 6 into the 06 form and returns null for other prefixes such as
        // 05; Display then groups the ten digits in pairs.
        T("normalisation +33 -> affichage 06",
          PhoneFr.Display(PhoneFr.NormalizeMobile("+33 6 39 98 12 34")) == "06 39 98 12 34");
        T("normalisation : 05 refusé", PhoneFr.NormalizeMobile("05 39 98 12 34") == null);
        // Case sur fond coloré : gris + Otsu donne un texte noir sur fond blanc.
        using (Bitmap orange = new Bitmap(200, 30))
        {
            using (Graphics g = Graphics.FromImage(orange)) { g.Clear(Color.FromArgb(255, 200, 100)); g.FillRectangle(Brushes.Black, 20, 8, 60, 14); }
            using (Bitmap pre = ZoneOcr.Prepare(orange, 4, 2))
                T("fond orange : gris + Otsu, fond blanc et texte noir", pre.GetPixel(448, 108).R == 255 && pre.GetPixel(248, 108).R == 0);
        }

        // Une zone enregistrée est relue sans changement.
        PortableConfig c = new PortableConfig();
        c.Login = "re";
        c.Mode = "window";
        c.ProcName = "cl";
        c.Zone = new Rectangle(10, 20, 200, 30);
        c.Label = new Rectangle(0, 20, 8, 30);
        c.LabelKeyword = "portable";
        PortableStore.Save(c);
        PortableConfig back = PortableStore.Load("re");
        T("ancienne zone portable : relue sans changement",
          back != null && back.Zone == c.Zone && back.LabelKeyword == "portable");
        PortableStore.Delete("re");
    }

    // ---------- 1.0.6 : champ Portable, sélection à l'écran, changement de patient ---
    static void TestChampPortable()
    {
        string src;
        // Reading timestamp two seconds in the past, passed with the first OCR results; later
        // readings use the current time.
        DateTime depuis = DateTime.UtcNow.AddSeconds(-2);
        // Each step below builds on the form state left by the previous one, so the sequence
        // cannot be reordered: the source reported by TelPourTest moves between zone, manuel,
        // invalide and selection as readings, typed input and on-screen selections arrive.
        using (BoxForm f = new BoxForm())
        {
            f.Demo = true;
            // Aperçu OCR : champ vide (rien n'est envoyé), Sélectionner à l'écran proposé.
            f.DemoRemplir("", "zone", new string[] { "Cataracte" });
            T("champ vide : aucun numéro", f.TelPourTest(out src) == null);
            // Aucune identification : pas de ✓ OK.
            T("échec d'identification : champ manuel et Sélectionner proposés",
              !f.NumeroConfirmePourTest && !f.BadgeOkVisiblePourTest);
            // Numéro lu dans la zone : automatique.
            f.TestContexte("ctxA", false);
            f.TestLecture("0639981234", 1, depuis);
            T("lecture de zone : numéro OCR", f.TelPourTest(out src) == "0639981234" && src == "zone");
            T("lecture fiable : ✓ OK, sans champ manuel ni Sélectionner",
              f.NumeroConfirmePourTest && !f.SelectionVisiblePourTest);
            // Saisie manuelle dans le dossier courant : prioritaire sur l'OCR.
            f.TestSaisie("07 00 00 11 22");
            T("saisie manuelle prioritaire sur l'OCR", f.TelPourTest(out src) == "0700001122" && src == "manuel");
            T("saisie manuelle réussie : ✓ OK", f.NumeroConfirmePourTest);
            // Un numéro identique relu par l'OCR ne l'efface pas.
            f.TestLecture("0639981234", 2, depuis);
            T("même numéro OCR relu : saisie manuelle gardée", f.TelPourTest(out src) == "0700001122");
            // Un numéro OCR différent de la zone efface la saisie manuelle (ancien dossier).
            f.TestLecture("0639985678", 1, DateTime.UtcNow);
            T("nouveau numéro OCR différent : saisie effacée",
              f.TelPourTest(out src) == "0639985678" && src == "zone");
            // Saisie manuelle normalisée (+33 7 -> 07).
            f.TestSaisie("+33 7 00 00 11 22");
            T("saisie +33 7 normalisée en 07", f.TelPourTest(out src) == "0700001122" && src == "manuel");
            // Saisie invalide (05) : mémorisée pour l'affichage mais jamais envoyée.
            f.TestSaisie("05 39 98 12 34");
            f.TestFinSaisie();
            T("saisie invalide (05) : rien n'est envoyé", f.TelPourTest(out src) == null && src == "invalide");
            T("saisie invalide : le champ reste proposé", !f.NumeroConfirmePourTest);
            f.TestSaisie("06 39 98");
            T("saisie incomplète : rien n'est envoyé", f.TelPourTest(out src) == null);
            f.TestSaisie("");
            T("champ vidé : plus aucun numéro", f.TelPourTest(out src) == null);
            // Sélection à l'écran : le numéro est placé dans le champ, le médecin valide.
            f.TestSelection("0700001122");
            T("sélection à l'écran : numéro placé dans le champ",
              f.TelPourTest(out src) == "0700001122" && src == "selection");
            T("sélection réussie : ✓ OK, sans champ ni bouton", f.NumeroConfirmePourTest && !f.SelectionVisiblePourTest);
            // Changement de dossier ou de fenêtre : saisie manuelle effacée.
            f.TestContexte("ctxA", false);
            T("même dossier : numéro gardé", f.TelPourTest(out src) == "0700001122");
            f.TestContexte("ctxB", false);
            T("autre dossier / fenêtre : numéro effacé", f.TelPourTest(out src) == null);
            // Changement du contenu de la zone : effacé aussi.
            f.TestSaisie("06 39 98 12 34");
            f.TestZoneChangee();
            T("contenu de la zone changé : numéro effacé", f.TelPourTest(out src) == null);
            // Changement de médecin connecté : effacé aussi.
            f.TestLogin("re");
            f.TestSaisie("06 39 98 12 34");
            f.TestLogin("nm");
            T("changement de médecin : numéro effacé", f.TelPourTest(out src) == null);
            // Zone actualisée sans numéro : un numéro OCR relu disparaît aussi.
            f.TestContexte("ctxC", true);
            f.TestLecture("0639981234", 1, DateTime.UtcNow);
            f.TestLecture(null, 3, DateTime.UtcNow);
            T("zone relue sans portable : numéro OCR effacé", f.TelPourTest(out src) == null);
        }
        // La sélection à l'écran ne modifie pas la zone enregistrée.
        PortableConfig c = new PortableConfig();
        c.Login = "re"; c.Mode = "window"; c.ProcName = "cl";
        c.Zone = new Rectangle(1, 2, 300, 40); c.Label = new Rectangle(0, 2, 8, 40); c.LabelKeyword = "portable";
        PortableStore.Save(c);
        using (BoxForm f = new BoxForm())
        {
            f.Demo = true;
            f.DemoRemplir("", "zone", new string[] { "Cataracte" });
            f.TestSelection("0639981234");
        }
        PortableConfig relue = PortableStore.Load("re");
        T("sélection : zone enregistrée inchangée", relue != null && relue.Zone == c.Zone);
        PortableStore.Delete("re");
        // Confidentialité : aucun numéro n'est écrit dans les fichiers.
        bool leak = false;
        foreach (string p in Directory.GetFiles(Paths.DataDir(), "*", SearchOption.AllDirectories))
        {
            string txt;
            try { txt = File.ReadAllText(p); } catch { continue; }
            string compact = txt.Replace(" ", "").Replace(".", "");
            if (compact.Contains("639981234") || compact.Contains("700001122") || compact.Contains("639985678")) leak = true;
        }
        T("aucun numéro dans les fichiers (journaux, configuration)", !leak);
    }

    // 1.0.6 : plus aucune zone « nom du patient ». Les zones existantes sont supprimées
    // à la migration.
    static void TestMigrationPatient()
    {
        // Two old patient-name zone files (the xml and its .bak) and one number zone file are
        // written. The migration must delete exactly the two identite_ files, keep the portable
        // file, and return 0 on a second run.
        string dir = Paths.ConfigDir();
        File.WriteAllText(Path.Combine(dir, "identite_re.xml"), "<identite/>");
        File.WriteAllText(Path.Combine(dir, "identite_re.xml.bak"), "<identite/>");
        File.WriteAllText(Path.Combine(dir, "portable_re.xml"), "<portable/>");
        int n = IdentiteStore.SupprimerZonesPatient();
        T("migration : anciennes zones « nom du patient » supprimées",
          n == 2 && Directory.GetFiles(dir, "identite_*").Length == 0);
        T("migration : zone des numéros conservée", File.Exists(Path.Combine(dir, "portable_re.xml")));
        T("migration : idempotente", IdentiteStore.SupprimerZonesPatient() == 0);
        File.Delete(Path.Combine(dir, "portable_re.xml"));

        // L'assistant et les réglages n'offrent plus que deux zones.
        using (WizardForm w = new WizardForm(WizardForm.StepBienvenue, true))
        {
            w.Go(WizardForm.StepZones);
            int nDef = 0; bool nomVu = false;
            foreach (Control c in Tous(w))
            {
                if (c is Button && c.Text.StartsWith("Définir")) nDef++;
                if (c.Text.IndexOf("patient", StringComparison.OrdinalIgnoreCase) >= 0
                    && c.Text.IndexOf("nom", StringComparison.OrdinalIgnoreCase) >= 0) nomVu = true;
            }
            T("étape Zones : 2 lignes (numéros, médecin)", nDef == 2);
            T("étape Zones : plus de zone « nom du patient »", !nomVu);
        }
        using (ZonesForm zf = new ZonesForm("re"))
        {
            int nDef = 0;
            foreach (Control c in Tous(zf)) if (c is Button && c.Text.StartsWith("Définir")) nDef++;
            T("réglages Zones : 2 lignes", nDef == 2);
        }
    }

    // Parcours en profondeur des contrôles d'un formulaire (pour retrouver des libellés).
    static IEnumerable<Control> Tous(Control p)
    {
        // Depth-first, pre-order walk: each control is yielded before its descendants, recursing
        // through nested containers so labels inside panels are found too.
        foreach (Control c in p.Controls)
        {
            yield return c;
            foreach (Control d in Tous(c)) yield return d;
        }
    }

    // ---------- Versions ------------------------------------------------------------
    static void TestVersions()
    {
        // Compare works on numbers, not text: 1.10.0 is greater than 1.9.9 although it sorts lower
        // as a string.
        T("1.0.0 < 1.0.1", Versions.Compare("1.0.0", "1.0.1") < 0);
        T("1.10.0 > 1.9.9", Versions.Compare("1.10.0", "1.9.9") > 0);
        T("2.0.0 == 2.0.0", Versions.Compare("2.0.0", "2.0.0") == 0);
        // Filet : une exception de fond est absorbée (le processus ne se ferme pas).
        { int n = 0; ErreurGlobale.Proteger("test", () => { n++; throw new InvalidOperationException("test"); }); T("erreur de fond absorbée (sans boîte)", n == 1); }
        // Rebrancher is called twice in a row; an exception here would reach Run's catch and count
        // as a failure.
        ErreurGlobale.Rebrancher(); ErreurGlobale.Rebrancher();
        // L'aperçu des réglages ne remplace pas le lecteur d'écran.
        PortableWatcher avant = PortableRuntime.Watcher;
        using (BoxForm f = new BoxForm()) { f.Demo = true; }
        T("aperçu : ne remplace pas le lecteur d'écran", PortableRuntime.Watcher == avant);
        // Réglages vidéos : catalogue de démonstration de 18 vidéos.
        using (ChoixVideos cv = new ChoixVideos(220, 231, 43, 6, false))
        {
            BoutonsConfig cat = Captures.CatalogueDemo(0, 0);
            cv.Charger(cat);
            // Au départ la liste contient tout le catalogue, et rien n'est modifié.
            T("vidéos : liste complète au départ, rien de modifié",
              cv.Liste().Length == 18 && !cv.Modifie);
            // placer v0 dans direct[0] depuis la liste
            cv.Deposer("D", 0, cat.Catalogue[0], "C", -1);
            T("vidéos : placée à droite → disparaît de la liste",
              cv.Direct()[0] == "v0" && Array.IndexOf(cv.Liste(), "v0") < 0
              && cv.Liste().Length == 17 && cv.Modifie);
            cv.Deposer("E", 3, cat.Catalogue[0], "D", 0);     // déplacer d'un bouton à l'autre
            T("vidéos : déplacement droite → droite",
              cv.Direct()[0] == null && cv.Etendu()[3] == "v0");
            cv.Deposer("D", 1, cat.Catalogue[1], "C", -1);             // v1 dans la direct[1]
            cv.Deposer("D", 1, cat.Catalogue[0], "E", 3);              // échanger avec l'étendue
            T("vidéos : échange entre emplacements",
              cv.Direct()[1] == "v0" && cv.Etendu()[3] == "v1");
            cv.Deposer("D", 1, cat.Catalogue[2], "C", -1);             // remplacer depuis la liste
            T("vidéos : remplacée depuis la liste → l'ancienne revient à gauche",
              cv.Direct()[1] == "v2" && Array.IndexOf(cv.Liste(), "v0") >= 0);
            cv.RetirerDe("E", 3);              // retirer → revient dans la liste
            T("vidéos : retirée → revient dans la liste",
              cv.Etendu()[3] == null && Array.IndexOf(cv.Liste(), "v1") >= 0 && cv.Liste().Length == 17);
        }
        // Taille de l'interface : valeurs bornées, libellés, application EN DIRECT
        // (un formulaire déjà ouvert se redimensionne comme s'il avait été rouvert).
        T("taille bornée 80–160 %", Fen.Borner(0.5f) == 0.8f && Fen.Borner(2f) == 1.6f && Fen.Borner(float.NaN) == 1f);
        T("libellés de taille", FenetreTaille.Libelle(1.2f) == "Grande (120 %)" && FenetreTaille.Libelle(1.33f) == "Personnalisée (133 %)");
        // Dpi.F is forced to 1 so the sizes do not depend on the test machine's display scaling,
        // and it is restored at the end. A form opened at 140 % is compared with one opened at 100
        // % and rescaled live through 160 %, 80 % and 140 %; they must match within 1 px in width
        // and 3 px in height.
        float d0 = Dpi.F; Dpi.F = 1f; Fen.Taille = 1f;
        Fen.Taille = 1.4f;
        Size grand;
        using (BoxForm f = new BoxForm()) { f.Demo = true; f.DemoRemplir("06 39 98 12 34", "zone", new[] { "Cataracte", "Glaucome" }); grand = f.ClientSize; }
        Fen.Taille = 1f;
        Size direct;
        using (BoxForm f = new BoxForm())
        {
            f.Demo = true; f.DemoRemplir("06 39 98 12 34", "zone", new[] { "Cataracte", "Glaucome" });
            f.AppliquerTaille(1.6f); f.AppliquerTaille(0.8f); f.AppliquerTaille(1.4f);
            direct = f.ClientSize;
        }
        T("taille en direct = fenêtre neuve (" + direct + " / " + grand + ")",
          Math.Abs(direct.Width - grand.Width) <= 1 && Math.Abs(direct.Height - grand.Height) <= 3);
        T("largeur proportionnelle (140 % = 521 px)", grand.Width == 521);
        Fen.Taille = 1f; Dpi.F = d0;
        // Valid rejects two-part versions, suffixes and strings with path characters;
        // AppVersion.Current must pass the same check.
        T("version invalide refusée", !Versions.Valid("1.0") && !Versions.Valid("1.0.0-beta") && !Versions.Valid("../1.0.0"));
        T("AppVersion valide", Versions.Valid(AppVersion.Current));
    }

    // ---------- Manifeste -----------------------------------------------------------
    static Manifest Signed(string ver, string url, string sha, long size)
    {
        // Builds a stable-channel manifest with a fixed minimum version and signs the UTF-8 bytes
        // of Canonical() with _rsa using SHA-256. The Base64 signature is set last, so any field
        // changed afterwards no longer matches it.
        Manifest m = new Manifest();
        m.Canal = "stable"; m.Version = ver; m.Url = url; m.Sha256 = sha; m.Taille = size; m.MinVersion = "1.0.0";
        m.Signature = Convert.ToBase64String(_rsa.SignData(Encoding.UTF8.GetBytes(m.Canonical()),
            CryptoConfig.MapNameToOID("SHA256")));
        return m;
    }
    static void TestManifest()
    {
        // 2048-bit test key that is not kept in the key container; its public half replaces the
        // embedded key so that manifests signed here verify.
        _rsa = new RSACryptoServiceProvider(2048);
        _rsa.PersistKeyInCsp = false;
        MiseAJour.PublicKeyOverride = _rsa.ToXmlString(false);
        string server = "https://serveur.example";
        string sha = new string('a', 64);
        Manifest m = Signed("1.2.0", server + "/docface/DocFace-1.2.0.exe", sha, 1000);
        T("signature valide acceptée", MiseAJour.VerifySignature(m));
        // Check returns null when the manifest should be installed, otherwise a status code:
        // a_jour when the offered version is not newer than the installed one, version_ecartee
        // when it is in the rolled-back list.
        T("manifeste correct : à installer", MiseAJour.Check(m, server, "1.0.0", null) == null);
        T("version égale : à jour", MiseAJour.Check(m, server, "1.2.0", null) == "a_jour");
        T("version plus ancienne : à jour", MiseAJour.Check(m, server, "1.3.0", null) == "a_jour");
        T("version écartée après retour arrière", MiseAJour.Check(m, server, "1.0.0", new List<string> { "1.2.0" }) == "version_ecartee");
        // version changée sans re-signer
        Manifest m2 = Signed("1.2.0", server + "/docface/DocFace-1.2.0.exe", sha, 1000);
        m2.Version = "9.9.9";
        T("version modifiée : signature refusée", MiseAJour.Check(m2, server, "1.0.0", null) == "signature_invalide");
        // empreinte changée
        Manifest m3 = Signed("1.2.0", server + "/docface/DocFace-1.2.0.exe", sha, 1000);
        m3.Sha256 = new string('b', 64);
        T("empreinte modifiée : signature refusée", MiseAJour.Check(m3, server, "1.0.0", null) == "signature_invalide");
        // URL hors serveur DocFace
        Manifest m4 = Signed("1.2.0", "https://evil.example/docface/x.exe", sha, 1000);
        T("URL hors serveur DocFace refusée", MiseAJour.Check(m4, server, "1.0.0", null) == "url_refusee");
        Manifest m6 = Signed("1.2.0", server + "/autre/x.exe", sha, 1000);
        T("URL hors /docface/ refusée", MiseAJour.Check(m6, server, "1.0.0", null) == "url_refusee");
        // URL relative (le client la résout sur le serveur qui sert le manifeste)
        Manifest mr = Signed("1.2.0", "/docface/DocFace-Setup-1.2.0.exe", sha, 1000);
        T("URL relative /docface/ acceptée (serveur du poste)", MiseAJour.Check(mr, server, "1.0.0", null) == null
          && MiseAJour.FullUrl(mr, server) == server + "/docface/DocFace-Setup-1.2.0.exe");
        Manifest mt = Signed("1.2.0", "/docface/../api/x", sha, 1000);
        T("URL avec .. refusée", MiseAJour.Check(mt, server, "1.0.0", null) == "url_refusee");
        // clé différente
        using (RSACryptoServiceProvider other = new RSACryptoServiceProvider(2048))
        {
            other.PersistKeyInCsp = false;
            Manifest m5 = Signed("1.2.0", server + "/docface/DocFace-1.2.0.exe", sha, 1000);
            m5.Signature = Convert.ToBase64String(other.SignData(Encoding.UTF8.GetBytes(m5.Canonical()),
                CryptoConfig.MapNameToOID("SHA256")));
            T("signé par une autre clé : refusé", MiseAJour.Check(m5, server, "1.0.0", null) == "signature_invalide");
        }
        // JSON aller-retour
        string json = "{\"canal\":\"stable\",\"version\":\"1.2.0\",\"url\":\"" + m.Url + "\",\"sha256\":\"" + sha
            + "\",\"taille\":1000,\"min_version\":\"1.0.0\",\"notes\":\"x\",\"signature\":\"" + m.Signature + "\"}";
        Manifest parsed = Manifest.Parse(json);
        T("JSON relu et signature valide", parsed != null && MiseAJour.VerifySignature(parsed) && parsed.Taille == 1000);
        T("JSON illisible refusé", MiseAJour.Check(null, server, "1.0.0", null) == "manifeste_illisible");
        // la clé embarquée fait bien 2048 bits
        MiseAJour.PublicKeyOverride = null;
        bool keyOk = false;
        bool noPrivate = true;   // la clé publique embarquée ne contient JAMAIS la clé privée
        try { using (RSACryptoServiceProvider k = new RSACryptoServiceProvider()) { k.PersistKeyInCsp = false; k.FromXmlString(MiseAJour.PublicKeyXml); keyOk = k.KeySize >= 2048; noPrivate = k.PublicOnly; } } catch { }
        T("clé publique embarquée (2048 bits, publique seulement)", keyOk && noPrivate);
        MiseAJour.PublicKeyOverride = _rsa.ToXmlString(false);
    }

    // ---------- Téléchargement interne + vérification ---------------------------------
    static void TestStage()
    {
        string root = Installation.Root();
        // version courante 1.0.0 : une mise à jour s'y prépare
        byte[] current = Encoding.ASCII.GetBytes("MZ-fake-docface-1.2.0-" + new string('x', 500));
        string sha = MiseAJour.Sha256Hex(current);
        Installation.WriteState("current.txt", "1.0.0");
        Manifest m = Signed("1.2.0", "https://s/docface/x.exe", sha, current.Length);
        // Stage checks the length first (10 bytes instead of the signed length), then the hash;
        // flipping one bit of byte 5 keeps the length but changes the hash. After either refusal
        // pending.txt must stay empty.
        T("taille différente refusée", MiseAJour.Stage(m, new byte[10]) == "taille_differente");
        byte[] altered = (byte[])current.Clone(); altered[5] ^= 1;
        T("contenu modifié refusé (SHA-256)", MiseAJour.Stage(m, altered) == "sha_different");
        T("rien de préparé après refus", Installation.ReadState("pending.txt") == null);
        // An unused app-0.9.0 folder is created before the successful Stage, which is expected to
        // remove it while writing pending.txt and the sha256.txt that VerifyStaged checks.
        Directory.CreateDirectory(Path.Combine(root, "app-0.9.0"));   // ancienne version inutile
        T("version correcte préparée", MiseAJour.Stage(m, current) == null);
        T("pending.txt = 1.2.0", Installation.ReadState("pending.txt") == "1.2.0");
        T("sha256.txt écrit et vérifié", Launcher.VerifyStaged("1.2.0"));
        T("ancienne version inutile nettoyée", !Directory.Exists(Path.Combine(root, "app-0.9.0")));
        // Clears pending.txt and the staged folder so that TestLauncher starts from a known state.
        Installation.WriteState("pending.txt", null);
        try { Directory.Delete(Installation.AppDir("1.2.0"), true); } catch { }
    }

    // ---------- Lanceur : courante / pending / rollback ------------------------------
    static void FakeVersion(string v, bool healthy)
    {
        // Creates app-<v> with a dummy executable and a sha256.txt holding its hash, as the
        // launcher's integrity check expects; healthy.txt is written only for versions that should
        // count as confirmed.
        string d = Installation.AppDir(v);
        Directory.CreateDirectory(d);
        string exe = Path.Combine(d, "DocFace.exe");
        File.WriteAllText(exe, "fake " + v);
        File.WriteAllText(Path.Combine(d, "sha256.txt"), Installation.Sha256File(exe));
        if (healthy) File.WriteAllText(Path.Combine(d, "healthy.txt"), "x");
    }
    static void Reset()
    {
        // Removes every app-* folder and clears the four state files. Passing null to WriteState
        // is how the tests clear a state file, after which ReadState returns null.
        string root = Installation.Root();
        foreach (string d in Directory.GetDirectories(root, "app-*")) Directory.Delete(d, true);
        foreach (string f in new[] { "current.txt", "previous.txt", "pending.txt", "bad.txt" })
            Installation.WriteState(f, null);
    }
    static void TestLauncher()
    {
        StringBuilder log = new StringBuilder();
        Reset();
        // Decide returns the path of the executable to start and updates the state files as a side
        // effect, so each call below moves the scenario forward.
        FakeVersion("1.0.0", true);
        Installation.WriteState("current.txt", "1.0.0");
        string exe = Launcher.Decide(log);
        T("lance la version courante", exe != null && exe.EndsWith(Path.Combine("app-1.0.0", "DocFace.exe")));
        // mise à jour en attente
        FakeVersion("1.1.0", false);
        Installation.WriteState("pending.txt", "1.1.0");
        exe = Launcher.Decide(log);
        T("mise à jour appliquée au démarrage", exe.Contains("app-1.1.0") && Installation.ReadState("current.txt") == "1.1.0");
        T("version précédente retenue", Installation.ReadState("previous.txt") == "1.0.0");
        T("pending.txt consommé", Installation.ReadState("pending.txt") == null);
        // la nouvelle version ne confirme jamais : 3 démarrages ratés → retour arrière
        Launcher.Decide(log); Launcher.Decide(log);
        exe = Launcher.Decide(log);
        T("retour arrière automatique après " + 3 + " échecs",
          exe.Contains("app-1.0.0") && Installation.ReadState("current.txt") == "1.0.0");
        T("version défaillante écartée", Launcher.Bad().Contains("1.1.0"));
        // version corrompue dans pending : jamais lancée
        FakeVersion("1.2.0", false);
        File.WriteAllText(Path.Combine(Installation.AppDir("1.2.0"), "DocFace.exe"), "altéré");
        Installation.WriteState("pending.txt", "1.2.0");
        exe = Launcher.Decide(log);
        T("version altérée refusée", exe.Contains("app-1.0.0") && Installation.ReadState("pending.txt") == null);
        // current.txt absent : la plus récente valide est retenue
        Reset();
        // current.txt names 1.4.0, which has no folder, so Decide must fall back to the highest
        // version with a valid folder, here 1.3.0 rather than 1.0.0.
        FakeVersion("1.0.0", true);
        FakeVersion("1.3.0", true);
        Installation.WriteState("current.txt", "1.4.0");
        exe = Launcher.Decide(log);
        T("version courante absente : plus récente valide", exe != null && exe.Contains("app-1.3.0"));
        // version saine : aucun effet
        Reset();
        // Six starts of a version that has healthy.txt must change nothing and leave Bad() empty.
        FakeVersion("1.0.0", true);
        Installation.WriteState("current.txt", "1.0.0");
        for (int i = 0; i < 6; i++) Launcher.Decide(log);
        T("version saine : pas de retour arrière", Installation.ReadState("current.txt") == "1.0.0" && Launcher.Bad().Count == 0);
        Reset();
    }

    // ---------- Installation par utilisateur ----------------------------------------
    static void TestInstall()
    {
        // A small text file under a random name is passed to Install as the installer; the checks
        // expect it copied into app-<current version> and as the launcher at the root, with
        // current.txt, the OCR script, the data folder and the recorded hash in place.
        string src = Path.Combine(Path.GetTempPath(), "DocFace-Setup-test-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".exe");
        File.WriteAllText(src, "fake installer");
        try
        {
            Installation.Install(src, false);
            string root = Installation.Root();
            T("programme copié dans app-1.0.6", File.Exists(Path.Combine(Installation.AppDir(AppVersion.Current), "DocFace.exe")));
            T("lanceur copié", File.Exists(Path.Combine(root, "DocFace.exe")));
            T("current.txt = version installée", Installation.ReadState("current.txt") == AppVersion.Current);
            T("script OCR extrait", File.Exists(Path.Combine(Installation.AppDir(AppVersion.Current), "ocr_stdin.ps1")));
            T("dossier de données créé", Directory.Exists(Installation.DataDir()));
            T("empreinte enregistrée", Launcher.VerifyStaged(AppVersion.Current));
            // réinstallation depuis un thread STA : les données restent, la progression
            // atteint 100 %.
            string reglage = Path.Combine(Installation.DataDir(), "reglage-test.txt");
            File.WriteAllText(reglage, "x");
            int dernier = -1; Exception err = null;
            Thread t = new Thread(() => { try { Installation.Install(src, false, v => dernier = v); } catch (Exception e) { err = e; } });
            t.SetApartmentState(ApartmentState.STA); t.Start(); t.Join();
            T("réinstallation directe : sans erreur, progression 100 %", err == null && dernier == 100);
            T("réinstallation directe : réglages conservés", File.Exists(reglage) && Installation.ReadState("current.txt") == AppVersion.Current);
        }
        finally
        {
            // Removes the source file and resets state whatever happened, so the later groups
            // start with no app folders or state files.
            try { File.Delete(src); } catch { }
            Reset();
        }
    }

    // ---------- Configuration du poste : identité logiciel + médecins ---------------
    static void TestPosteConfig()
    {
        // Save and Load round trip of the station settings; the saved file must contain neither
        // "token=" nor "Bearer", so the station token is not written there.
        PosteConfig c = new PosteConfig();
        c.LogicielId = "oplus"; c.LogicielNom = ""; c.LogicielProc = "cl";
        c.LogicielCls = "gdkWindowToplevel";
        c.PosteId = "p1"; c.Coin = "bg";
        c.AssistantTermine = true;
        MedecinPoste m = new MedecinPoste();
        m.Id = "aaaa1111-2222"; m.Nom = "Durand"; m.Prenom = "Jérôme"; m.Login = "re";
        c.Medecins.Add(m);
        c.Save();
        PosteConfig back = PosteConfig.Load();
        T("configuration relue", back != null && back.PosteId == "p1" && back.Coin == "bg"
          && back.AssistantTermine && back.Medecins.Count == 1 && back.Medecins[0].Prenom == "Jérôme");
        // sécurité : le jeton de poste n'est jamais écrit dans le fichier
        string txt = File.ReadAllText(PosteConfig.FilePath());
        T("aucun jeton dans poste.xml", txt.ToLowerInvariant().IndexOf("token=") < 0 && txt.IndexOf("Bearer") < 0);
        // médecin sans identifiant : la clé est dérivée de l'id, reconnu par son id seul
        PosteConfig c2 = new PosteConfig();
        MedecinPoste m2 = new MedecinPoste();
        m2.Id = "0f3e9a77-bbbb";
        c2.Medecins.Add(m2);
        T("médecin seul sans identifiant : clé dérivée de l'id", m2.Key == "m0f3e9a77");
        T("médecin seul : reconnu quel que soit le titre", c2.KeyFromTitle("Logiciel - n'importe quoi") == "m0f3e9a77");
        // Profil interne (processus cl) : modèle de titre et zone par défaut.
        PosteConfig cab = new PosteConfig();
        MedecinPoste m1 = new MedecinPoste(); m1.Id = "1"; m1.Login = "dl"; cab.Medecins.Add(m1);
        MedecinPoste m2c = new MedecinPoste(); m2c.Id = "2"; m2c.Login = "re"; cab.Medecins.Add(m2c);
        // Applying a config whose process is cl switches Logiciel to the internal profile, which
        // supplies a login pattern. Titles like "Dossier [dl_-] X" then resolve to the matching
        // doctor, and a title without a login gives an empty string.
        Logiciel.Apply(new PosteConfig { LogicielProc = "cl" });
        T("profil interne : modèle de titre appliqué", Logiciel.MotifLogin.Length > 0 && Logiciel.BandeauParDefaut && Logiciel.ProfilInterne);
        T("cabinet : médecin reconnu par son identifiant", cab.KeyFromTitle("Dossier [dl_-] X") == "dl");
        T("cabinet : autre médecin", cab.KeyFromTitle("Dossier re_- X") == "re");
        T("cabinet : identifiant absent → aucun médecin", cab.KeyFromTitle("Accueil") == "");
        // LoginInTitle needs whole-word matches: "dl" must not be found inside "mdlx" or "handle".
        T("identifiant non confondu dans un mot (mdl)", !PosteConfig.LoginInTitle("Logiciel mdlx", "dl") && !PosteConfig.LoginInTitle("handle", "dl"));
        T("suggestion d'identifiant (modèle du profil)", PosteConfig.SuggestLogin("Logiciel 5.2 - dl_- Cabinet") == "dl");
        T("pas de suggestion sans motif dans le titre", PosteConfig.SuggestLogin("Logiciel") == "");
        // Logiciel sans profil : aucune suggestion
        PosteConfig mc = new PosteConfig(); mc.LogicielProc = "MedLogiciel"; mc.LogicielNom = "Med";
        Logiciel.Apply(mc);
        T("logiciel sans profil : pas de modèle ni de zone par défaut",
          Logiciel.MotifLogin == "" && !Logiciel.BandeauParDefaut && !Logiciel.ProfilInterne);
        T("logiciel sans profil : pas de suggestion", PosteConfig.SuggestLogin("MedLogiciel – Dr X (jdupont)") == "");
        PosteConfig near = new PosteConfig();
        MedecinPoste ma = new MedecinPoste(); ma.Id = "j"; ma.Login = "jdupont"; near.Medecins.Add(ma);
        MedecinPoste mb = new MedecinPoste(); mb.Id = "k"; mb.Login = "kmartin"; near.Medecins.Add(mb);
        T("logiciel sans profil : identifiant reconnu comme mot du titre",
          near.KeyFromTitle("MedLogiciel – Utilisateur : kmartin") == "kmartin");
        // un modèle configuré prend le relais de la suggestion
        mc.MotifLogin = "Utilisateur\\s*:\\s*(?<login>[a-z0-9._-]+)";
        Logiciel.Apply(mc);
        T("modèle configuré : identifiant extrait", PosteConfig.SuggestLogin("MedLogiciel – Utilisateur : kmartin – Dossier") == "kmartin");
        T("modèle configuré : reconnaissance par extraction", near.KeyFromTitle("MedLogiciel – Utilisateur : jdupont") == "jdupont");
        T("modèle invalide refusé", !ProfilsLogiciel.MotifValide("(abc") && !ProfilsLogiciel.MotifValide("sans groupe")
          && ProfilsLogiciel.MotifValide("(?<login>\\w+)") && ProfilsLogiciel.MotifValide(""));
        mc.Save();
        PosteConfig backm = PosteConfig.Load();
        T("modèle conservé dans poste.xml", backm != null && backm.MotifLogin == mc.MotifLogin);
        // Applies the first config again so that the later checks use the internal profile.
        Logiciel.Apply(c);
        T("serveur non HTTPS refusé", !PosteConfig.IsHttps("http://x") && PosteConfig.IsHttps("https://serveur.example"));
        // la configuration du poste gouverne l'identifiant lu par Reader
        PosteConfig.Current = cab;
        Logiciel.Apply(c);
        T("Reader : identifiant via la config du poste", Reader.LoginFromTitle("Dossier re_- X") == "re" && Reader.TitleHasLogin("Dossier re_- X"));
        PosteConfig.Current = null;
        T("Reader historique (sans config) inchangé", Reader.LoginFromTitle("Dossier nm_- X") == "nm");
    }

    // ---------- Position de la fenêtre : aimantation, ramenée dans l'écran, mémoire ---
    static void TestFenetre()
    {
        // Worked numbers for a 1920x1040 work area and a 286x160 window: the rightmost X is
        // 1920-286 = 1634, so X 1620 snaps to 1634 and Y 10 snaps to 0, while a window far from
        // the edges keeps its position. A window at 2500,-50 is clamped to 1634,0.
        Rectangle wa = new Rectangle(0, 0, 1920, 1040);
        // collée au bord : les côtés trop proches s'aimantent, les autres restent libres
        T("aimantation bord droit", FenetrePosition.SnapAndClamp(wa, new Rectangle(1620, 300, 286, 160)).X == 1634);
        T("aimantation bord haut", FenetrePosition.SnapAndClamp(wa, new Rectangle(500, 10, 286, 160)).Y == 0);
        T("pas d'aimantation loin des bords", FenetrePosition.SnapAndClamp(wa, new Rectangle(500, 300, 286, 160)) == new Point(500, 300));
        // hors champ : ramenée entièrement dans l'écran
        T("ramenée dans l'écran si hors champ", FenetrePosition.SnapAndClamp(wa, new Rectangle(2500, -50, 286, 160)) == new Point(1634, 0));
        // coins proposés
        T("coin haut droit", FenetrePosition.Corner("hd", wa, new Size(286, 160), 8, 40) == new Point(1626, 40));
        T("coin bas gauche", FenetrePosition.Corner("bg", wa, new Size(286, 160), 8, 40) == new Point(8, 872));
        // mémoire par écran
        Rectangle principal = new Rectangle(0, 0, 1920, 1040);
        Rectangle droite = new Rectangle(1920, 0, 2560, 1400);
        Size taille = new Size(372, 300);
        // 1) position choisie reprise telle quelle sur le même écran
        T("position choisie : même écran retrouvé", FenetrePosition.Restaurer(new Rectangle[] { principal, droite },
          new string[] { "A", "B" }, "B", 100, 50, 2020, 50, taille) == new Point(2020, 50));
        // 2) même écran mais placé ailleurs : position relative conservée
        T("position choisie : écran déplacé, position relative gardée", FenetrePosition.Restaurer(
          new Rectangle[] { new Rectangle(-2560, 0, 2560, 1400), principal }, new string[] { "B", "A" },
          "B", 100, 50, 2020, 50, taille) == new Point(-2460, 50));
        // 3) écran retiré (portable seul) : ramenée sur l'écran restant, jamais hors champ
        T("écran retiré : ramenée sur l'écran restant", FenetrePosition.Restaurer(new Rectangle[] { principal },
          new string[] { "A" }, "B", 2000, 900, 3920, 900, taille) == new Point(1548, 740));
        T("écran retiré : jamais hors champ", FenetrePosition.Restaurer(new Rectangle[] { principal },
          new string[] { "A" }, "Z", 0, 0, -5000, -5000, taille) == new Point(0, 0));
        // 4) même écran mais résolution réduite : ramenée dans son champ
        T("même écran mais plus petit : ramenée dedans", FenetrePosition.Restaurer(new Rectangle[] { new Rectangle(0, 0, 1280, 680) },
          new string[] { "A" }, "A", 1500, 700, 1500, 700, taille) == new Point(908, 380));
        // reconnaissance du médecin dans le titre du poste
        List<MedecinPoste> liste = new List<MedecinPoste>();
        MedecinPoste ma = new MedecinPoste(); ma.Id = "1"; ma.Prenom = "Jérôme"; ma.Nom = "Durand"; ma.Login = "re";
        liste.Add(ma);
        MedecinPoste mb = new MedecinPoste(); mb.Id = "2"; mb.Prenom = "Claire"; mb.Nom = "Lemoine"; mb.Login = "al";
        liste.Add(mb);
        T("zone médecin : nom reconnu", MedecinZone.Trouver("Utilisateur : Dr DURAND Jerome", liste) == ma.Key);
        T("zone médecin : identifiant reconnu", MedecinZone.Trouver("Session al - Cabinet", liste) == mb.Key);
        T("zone médecin : rien de sûr = vide", MedecinZone.Trouver("Cabinet des Tilleuls", liste) == ""
          && MedecinZone.Trouver("", liste) == "");
        T("zone médecin : deux médecins lus = vide (jamais deviner)", MedecinZone.Trouver("Durand / Lemoine", liste) == "");
        // un identifiant court n'est pas reconnu à l'intérieur d'un mot
        T("zone médecin : identifiant court pas pris dans un mot", MedecinZone.Trouver("Realisation", liste) == "");
        // une zone étroite acceptée au tracé (16 px et plus) est relue
        IdentiteConfig zm = new IdentiteConfig(); zm.Zone = new Rectangle(10, 10, 18, 12); zm.WinW = 800; zm.WinH = 600;
        MedecinZone.Save(zm);
        T("zone médecin étroite (18 px) relue", MedecinZone.Load() != null);
        MedecinZone.Delete();
        // un identifiant changé dans « Ce poste » est pris en compte, même écran
        using (Form zf = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 100, 500, 80), BackColor = Color.White })
        {
            zf.Controls.Add(new Label { Text = "Dr DURAND Jerome", Font = new Font("DejaVu Sans", 20f), AutoSize = true, Location = new Point(10, 20) });
            zf.Show(); Application.DoEvents(); Thread.Sleep(300);
            PosteConfig pz = new PosteConfig(); pz.Medecins.Add(ma); PosteConfig.Current = pz;
            IdentiteConfig zc = new IdentiteConfig(); zc.Zone = new Rectangle(0, 0, 500, 80); zc.WinW = 500; zc.WinH = 80; zc.Capture = "screen";
            MedecinZone.Save(zc);
            MainWin mw = new MainWin(); mw.Rect = zf.Bounds;
            string avant = MedecinZone.Lire(mw);
            ma.Login = "rex";
            T("zone médecin : identifiant changé pris en compte", avant == "re" && MedecinZone.Lire(mw) == "rex");
            ma.Login = "re"; MedecinZone.Delete(); PosteConfig.Current = null;
        }
        // Identité visuelle : initiales des médecins, icônes d'onglet par titre
        T("initiales : civilité ignorée", Style2.Initiales("M. EXEMPLE Jean") == "JE" && Style2.Initiales("Mme MARTIN Sophie") == "SM");
        T("icône par titre", Icones.Pour("Injection intravitréenne") == Icones.Type.Seringue
          && Icones.Pour("Glaucome") == Icones.Type.Goutte && Icones.Pour("Cataracte") == Icones.Type.Oeil
          && Icones.Pour("Bilan") == Icones.Type.Lecture);
        // mémorisation/effacement (persistance réelle pour l'écran principal)
        Screen primary = null;
        try { primary = Screen.PrimaryScreen; } catch { }
        if (primary != null)
        {
            FenetrePosition.Remember(primary, new Point(123, 45));
            Point got;
            T("position mémorisée pour l'écran", FenetrePosition.TryGet(primary, out got) && got == new Point(123, 45));
            FenetrePosition.ResetAll();
            T("position réinitialisée", !FenetrePosition.TryGet(primary, out got));
        }
    }

    // ---------- Contrôles de saisie de l'installateur -------------------------------
    static void TestTextes()
    {
        // Input rules: a six-digit code may contain spaces; a login may be empty but must not
        // contain spaces or start with a dash, and a 40-character login is refused. Error codes
        // map to French messages, including the count of attempts left.
        T("e-mail valide", Textes.EmailValide("dr.x@cabinet.example"));
        T("e-mail invalide", !Textes.EmailValide("dr.x@") && !Textes.EmailValide("abc") && !Textes.EmailValide(""));
        T("code 6 chiffres (espaces tolérés)", Textes.CodeValide("123 456") && !Textes.CodeValide("12345") && !Textes.CodeValide("abcdef"));
        T("identifiant valide / vide accepté", Textes.LoginValide("dl") && Textes.LoginValide("") && Textes.LoginValide("dr.martin-2"));
        T("identifiant invalide", !Textes.LoginValide("a b") && !Textes.LoginValide("-x") && !Textes.LoginValide(new string('a', 40)));
        T("message compte introuvable", Textes.Erreur(new ApiResult { Error = "compte_introuvable" }).Contains("Aucun compte"));
        T("message code incorrect + essais restants", Textes.Erreur(new ApiResult { Error = "code_incorrect", Restant = 3 }).Contains("3 essais"));
        T("abonnement essai OK", Textes.AbonnementOk("essai") && Textes.AbonnementOk("actif") && !Textes.AbonnementOk("inactif"));
    }

    // ---------- Redémarrage silencieux : seulement hors consultation, après inactivité --
    static void TestIdle()
    {
        // IdleRestartAllowed receives the local time, the last sending time and now. At 12:30,
        // with the last send 31 minutes ago, a restart is allowed, but not with one 5 minutes ago.
        // At 10:00 it is refused even with no send ever (MinValue), and at 20:00 it is allowed.
        DateTime now = DateTime.UtcNow;
        T("midi + 30 min sans envoi : redémarrage", BoxForm.IdleRestartAllowed(new DateTime(2026, 11, 18, 12, 30, 0), now.AddMinutes(-31), now));
        T("midi mais envoi récent : attendre", !BoxForm.IdleRestartAllowed(new DateTime(2026, 11, 18, 12, 30, 0), now.AddMinutes(-5), now));
        T("consultation (10h) : attendre", !BoxForm.IdleRestartAllowed(new DateTime(2026, 11, 18, 10, 0, 0), DateTime.MinValue, now));
        T("soir (20h) : redémarrage", BoxForm.IdleRestartAllowed(new DateTime(2026, 11, 18, 20, 0, 0), DateTime.MinValue, now));
    }

    // ---------- Serveur simulé : client + mise à jour de bout en bout -----------------
    static void TestMockServer()
    {
        // Random port from 18000 to 18999 on the loopback address; if HttpListener cannot start,
        // the group prints a note and returns without counting a failure.
        int port = 18000 + new Random().Next(1000);
        HttpListener hl = new HttpListener();
        hl.Prefixes.Add("http://127.0.0.1:" + port + "/");
        try { hl.Start(); }
        catch (Exception e) { Console.WriteLine("  (serveur simulé indisponible : " + e.GetType().Name + ")"); return; }
        // Background thread that serves one request at a time until Stop makes GetContext throw;
        // it routes by path and returns fixed JSON, with status codes chosen from markers in the
        // request body.
        Thread srv = new Thread(() =>
        {
            while (hl.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = hl.GetContext(); } catch { break; }
                string path = ctx.Request.Url.AbsolutePath;
                string body;
                using (StreamReader r = new StreamReader(ctx.Request.InputStream)) body = r.ReadToEnd();
                int code = 200; string res;
                // Only the exact Bearer token later sent by SyncMedecins is authorised; any other
                // value gets 401 on the doctors list.
                bool auth = (ctx.Request.Headers["Authorization"] ?? "") == "Bearer jeton-de-test-0123456789";
                if (path == "/api/installation/code")
                {
                    // An address containing "inconnu@" gets 404 compte_introuvable; the code
                    // 000000 gets 400 code_incorrect with 4 attempts left; any other code creates
                    // the station (201).
                    if (body.Contains("inconnu@")) { code = 404; res = "{\"ok\":false,\"error\":\"compte_introuvable\"}"; }
                    else res = "{\"ok\":true,\"envoye\":true,\"email_masque\":\"d***@example.test\",\"expire_minutes\":15}";
                }
                else if (path == "/api/installation/poste")
                {
                    if (body.Contains("\"000000\"")) { code = 400; res = "{\"ok\":false,\"error\":\"code_incorrect\",\"restant\":4}"; }
                    else { code = 201; res = "{\"ok\":true,\"poste\":{\"id\":\"p-1\",\"nom\":\"BOX1\",\"token\":\"jeton-de-test-0123456789\"},"
                        + "\"medecin\":{\"id\":\"m-1\",\"nom_prononce\":\"Test\",\"prenom\":\"Alice\",\"login\":\"at\"},"
                        + "\"abonnement\":{\"ok\":true,\"statut\":\"essai\"}}"; }
                }
                else if (path == "/api/poste/medecins" && ctx.Request.HttpMethod == "GET")
                {
                    if (!auth) { code = 401; res = "{\"ok\":false,\"error\":\"non_autorise\"}"; }
                    else res = "{\"ok\":true,\"medecins\":[{\"id\":\"m-1\",\"nom_prononce\":\"Test\",\"prenom\":\"Alice\",\"login\":\"at\",\"abonnement\":{\"statut\":\"essai\"}},"
                        + "{\"id\":\"m-2\",\"nom_prononce\":\"Autre\",\"prenom\":\"Bob\",\"login\":\"bo\",\"abonnement\":{\"statut\":\"actif\"}}]}";
                }
                else if (path == "/docface/stable.json") res = _manifestJson;
                else if (path == "/docface/DocFace-Setup-9.9.9.exe")
                {
                    // The installer is written as raw bytes and the loop moves on, skipping the
                    // JSON response code below.
                    ctx.Response.StatusCode = 200; ctx.Response.OutputStream.Write(_fakeExe, 0, _fakeExe.Length); ctx.Response.Close(); continue;
                }
                else { code = 404; res = "{\"ok\":false,\"error\":\"introuvable\"}"; }
                byte[] bytes = Encoding.UTF8.GetBytes(res);
                ctx.Response.StatusCode = code; ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length); ctx.Response.Close();
            }
        });
        srv.IsBackground = true; srv.Start();
        // Points InstallApi at the simulated server; the finally block clears the override and
        // stops the listener.
        InstallApi.ServerOverride = "http://127.0.0.1:" + port;
        try
        {
            ApiResult r1 = InstallApi.DemanderCode("inconnu@example.test", "installation");
            T("compte inexistant → message clair", !r1.Ok && r1.Error == "compte_introuvable" && r1.Http == 404);
            ApiResult r2 = InstallApi.DemanderCode("dr@example.test", "installation");
            T("code demandé → e-mail masqué", r2.Ok && r2.Str("email_masque") == "d***@example.test");
            // CreerPoste with 000000 must report the attempts left; with another code the response
            // must carry a token longer than 16 characters, the first doctor and the "essai"
            // subscription status.
            ApiResult r3 = InstallApi.CreerPoste("dr@example.test", "000000", "at");
            T("mauvais code → essais restants", !r3.Ok && r3.Error == "code_incorrect" && r3.Restant == 4);
            ApiResult r4 = InstallApi.CreerPoste("dr@example.test", "123456", "at");
            MedecinPoste first = InstallApi.MedecinFrom(r4, "medecin");
            T("poste créé → jeton + médecin", r4.Ok && r4.Str("poste", "token").Length > 16 && first != null && first.Login == "at" && r4.Str("abonnement", "statut") == "essai");
            // synchronisation des médecins du poste
            PosteConfig pc = new PosteConfig();
            string msg;
            T("liste des médecins synchronisée", InstallApi.SyncMedecins("jeton-de-test-0123456789", pc, out msg) && pc.Medecins.Count == 2 && pc.Medecins[1].Abonnement == "actif");
            T("jeton refusé → 401", !InstallApi.SyncMedecins("faux", pc, out msg));
            // mise à jour : téléchargement, vérification, application au démarrage suivant
            Reset();
            FakeVersion(AppVersion.Current, true);
            Directory.CreateDirectory(Installation.Root());
            Installation.WriteState("current.txt", AppVersion.Current);
            string server = "http://127.0.0.1:" + port;
            _fakeExe = Encoding.ASCII.GetBytes("MZ fake DocFace 9.9.9 " + new string('z', 3000));
            Manifest m = Signed("9.9.9", "/docface/DocFace-Setup-9.9.9.exe", MiseAJour.Sha256Hex(_fakeExe), _fakeExe.Length);
            _manifestJson = "{\"canal\":\"stable\",\"version\":\"9.9.9\",\"url\":\"" + m.Url + "\",\"sha256\":\"" + m.Sha256
                + "\",\"taille\":" + m.Taille + ",\"min_version\":\"1.0.0\",\"signature\":\"" + m.Signature + "\"}";
            string st = MiseAJour.CheckOnce(server);
            T("mise à jour téléchargée et vérifiée", st == "prete" && Installation.ReadState("pending.txt") == "9.9.9");
            StringBuilder log = new StringBuilder();
            string exe = Launcher.Decide(log);
            T("appliquée au démarrage suivant", exe != null && exe.Contains("app-9.9.9") && Installation.ReadState("previous.txt") == AppVersion.Current);

            // refus : fichier modifié pendant le téléchargement
            Reset();
            FakeVersion(AppVersion.Current, true);
            Directory.CreateDirectory(Installation.Root());
            Installation.WriteState("current.txt", AppVersion.Current);
            MiseAJour.VersionPrete = null;
            _fakeExe[10] ^= 1;            // le fichier servi ne correspond plus au manifeste signé
            st = MiseAJour.CheckOnce(server);
            T("fichier altéré pendant le téléchargement : refusé", st == "sha_different" && Installation.ReadState("pending.txt") == null);
            // refus : manifeste modifié après signature
            _manifestJson = _manifestJson.Replace("9.9.9", "9.9.8");
            st = MiseAJour.CheckOnce(server);
            T("manifeste modifié : refusé", st == "signature_invalide");
            Reset();
        }
        finally { InstallApi.ServerOverride = null; hl.Stop(); }
    }

    // ---------- Bout en bout avec le vrai serveur local -------------------------------
    static void TestE2E(string server, string email)
    {
        // Runs against the server given by --server. The checks expect it to return the issued
        // code as code_test and to know the account given by --email; the group ends by removing
        // the doctor it worked with.
        InstallApi.ServerOverride = server;
        try
        {
            ApiResult nf = InstallApi.DemanderCode("personne-" + Guid.NewGuid().ToString("N").Substring(0, 6) + "@example.test", "installation");
            T("E2E compte inexistant → compte_introuvable", !nf.Ok && nf.Error == "compte_introuvable");
            // compte SANS cabinet : accepté, un cabinet personnel est créé à la première installation
            ApiResult np = InstallApi.DemanderCode("dr.seul@example.test", "installation");
            T("E2E compte sans cabinet → accepté (cabinet personnel créé)", np.Ok && np.Str("code_test").Length == 6);
            ApiResult dc = InstallApi.DemanderCode(email, "installation");
            string code = dc.Str("code_test");
            T("E2E code émis (renvoyé seulement en mode test)", dc.Ok && code.Length == 6);
            // The wrong code is 000000, or 111111 when the real code happens to be 000000, so the
            // refusal cannot come from a lucky match.
            ApiResult bad = InstallApi.CreerPoste(email, code == "000000" ? "111111" : "000000", "");
            T("E2E mauvais code refusé", !bad.Ok && bad.Error == "code_incorrect" && bad.Restant == 4);
            ApiResult ok = InstallApi.CreerPoste(email, code, "tt");
            string token = ok.Str("poste", "token");
            T("E2E poste créé", ok.Ok && token.Length > 16);
            // le code ne peut pas servir deux fois
            ApiResult again = InstallApi.CreerPoste(email, code, "tt");
            T("E2E code à usage unique", !again.Ok);
            PosteConfig pc = new PosteConfig();
            string msg;
            T("E2E médecins du poste", InstallApi.SyncMedecins(token, pc, out msg) && pc.Medecins.Count == 1 && pc.Medecins[0].Login == "tt");
            // After the login is changed to "tu" on the server, the local copy is updated by hand
            // so that the later calls use the new login.
            T("E2E changement d'identifiant", InstallApi.ChangerLogin(token, pc.Medecins[0].Id, "tu").Ok);
            PosteConfig poste = new PosteConfig();
            poste.Server = server.StartsWith("https") ? server : "https://serveur.example";
            PosteConfig.Current = pc;
            pc.Medecins[0].Login = "tu";
            // Fetches the buttons by doctor id with a raw GET; only the HTTP status is checked.
            string url = server.TrimEnd('/') + "/api/poste/boutons?medecin=" + Uri.EscapeDataString(pc.Medecins[0].Id);
            int http; string json, failure;
            BrateLorClient.Request("GET", url, token, null, out http, out json, out failure);
            T("E2E boutons par id médecin (HTTP 200)", http == 200);
            pc.Server = server;
            // Takes the first available catalogue video and tries to send it to a normalised
            // mobile number; with no available video env stays null and the check fails. The
            // expected answer is 402 abonnement_inactif.
            VideoInfo v = BrateLorClient.GetBoutons(token, "tu").Catalogue.Find(x => x.Disponible);
            ApiResult env = v == null ? null : BrateLorClient.Envoyer(token, "tu", v.Slug, PhoneFr.NormalizeMobile("06 39 98 12 34"));
            T("E2E envoi d'une vidéo disponible → abonnement_inactif (HTTP 402)", env != null && env.Http == 402 && env.Error == "abonnement_inactif");
            // Calls the private OnSave handler through reflection on a settings form built with an
            // empty BoutonsConfig; afterwards the server's first direct button must still be set,
            // showing that saving without a received list erased nothing.
            using (SettingsForm sf = new SettingsForm("tu", token, new BoutonsConfig()))   // liste non reçue
                typeof(SettingsForm).GetMethod("OnSave", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(sf, new object[] { null, EventArgs.Empty });
            T("E2E affichage : liste non reçue, Enregistrer n'efface rien", BrateLorClient.GetBoutons(token, "tu").Direct[0] != null);
            PosteConfig.Current = null;
            // Reads the subscription state by doctor id; Retirer then removes the doctor from the
            // station.
            ApiResult st = InstallApi.Call("GET", "poste/abonnement?medecin=" + Uri.EscapeDataString(pc.Medecins[0].Id), token, null);
            T("E2E état d'abonnement lisible", st.Ok && st.Str("abonnement", "statut").Length > 0);
            ApiResult del = InstallApi.Retirer(token, pc.Medecins[0].Id);
            T("E2E retrait du médecin", del.Ok);
        }
        finally { InstallApi.ServerOverride = null; }
    }

    // état du serveur simulé pour les tests de mise à jour
    static volatile string _manifestJson = "{}";
    /// <summary>
    /// Shared with the simulated server thread: _fakeExe is the installer body it serves and
    /// _manifestJson the manifest body, which starts as an empty object; the test thread sets both
    /// before each update run.
    /// </summary>
    static byte[] _fakeExe = new byte[0];
}
