using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Installation par utilisateur : %LOCALAPPDATA%\DocFace\ contient le lanceur DocFace.exe,
/// une version par dossier app-x.y.z (avec sha256.txt) et les états current/previous/pending/bad.
/// </summary>
internal static class Installation
{
    /// <summary>
    /// When set, every state file and app-x.y.z folder resolves under this path.
    /// </summary>
    public static string RootOverride;       // tests : racine de remplacement
    const string CleRun = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static string Root()
    {
        return RootOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DocFace");
    }

    public static string AppDir(string v) { return Path.Combine(Root(), "app-" + v); }
    public static string DataDir() { return Paths.DataDir(); }

    /// <summary>
    /// Returns null when the file is missing, blank or unreadable. Callers treat null as "no
    /// state".
    /// </summary>
    public static string ReadState(string name)
    {
        try
        {
            string p = Path.Combine(Root(), name);
            if (!File.Exists(p)) return null;
            string s = File.ReadAllText(p).Trim();
            return s.Length == 0 ? null : s;
        }
        catch { return null; }
    }

    public static void WriteState(string name, string value)
    {
        string p = Path.Combine(Root(), name);
        // A null value deletes the state file, which is how the launcher clears pending, previous
        // and essais.
        if (value == null) { if (File.Exists(p)) File.Delete(p); return; }
        Directory.CreateDirectory(Root());
        File.WriteAllText(p, value);
    }

    public static string Sha256File(string path)
    {
        using (FileStream s = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
        {
            StringBuilder sb = new StringBuilder();
            // Lowercase hex, 64 characters. VerifyStaged compares it ignoring case.
            foreach (byte b in sha.ComputeHash(s)) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>Copie le programme (version + lanceur), garde les données existantes.</summary>
    public static void Install(string src, bool lancer, Action<int> progres = null)
    {
        // The order matters: the versioned copy and its hash, then resources, then the launcher,
        // and current.txt last. That way current.txt only names a complete folder. Progress
        // reports 5, 40, 60, 80 and 100.
        Avancer(progres, 5);
        string dir = AppDir(AppVersion.Current);
        Directory.CreateDirectory(dir);
        string exe = Path.Combine(dir, "DocFace.exe");
        Copier(src, exe);
        // Hashes the copy on disk, not the source, so VerifyStaged checks what was actually
        // written.
        File.WriteAllText(Path.Combine(dir, "sha256.txt"), Sha256File(exe));
        Avancer(progres, 40);
        ExtractResources(dir);
        Avancer(progres, 60);
        string lanceur = Path.Combine(Root(), "DocFace.exe");
        Copier(src, lanceur);
        Avancer(progres, 80);
        WriteState("current.txt", AppVersion.Current);
        Directory.CreateDirectory(DataDir());
        Avancer(progres, 100);
        // Starts the root launcher, which then chooses the version through Launcher.Decide.
        if (lancer) Process.Start(new ProcessStartInfo(lanceur) { UseShellExecute = false, WorkingDirectory = Root() });
    }

    static void Copier(string src, string dst)
    {
        // Skipped when source and destination are the same file, for example when running from the
        // install location. Copying a file onto itself fails.
        if (string.Equals(Path.GetFullPath(src), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase)) return;
        File.Copy(src, dst, true);
    }

    static void Avancer(Action<int> progres, int v) { if (progres != null) progres(v); }

    public static void ExtractResources(string dir)
    {
        using (Stream s = typeof(Installation).Assembly.GetManifestResourceStream("ocr_stdin.ps1"))
        {
            // Without the embedded script, nothing is extracted and no error is raised.
            if (s == null) return;
            Directory.CreateDirectory(dir);
            using (FileStream f = File.Create(Path.Combine(dir, "ocr_stdin.ps1"))) s.CopyTo(f);
        }
    }

    public static void SetAutostart(bool on)
    {
        try
        {
            using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(CleRun))
            {
                // Quoted so that a profile path containing spaces still starts correctly.
                if (on) k.SetValue("DocFace", "\"" + Path.Combine(Root(), "DocFace.exe") + "\"");
                else if (k.GetValue("DocFace") != null) k.DeleteValue("DocFace");
            }
        }
        catch (Exception ex) { ErreurGlobale.Journaliser(ex, "demarrage_auto"); }
    }

    public static bool IsInstalledApp()
    {
        string d = Paths.ExeDir();
        // True only when the exe sits in an app-* folder directly under Root().
        return Path.GetFileName(d).StartsWith("app-", StringComparison.OrdinalIgnoreCase) && Meme(Path.GetDirectoryName(d), Root());
    }

    public static bool IsLauncher() { return Meme(Paths.ExePath(), Path.Combine(Root(), "DocFace.exe")); }
    public static bool IsSetupName() { return Path.GetFileName(Paths.ExePath()).StartsWith("DocFace-Setup", StringComparison.OrdinalIgnoreCase); }
    public static bool IsLegacy() { return string.Equals(Path.GetFileName(Paths.ExePath()), "OplusButtons.exe", StringComparison.OrdinalIgnoreCase); }

    static bool Meme(string a, string b)
    {
        // Trailing separators are trimmed so "X\" and "X" compare equal. Comparison ignores case.
        return string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }

    public static void Uninstall(bool demander)
    {
        if (demander && MessageBox.Show("Désinstaller DocFace de ce compte ? Le programme et ses réglages seront supprimés.",
                "DocFace", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        SetAutostart(false);
        // Deletes the whole root, including the launcher, all versions and state files. A failure
        // is only logged; the message below checks whether the root survived.
        try { if (Directory.Exists(Root())) Directory.Delete(Root(), true); }
        catch (Exception ex) { ErreurGlobale.Journaliser(ex, "desinstallation"); }
        if (demander) MessageBox.Show(Directory.Exists(Root()) ? "DocFace n’a pas pu être entièrement supprimé : fermez DocFace, puis réessayez." : "DocFace a été désinstallé.", "DocFace");
    }
}

/// <summary>
/// Lanceur : applique une version préparée et vérifiée, revient à la précédente quand la
/// nouvelle ne confirme jamais son bon fonctionnement (healthy.txt).
/// </summary>
internal static class Launcher
{
    /// <summary>
    /// Number of starts allowed without healthy.txt before rolling back to previous.
    /// </summary>
    const int EssaisMax = 3;

    public static List<string> Bad()
    {
        string s = Installation.ReadState("bad.txt");
        // bad.txt holds one version per line. Blank lines and CRLF endings are ignored.
        return new List<string>((s ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
    }

    public static bool VerifyStaged(string v)
    {
        try
        {
            // Accepts only digits in x.y.z form, so a value read from a state file always maps to
            // an app-x.y.z folder.
            if (!Versions.Valid(v)) return false;
            string exe = Path.Combine(Installation.AppDir(v), "DocFace.exe");
            string sha = Path.Combine(Installation.AppDir(v), "sha256.txt");
            return File.Exists(exe) && File.Exists(sha)
                && string.Equals(File.ReadAllText(sha).Trim(), Installation.Sha256File(exe), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Decides in three steps: apply pending, fall back when current is unusable, then count
    /// unconfirmed starts. Returns the exe to launch, or null.
    /// </summary>
    public static string Decide(StringBuilder log)
    {
        string current = Installation.ReadState("current.txt");
        string pending = Installation.ReadState("pending.txt");
        if (pending != null)
        {
            if (VerifyStaged(pending) && !Bad().Contains(pending))
            {
                if (current != null && current != pending) Installation.WriteState("previous.txt", current);
                Installation.WriteState("current.txt", pending);
                current = pending;
                log.AppendLine("mise à jour appliquée : " + pending);
            }
            else log.AppendLine("version préparée refusée : " + pending);
            // Cleared whether it was applied or refused, so a refused version is not tried again
            // on every start.
            Installation.WriteState("pending.txt", null);
        }
        // When current is missing or fails its hash, the newest valid version not in bad.txt is
        // used.
        if (current == null || !VerifyStaged(current))
        {
            current = PlusRecente();
            if (current == null) { log.AppendLine("aucune version valide"); return null; }
            Installation.WriteState("current.txt", current);
            log.AppendLine("version courante absente : " + current);
        }
        if (!File.Exists(Path.Combine(Installation.AppDir(current), "healthy.txt")))
        {
            // Démarrages sans confirmation, comptés par version.
            string[] e = (Installation.ReadState("essais.txt") ?? string.Empty).Split(' ');
            // essais.txt holds "version count". The count restarts at 1 when the version changes.
            // For example, "1.2.3 3" with current 1.2.3 gives n = 4, which is above 3, so a
            // rollback happens.
            int n = e.Length == 2 && e[0] == current ? int.Parse(e[1]) + 1 : 1;
            string previous = Installation.ReadState("previous.txt");
            // Without a verified previous that differs from current, counting just continues and
            // current is still launched.
            if (n > EssaisMax && previous != null && previous != current && VerifyStaged(previous))
            {
                // Recorded as bad so that neither PlusRecente nor a pending entry picks it again.
                List<string> bad = Bad(); bad.Add(current);
                Installation.WriteState("bad.txt", string.Join("\n", bad.ToArray()));
                log.AppendLine("retour arrière : " + current + " -> " + previous);
                Installation.WriteState("current.txt", previous);
                // Clearing previous stops a second rollback from bouncing back to the bad version.
                Installation.WriteState("previous.txt", null);
                Installation.WriteState("essais.txt", null);
                current = previous;
            }
            else Installation.WriteState("essais.txt", current + " " + n);
        }
        return Path.Combine(Installation.AppDir(current), "DocFace.exe");
    }

    static string PlusRecente()
    {
        string best = null;
        List<string> bad = Bad();
        if (!Directory.Exists(Installation.Root())) return null;
        foreach (string d in Directory.GetDirectories(Installation.Root(), "app-*"))
        {
            // Removes the four-character "app-" prefix.
            string v = Path.GetFileName(d).Substring(4);
            // VerifyStaged rejects names that are not x.y.z, so Compare only ever parses digits.
            if (VerifyStaged(v) && !bad.Contains(v) && (best == null || Versions.Compare(v, best) > 0)) best = v;
        }
        return best;
    }

    /// <summary>Lance la version choisie ; journal dans logs\lanceur.log.</summary>
    public static void Run()
    {
        StringBuilder log = new StringBuilder();
        string exe = null;
        try { exe = Decide(log); }
        catch (Exception ex) { ErreurGlobale.Journaliser(ex, "lanceur"); }
        log.AppendLine("lance " + exe);
        // Writes one line per start, with newlines replaced by " ; ". A failure to write the log
        // does not stop the launch.
        try { File.AppendAllText(Path.Combine(Paths.LogsDir(), "lanceur.log"), DateTime.Now.ToString("s") + " " + log.ToString().Replace(Environment.NewLine, " ; ") + Environment.NewLine); }
        catch { }
        if (exe == null) { MessageBox.Show("DocFace n’est pas installé correctement. Réinstallez-le.", "DocFace"); return; }
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
    }
}

internal static class Versions
{
    public static bool Valid(string s) { return s != null && Regex.IsMatch(s, @"^\d+\.\d+\.\d+$"); }

    public static int Compare(string a, string b)
    {
        // Compares numerically, part by part: "1.10.0" > "1.9.0". Null counts as 0.0.0, and
        // missing parts count as 0.
        string[] x = (a ?? "0.0.0").Split('.'), y = (b ?? "0.0.0").Split('.');
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int u = i < x.Length ? int.Parse(x[i]) : 0, v = i < y.Length ? int.Parse(y[i]) : 0;
            if (u != v) return u.CompareTo(v);
        }
        return 0;
    }
}

/// <summary>Manifeste de mise à jour signé (RSA, SHA-256).</summary>
internal sealed class Manifest
{
    public string Canal, Version, Url, Sha256, MinVersion, Notes, Signature;
    public long Taille;

    /// <summary>Texte signé : tous les champs sauf les notes et la signature.</summary>
    public string Canonical()
    {
        // The field order, the "\n" separators and the invariant number format are what the
        // signature covers. Changing any of them breaks existing signatures. Null fields appear as
        // nothing after "=". For example, Taille 1048576 gives "taille=1048576".
        return "canal=" + Canal + "\nversion=" + Version + "\nurl=" + Url + "\nsha256=" + Sha256
            + "\ntaille=" + Taille.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\nmin_version=" + MinVersion;
    }

    public static Manifest Parse(string json)
    {
        try
        {
            Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            Manifest m = new Manifest();
            m.Canal = Str(d, "canal"); m.Version = Str(d, "version"); m.Url = Str(d, "url"); m.Sha256 = Str(d, "sha256");
            m.MinVersion = Str(d, "min_version"); m.Notes = Str(d, "notes"); m.Signature = Str(d, "signature");
            // A missing taille gives 0, which then appears as "taille=0" in the signed text.
            m.Taille = d.ContainsKey("taille") ? Convert.ToInt64(d["taille"], System.Globalization.CultureInfo.InvariantCulture) : 0;
            return m;
        }
        catch { return null; }
    }

    static string Str(Dictionary<string, object> d, string k) { return d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k], System.Globalization.CultureInfo.InvariantCulture) : null; }
}
