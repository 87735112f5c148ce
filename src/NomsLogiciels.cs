/*
 * Gives a display name to the business software behind a process. It builds a pipe-delimited
 * signature from the id, the process name, the executable path and the version-info strings, then
 * tests it against a table of case-insensitive patterns. When no pattern matches, it falls back to
 * the description, then the product, then the process name. PourProcessus collects the path
 * through Win32 and the strings through FileVersionInfo. PourConfig has only the id, the process
 * name and a saved name to work with.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Table unique des noms de logiciels métier reconnus. Le nom avant "(proc.exe)" peut être donné
/// par l'éditeur dans ses métadonnées, mais ce n'est pas la donnée fiable sur postes réels. La
/// signature (executable, chemin, description, produit, éditeur) prime.
/// </summary>
static class NomsLogiciels
{
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(int access, bool inherit, uint pid);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);

    /// <summary>
    /// Entries are tried in order and the first match wins. The "proc:" alternative depends on the
    /// "|proc:name.exe|" layout that Signature produces.
    /// </summary>
    static readonly string[][] Table = {
        new[] { "Oplus", @"oplus" },
        new[] { "Weda", @"\bweda\b" },
        new[] { "Doctolib", @"doctolib" },
        new[] { "Crossway", @"crossway" },
        new[] { "HelloDoc", @"hello\s*doc" },
        new[] { "MediStory", @"medistory" },
        new[] { "AxiSanté", @"axisant[eé]|axi\s+sant[eé]" },
        new[] { "Medimust", @"medimust" },
        new[] { "Éo", @"\b[eé]o\s*m[eé]decin\b|\|proc:[eé]o(med|medecin)?\.exe\|" },
        new[] { "Chorus", @"\bchorus\b" },
        new[] { "Médiclick", @"m[eé]diclick" },
        new[] { "Hypermed", @"hypermed" },
        new[] { "Easyprat", @"easyprat" },
        new[] { "Almapro", @"almapro" },
        new[] { "Daxio", @"daxio" },
        new[] { "Maidis", @"maidis" },
        new[] { "Mediboard", @"mediboard" },
        new[] { "Shaman", @"\bshaman\b" }
    };

    public static string Connu(string signature)
    {
        if (string.IsNullOrEmpty(signature)) return null;
        foreach (string[] e in Table)
        {
            try
            {
                // Each pattern gets a 100 ms timeout. A timeout or a bad pattern throws, the
                // exception is swallowed, and the next entry is tried.
                if (Regex.IsMatch(signature, e[1], RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                        TimeSpan.FromMilliseconds(100))) return e[0];
            }
            catch { }
        }
        return null;
    }

    public static string Signature(string id, string proc, string chemin, string description, string produit, string editeur)
    {
        // Signature("x", "app", null, null, null, null) gives "|id:x|proc:app.exe|||||". Each
        // field is enclosed by pipes, so patterns can anchor on them.
        return "|id:" + (id ?? string.Empty)
            + "|proc:" + (proc ?? string.Empty) + ".exe"
            + "|" + (chemin ?? string.Empty) + "|" + (description ?? string.Empty)
            + "|" + (produit ?? string.Empty) + "|" + (editeur ?? string.Empty) + "|";
    }

    /// <summary>
    /// Ordre de priorité : signature connue > description > produit > nom du processus.
    /// </summary>
    public static string Nom(string id, string proc, string chemin, string description,
                             string produit, string editeur)
    {
        string connu = Connu(Signature(id, proc, chemin, description, produit, editeur));
        if (connu != null) return connu;
        // A description that is only whitespace is skipped in favour of the product.
        if (!string.IsNullOrEmpty(description) && description.Trim().Length > 0) return description.Trim();
        if (!string.IsNullOrEmpty(produit) && produit.Trim().Length > 0) return produit.Trim();
        return proc ?? string.Empty;
    }

    static string CheminExe(uint pid)
    {
        // Returns null when the process cannot be opened.
        IntPtr h = OpenProcess(0x1000, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            StringBuilder sb = new StringBuilder(1024);
            int size = sb.Capacity;
            // size goes in as the buffer capacity and comes back as the number of characters
            // written, so the string is cut to that length. The handle is closed in finally on
            // every path.
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally { CloseHandle(h); }
    }

    public static string PourProcessus(uint pid, string proc, string id)
    {
        string chemin = null, desc = null, prod = null, ed = null;
        try
        {
            chemin = CheminExe(pid);
            if (!string.IsNullOrEmpty(chemin))
            {
                // Version info is read only once a path has been found. Any failure leaves the
                // strings null, and naming still proceeds from the id and process name.
                FileVersionInfo i = FileVersionInfo.GetVersionInfo(chemin);
                desc = i.FileDescription;
                prod = i.ProductName;
                ed = i.CompanyName;
            }
        }
        catch { }
        return Nom(id, proc, chemin, desc, prod, ed);
    }

    public static string PourConfig(string id, string proc, string nomEnregistre)
    {
        // With no path or version strings, only patterns that match on the id or process name can
        // succeed.
        string connu = Connu(Signature(id, proc, null, null, null, null));
        if (connu != null) return connu;
        return !string.IsNullOrEmpty(nomEnregistre) ? nomEnregistre : (proc ?? string.Empty);
    }

    public static string Affiche(string nom, string proc)
    {
        // Affiche("X", "app") gives "X (app.exe)".
        return nom + " (" + proc + ".exe)";
    }
}
