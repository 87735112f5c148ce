/*
 * Holds the workstation's settings and its list of doctors, read from and written to poste.xml in
 * a config folder under the user's local application data. Load returns null when the file is
 * absent or unreadable. It takes a default for each missing attribute, replaces a server that
 * fails IsHttps with the default, and drops doctors without an id. Save writes a temporary file
 * and then swaps it in. The title helpers link a window title to a doctor by extracting a login
 * with Logiciel.MotifLogin or by searching for each doctor's login as a whole word. Paths creates
 * its folders every time it is called.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

/// <summary>Un médecin du poste : sa clé, son identité, son état d'abonnement.</summary>
sealed class MedecinPoste
{
    public string Id = string.Empty;
    public string Nom = string.Empty;
    public string Prenom = string.Empty;
    public string Specialite = string.Empty;
    public string Login = string.Empty;
    public string Abonnement = string.Empty;

    /// <summary>Clé stable : le login, sinon l'identifiant abrégé.</summary>
    public string Key
    {
        get
        {
            // Login "JDupont" gives "jdupont". With no login, an Id of "A1-b2c3d4e5f6" is
            // lowercased and stripped to "a1b2c3d4e5f6", cut to 8 characters and prefixed:
            // "ma1b2c3d4". An empty Id gives "m".
            if (!string.IsNullOrEmpty(Login)) return Login.ToLowerInvariant();
            string id = System.Text.RegularExpressions.Regex
                .Replace((Id ?? string.Empty).ToLowerInvariant(), @"[^a-z0-9]", string.Empty);
            return "m" + (id.Length > 8 ? id.Substring(0, 8) : id);
        }
    }

    /// <summary>Nom affiché : « Dr Prénom Nom ».</summary>
    public string Libelle
    {
        // An empty Prenom with Nom "B" gives "Dr  B", and the double space is collapsed to "Dr B".
        get { return ("Dr " + (Prenom ?? string.Empty) + " " + (Nom ?? string.Empty)).Replace("  ", " ").Trim(); }
    }
}

sealed class PosteConfig
{
    public const string DefaultServer = "https://portail.example";
    public string Server = PosteConfig.DefaultServer;
    public string PosteId = string.Empty;
    public string PosteNom = string.Empty;
    public string LogicielId = string.Empty;
    public string LogicielNom = string.Empty;
    public string LogicielProc = string.Empty;
    public string LogicielCls = string.Empty;
    /// <summary>Extraction du login depuis le titre ; vide = aucun motif.</summary>
    public string MotifLogin;
    public string Coin = "hd";                 // coin préféré
    public bool AssistantTermine;              // assistant de première utilisation terminé
    public System.Collections.Generic.List<MedecinPoste> Medecins
        = new System.Collections.Generic.List<MedecinPoste>();

    public static PosteConfig Current;
    
    public static string FilePath() { return System.IO.Path.Combine(Paths.ConfigDir(), "poste.xml"); }

    public static PosteConfig Load()
    {
        try
        {
            string filePath = FilePath();
            if (!File.Exists(filePath)) return null;

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(filePath);
            XmlElement root = doc.DocumentElement;

            PosteConfig c = new PosteConfig();
            c.Server = A(root, "server", PosteConfig.DefaultServer);
            if (!IsHttps(c.Server)) c.Server = PosteConfig.DefaultServer;
            c.PosteId = A(root, "posteId", string.Empty);
            c.PosteNom = A(root, "posteNom", string.Empty);
            c.LogicielId = A(root, "logicielId", string.Empty);
            c.LogicielNom = A(root, "logicielNom", string.Empty);
            c.LogicielProc = A(root, "logicielProcess", string.Empty);
            c.LogicielCls = A(root, "logicielClass", string.Empty);
            // MotifLogin stays null when the attribute is absent. Logiciel.Apply then uses the
            // profile's pattern, whereas an empty string means no pattern. Save writes the
            // attribute only when it is non-null, which keeps this distinction.
            if (root.HasAttribute("motifLogin")) c.MotifLogin = root.GetAttribute("motifLogin");
            c.Coin = A(root, "coin", "hd");
            // Only the exact value "1" counts as true.
            c.AssistantTermine = A(root, "assistantTermine", "0") == "1";

            foreach (XmlElement e in root.GetElementsByTagName("medecin"))
            {
                MedecinPoste m = new MedecinPoste();
                m.Id = A(e, "id", string.Empty);
                m.Nom = A(e, "nom", string.Empty);
                m.Prenom = A(e, "prenom", string.Empty);
                m.Specialite = A(e, "specialite", string.Empty);
                m.Login = A(e, "login", string.Empty);
                m.Abonnement = A(e, "abonnement", string.Empty);
                // Doctors with an empty id are dropped.
                if (m.Id.Length > 0) c.Medecins.Add(m);
            }
            return c;
        }
        catch { return null; }
    }

    public void Save()
    {
        XmlDocument doc = new XmlDocument();
        XmlElement root = doc.CreateElement("poste");
        doc.AppendChild(root);
        root.SetAttribute("version", "1");
        root.SetAttribute("server", Server ?? PosteConfig.DefaultServer);
        root.SetAttribute("posteId", PosteId ?? string.Empty);
        root.SetAttribute("posteNom", PosteNom ?? string.Empty);
        root.SetAttribute("logicielId", LogicielId ?? string.Empty);
        root.SetAttribute("logicielNom", LogicielNom ?? string.Empty);
        root.SetAttribute("logicielProcess", LogicielProc ?? string.Empty);
        root.SetAttribute("logicielClass", LogicielCls ?? string.Empty);
        if (MotifLogin != null) root.SetAttribute("motifLogin", MotifLogin);
        root.SetAttribute("coin", Coin ?? "hd");
        root.SetAttribute("assistantTermine", AssistantTermine ? "1" : "0");

        foreach (MedecinPoste m in Medecins)
        {
            XmlElement e = doc.CreateElement("medecin");
            e.SetAttribute("id", m.Id ?? string.Empty);
            e.SetAttribute("nom", m.Nom ?? string.Empty);
            e.SetAttribute("prenom", m.Prenom ?? string.Empty);
            e.SetAttribute("specialite", m.Specialite ?? string.Empty);
            e.SetAttribute("login", m.Login ?? string.Empty);
            e.SetAttribute("abonnement", m.Abonnement ?? string.Empty);
            root.AppendChild(e);
        }
        root.AppendChild(doc.CreateComment(
            " Medecins du poste et reglages. Aucune donnee patient. Jeton : secret\\bratelor_poste.xml (DPAPI). "));

        // Enregistrement atomique
        string filePath = FilePath();
        // The document goes to a .tmp file first. File.Replace swaps it over an existing file, and
        // File.Move is used when there is no file yet. Any exception reaches the caller.
        string tmp = filePath + ".tmp";
        doc.Save(tmp);
        if (File.Exists(filePath)) File.Replace(tmp, filePath, null);
        else File.Move(tmp, filePath);
    }

    /// <summary>Fiche d'un médecin par sa clé, ou null.</summary>
    public MedecinPoste ByKey(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        foreach (MedecinPoste m in Medecins)
        {
            // Keys are compared case-insensitively, matching the lowercased Key.
            if (string.Equals(m.Key, key, StringComparison.OrdinalIgnoreCase)) return m;
        }
        return null;
    }

    /// <summary>Fiche d'un médecin par son identifiant backend, ou null.</summary>
    public MedecinPoste ById(string id)
    {
        foreach (MedecinPoste m in Medecins) if (m.Id == id) return m;
        return null;
    }

    public string KeyFromTitle(string title)
    {
        string t = title ?? string.Empty;
        // Tries three steps in order. First, a login extracted by the pattern must equal some
        // doctor's login. Second, any doctor's login appearing as a whole word in the title.
        // Third, the only doctor when there is exactly one. Otherwise the result is empty. With
        // logins "jd" and "jdx", the title "Dossier - jd" matches only "jd" at the second step.
        string login = SuggestLogin(t);
        if (login.Length > 0)
        {
            foreach (MedecinPoste m in Medecins)
            {
                if (string.Equals(m.Login, login, StringComparison.OrdinalIgnoreCase)) return m.Key;
            }
        }
        foreach (MedecinPoste m in Medecins)
        {
            if (!string.IsNullOrEmpty(m.Login) && LoginInTitle(t, m.Login)) return m.Key;
        }
        return Medecins.Count == 1 ? Medecins[0].Key : string.Empty;
    }

    /// <summary>Le titre d'une fenêtre identifie-t-il un médecin connu du poste ?</summary>
    public bool AnyLoginInTitle(string title)
    {
        foreach (MedecinPoste m in Medecins)
        {
            if (!string.IsNullOrEmpty(m.Login) && LoginInTitle(title ?? string.Empty, m.Login)) return true;
        }
        return false;
    }

    /// <summary>Le login apparaît-il dans le titre comme un identifiant isolé
    /// (borne de caractère = non [A-Za-z0-9]) ? "yk" ne doit pas matcher "yk1"
    /// ou "myk".</summary>
    public static bool LoginInTitle(string title, string login)
    {
        if (string.IsNullOrEmpty(login)) return false;
        // The lookarounds require a non-alphanumeric character or the string edge on both sides.
        // "yk" matches "Session yk - 3" but not "yk1" or "myk". The login is escaped, so its
        // characters are matched literally.
        return Regex.IsMatch(title ?? string.Empty,
            @"(?<![A-Za-z0-9])" + Regex.Escape(login) + @"(?![A-Za-z0-9])",
            RegexOptions.IgnoreCase);
    }

    /// <summary>Extrait un login d'un titre via le motif du logiciel (0 ou 1 groupe
    /// nommé "login") ; chaîne vide si rien.</summary>
    public static string SuggestLogin(string title)
    {
        return SuggestLogin(title, Logiciel.MotifLogin);
    }

    /// <summary>Motif donné (y compris un motif encore à l'essai).</summary>
    public static string SuggestLogin(string title, string motif)
    {
        // The pattern must pass ProfilsLogiciel.MotifValide. Matching has a 200 ms timeout, and
        // any exception returns an empty string.
        if (string.IsNullOrEmpty(motif) || !ProfilsLogiciel.MotifValide(motif)) return string.Empty;
        try
        {
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions
                .Regex.Match(title ?? string.Empty, motif,
                    System.Text.RegularExpressions.RegexOptions.None,
                    TimeSpan.FromMilliseconds(200));
            // The named group "login" is trimmed and lowercased. A pattern without that group
            // always yields an empty string.
            return m.Success && m.Groups["login"].Success
                ? m.Groups["login"].Value.Trim().ToLowerInvariant()
                : string.Empty;
        }
        catch { return string.Empty; }
    }

    public static bool IsHttps(string u)
    {
        return !string.IsNullOrEmpty(u) && u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && u.IndexOfAny(new char[] { ' ', '"', '<', '>' }) < 0;
    }

    /// <summary>
    /// Returns the default only when the attribute is absent. An attribute that is present but
    /// empty returns the empty string.
    /// </summary>
    static string A(XmlElement e, string n, string def) { return e.HasAttribute(n) ? e.GetAttribute(n) : def; }
}

/// <summary>Dossiers du programme : données par utilisateur (configuration, journaux) et exécutable.</summary>
static class Paths
{
    public static string DataOverride;       // tests : dossier de données de remplacement

    public static string DataDir()
    {
        // DataOverride replaces the whole data path, so subfolders are created under it instead.
        string d = DataOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DocFace", "data");
        // CreateDirectory does nothing when the folder exists. Because it runs on every call, each
        // path lookup touches the disk.
        Directory.CreateDirectory(d);
        return d;
    }

    public static string ConfigDir() { return Sous("config"); }
    public static string LogsDir() { return Sous("logs"); }

    static string Sous(string nom)
    {
        string d = Path.Combine(DataDir(), nom);
        Directory.CreateDirectory(d);
        return d;
    }

    public static string ExeDir() { return Path.GetDirectoryName(ExePath()); }
    public static string ExePath() { return Path.GetFullPath(System.Reflection.Assembly.GetEntryAssembly().Location); }

    /// <summary>Programme installé (version, lanceur ou ancien nom).</summary>
    public static bool Installed
    {
        // True if any one of the three installation checks succeeds.
        get { return Installation.IsInstalledApp() || Installation.IsLauncher() || Installation.IsLegacy(); }
    }
}
