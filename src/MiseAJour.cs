/*
 * Checks for, verifies and stages program updates, and also holds the installation API client,
 * French user messages and input validators, detection of the target software's windows, setup
 * helpers for the portable zone and the videos, and small WinForms builders. An update runs
 * through CheckOnce: it downloads the manifest, Check validates it, the binary named by the
 * manifest is downloaded, and Stage writes it into a version folder and marks it as pending. Start
 * runs CheckOnce on a background thread, and CheckNow wakes that thread early. Results go into the
 * static fields Etat, VersionPrete and DerniereVerif, which other threads read. InstallApi.Call
 * turns each server request into an ApiResult, and Textes.Erreur maps its Error code to a French
 * message.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Collections;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

internal static class MiseAJour
{
    // Clé publique RSA (collée en dur) servant à vérifier la signature du manifeste.
    internal const string PublicKeyXml = "<RSAKeyValue><Modulus>u2oAVPtJ4Se6Kpmy/F8oGZPFxqPEGkUveHkavMMcdtApO7Fe3U/tbrs1KfeISuBVcUkAuqCZouRx2ptFbs8p/GD7ptynFFhFJmFO8h0EePx7ml3aTt0apIed11+2oqnYo+0IW+/yDL70YkfOgoEHFgzg2M2zM4Svs8Kd2EtWKCz16B8FxnFvBPqZEUuDdJ76mhGFIoE9HbGBqZgKAWgKxCvYYMA2hpHu4cXk6/55GFR6wQZol4ujzOUNW2svhLZ6s/NshSCaNDRWC3HXAAlejpSH3Oo9KVhtMyqBVdppfyhVpyFkbvmx2p9Jq395uGEXhQA2qWsYsUPwVzkqnyyZWw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// When non-null, VerifySignature uses this key instead of PublicKeyXml.
    /// </summary>
    internal static string PublicKeyOverride; // tests : clé de remplacement
    /// <summary>
    /// Set once by Start. A non-null value makes any later Start call return, so at most one
    /// checker thread runs in a process.
    /// </summary>
    private static Thread _thread;
    /// <summary>
    /// The checker thread uses this for its timed sleeps. CheckNow sets it to end the current wait
    /// early. Because it resets itself, one Set releases only one wait. If Set is called before the
    /// thread exists, the event stays signalled and the thread's first wait returns at once.
    /// </summary>
    private static readonly AutoResetEvent _now = new AutoResetEvent(false);
    /// <summary>
    /// Written by the checker thread and read by other code. It is volatile so that readers see the
    /// latest string reference.
    /// </summary>
    internal static volatile string Etat = String.Empty;
    internal static volatile string VersionPrete;
    /// <summary>
    /// Stamped at the start of every CheckOnce, including checks that later fail. DateTime.MinValue
    /// means no check has run yet.
    /// </summary>
    internal static DateTime DerniereVerif = DateTime.MinValue;

    internal static bool VerifySignature(Manifest m)
    {
        // Every failure (bad Base64, malformed key XML, a signature that does not match) ends in
        // the catch and yields false. A bad manifest is therefore rejected rather than throwing.
        try
        {
            // A null signature is turned into an empty array, so it fails verification instead of
            // causing a null argument.
            byte[] sig = Convert.FromBase64String(m.Signature ?? String.Empty);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Stops the imported public key from being persisted in a key container on the
                // machine.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(PublicKeyOverride ?? PublicKeyXml);
                // The signature covers the UTF-8 bytes of m.Canonical(), hashed with SHA-256. The
                // signer must produce exactly the same canonical string for the signature to
                // verify.
                return rsa.VerifyData(Encoding.UTF8.GetBytes(m.Canonical()), CryptoConfig.MapNameToOID("SHA256"), sig);
            }
        }
        catch { return false; }
    }

    // Toutes les décisions de mise à jour (testables sans réseau ni disque).
    internal static string Check(Manifest m, string server, string current, List<string> bad)
    {
        // The checks run in a fixed order and the first failure wins. "a_jour" is returned only
        // after the signature, version, hash, size and URL checks have passed, so a manifest that
        // fails them is never reported as up to date.
        if (m == null) { return "manifeste_illisible"; }
        if (!VerifySignature(m)) { return "signature_invalide"; }
        if (!Versions.Valid(m.Version)) { return "version_invalide"; }
        // Only the length is checked here: 64 hex characters for a 32-byte SHA-256. Stage compares
        // the actual value.
        if (String.IsNullOrEmpty(m.Sha256) || m.Sha256.Length != 64) { return "sha_invalide"; }
        // The limit is 50 * 1024 * 1024 = 52,428,800 bytes. Download separately stops any response
        // at 60 MiB.
        if (m.Taille <= 0 || m.Taille > 50 * 1024 * 1024) { return "taille_invalide"; }
        // Origine : le serveur actif, chemin /docface/ uniquement (pas de http://, pas de ..).
        string full = FullUrl(m, server);
        string prefix = (server ?? String.Empty).TrimEnd('/') + "/docface/";
        if (full == null || !full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || full.Contains("..")) { return "url_refusee"; }
        // Covers both equal and older versions. Versions.Compare decides the ordering.
        if (Versions.Compare(m.Version, current) <= 0) { return "a_jour"; }
        // Versions listed by Launcher.Bad are skipped, matched by exact string.
        if (bad != null && bad.Contains(m.Version)) { return "version_ecartee"; }
        // null means the update may be downloaded.
        return null;
    }

    internal static string FullUrl(Manifest m, string server)
    {
        if (m == null || String.IsNullOrEmpty(m.Url)) { return null; }
        // The match is ordinal and case-sensitive. Only paths starting with "/docface/" are joined
        // to the server, without its trailing slash. Any other URL is returned unchanged, and
        // Check's prefix test decides whether it is allowed.
        return m.Url.StartsWith("/docface/", StringComparison.Ordinal)
            ? (server ?? String.Empty).TrimEnd('/') + m.Url
            : m.Url;
    }

    internal static string Sha256Hex(byte[] data)
    {
        using (SHA256 sha = SHA256.Create())
        {
            StringBuilder sb = new StringBuilder();
            // Produces two lowercase hex digits per byte, 64 characters in total.
            foreach (byte b in sha.ComputeHash(data)) { sb.Append(b.ToString("x2")); }
            return sb.ToString();
        }
    }

    // Place le binaire téléchargé de façon atomique. Retourne null si OK.
    internal static string Stage(Manifest m, byte[] exe)
    {
        // Stage checks the downloaded bytes again: the exact length first, then the hash. The hash
        // is compared case-insensitively, so an uppercase Sha256 in the manifest still matches.
        if (exe == null || exe.Length != m.Taille) { return "taille_differente"; }
        string sha = Sha256Hex(exe);
        if (!String.Equals(sha, m.Sha256, StringComparison.OrdinalIgnoreCase)) { return "sha_different"; }
        string dir = Installation.AppDir(m.Version);
        Directory.CreateDirectory(dir);
        // The bytes go to a .part file first, so a partly written file never carries the final
        // executable name.
        string part = Path.Combine(dir, "DocFace.exe.part");
        File.WriteAllBytes(part, exe);
        string final = Path.Combine(dir, "DocFace.exe");
        // File.Move throws if the destination exists, so any earlier copy is deleted first.
        if (File.Exists(final)) { File.Delete(final); }
        File.Move(part, final); // atomique sur même volume
        // The hash file and the pending marker are written only after the executable has been
        // moved into place.
        File.WriteAllText(Path.Combine(dir, "sha256.txt"), sha);
        Installation.WriteState("pending.txt", m.Version);
        // Called last, so the pending version just written is among the folders kept.
        Cleanup(m.Version);
        return null;
    }

    /// <summary>
    /// Keeps the folders named "app-" plus the current, previous and pending version, and deletes
    /// every other app-* folder under Root recursively. Example: current 1.2, previous 1.1 and
    /// pending 1.3 delete app-1.0. A state file that returns null protects nothing.
    /// </summary>
    internal static void Cleanup(string pending)
    {
        try
        {
            HashSet<string> keep = new HashSet<string>();
            foreach (string name in new string[] { Installation.ReadState("current.txt"), Installation.ReadState("previous.txt"), pending })
            {
                if (name != null) { keep.Add("app-" + name); }
            }
            foreach (string dir in Directory.GetDirectories(Installation.Root(), "app-*"))
            {
                if (!keep.Contains(Path.GetFileName(dir)))
                {
                    // A failure on one folder is ignored so the rest are still processed. The
                    // outer catch covers failures to read the state files or list the folders.
                    try { Directory.Delete(dir, true); } catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Reads the whole response into memory. The timeout applies to getting the response and to
    /// each read. A non-success HTTP status makes GetResponse throw, and CheckOnce catches that.
    /// </summary>
    private static byte[] Download(string url, int timeoutMs)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = timeoutMs;
        req.ReadWriteTimeout = timeoutMs;
        req.UserAgent = "BrateLor/" + AppVersion.Current;
        req.Headers["X-BrateLor-Version"] = AppVersion.Current;
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        using (Stream s = resp.GetResponseStream())
        using (MemoryStream ms = new MemoryStream())
        {
            byte[] buf = new byte[65536];
            int n;
            while ((n = s.Read(buf, 0, buf.Length)) > 0)
            {
                ms.Write(buf, 0, n);
                // The size is checked after each chunk of up to 64 KiB. The download stops with an
                // IOException once it passes 60 MiB (62,914,560 bytes).
                if (ms.Length > 60L * 1024 * 1024) { throw new IOException("trop_gros"); }
            }
            return ms.ToArray();
        }
    }

    // Une vérification complète. Retourne le résultat (pour les tests et les journaux).
    internal static string CheckOnce(string server)
    {
        // Stamped before the try, so failed checks also count.
        DerniereVerif = DateTime.Now;
        try
        {
            string pending = Installation.ReadState("pending.txt");
            // A staged version that Launcher.VerifyStaged accepts ends the check with no network
            // access.
            if (pending != null && Launcher.VerifyStaged(pending)) { VersionPrete = pending; Etat = "Version " + pending + " prête : elle s’installera au prochain démarrage."; return "deja_prete"; }
            // The manifest gets 15 s, the binary 120 s. A null server throws here, and the catch
            // turns that into "reseau_NullReferenceException".
            byte[] body = Download(server.TrimEnd('/') + "/docface/stable.json?v=" + AppVersion.Current, 15000);
            // Manifest.Parse may return null, which Check reports as "manifeste_illisible".
            Manifest m = Manifest.Parse(Encoding.UTF8.GetString(body));
            string decision = Check(m, server, AppVersion.Current, Launcher.Bad());
            if (decision == "a_jour") { Etat = "BrateLor est à jour."; return decision; }
            // Any other decision code is shown raw inside the status text.
            if (decision != null) { Etat = "Vérification impossible (" + decision + ")."; return decision; }
            Etat = "Téléchargement de la version " + m.Version + "…";
            // FullUrl rebuilds the same URL that Check has just validated.
            byte[] exe = Download(FullUrl(m, server), 120000);
            decision = Stage(m, exe);
            if (decision != null) { Etat = "Mise à jour refusée (" + decision + ")."; return decision; }
            VersionPrete = m.Version;
            Etat = "Version " + m.Version + " prête : elle s’installera au prochain démarrage.";
            return "prete";
        }
        catch (Exception ex) { Etat = "Vérification impossible (réseau)."; return "reseau_" + ex.GetType().Name; }
    }

    // Vérification automatique en tâche de fond (jamais de redémarrage tout seul).
    internal static void Start(string server)
    {
        // Does nothing unless this is the installed application.
        if (_thread != null || !Installation.IsInstalledApp()) { return; }
        _thread = new Thread(() =>
        {
            // The first check runs two minutes after start, or sooner if CheckNow is called. Later
            // checks are six hours apart. The loop never exits, and IsBackground keeps it from
            // holding the process open.
            _now.WaitOne(TimeSpan.FromMinutes(2));
            while (true)
            {
                string r = CheckOnce(server);
                PortableLog.Write("-", "update_check", "result=" + r + " version=" + AppVersion.Current);
                _now.WaitOne(TimeSpan.FromHours(6));
            }
        });
        _thread.IsBackground = true;
        _thread.Priority = ThreadPriority.BelowNormal;
        _thread.Name = "MiseAJour";
        _thread.Start();
    }

    internal static void CheckNow() { _now.Set(); }
}
/// <summary>
/// Ok is true only for a 2xx status whose JSON body has "ok" set to the boolean true.
/// </summary>
internal sealed class ApiResult
{
    public bool Ok;
    public int Http;
    public Dictionary<string, object> Data;
    public string Error = String.Empty;
    /// <summary>
    /// -1 means the server sent no usable count.
    /// </summary>
    public int Restant = -1; // essais restants avant blocage (code_incorrect)

    /// <summary>
    /// Walks nested dictionaries one key at a time. A missing key or a value that is not a
    /// dictionary gives an empty string. Example: for Data {"medecin":{"id":42}},
    /// Str("medecin","id") returns "42", formatted with the invariant culture.
    /// </summary>
    internal string Str(params string[] path)
    {
        object cur = Data;
        foreach (string p in path)
        {
            IDictionary d = cur as IDictionary;
            if (d == null || !d.Contains(p)) { return String.Empty; }
            cur = d[p];
        }
        return cur == null ? String.Empty : Convert.ToString(cur, CultureInfo.InvariantCulture);
    }
}
internal static class InstallApi
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    internal static string ServerOverride; // tests : serveur de remplacement

    /// <summary>
    /// Only the override has its trailing slash removed. BrateLorClient.BaseUrl is used as it is.
    /// </summary>
    private static string Server() { return !String.IsNullOrEmpty(ServerOverride) ? ServerOverride.TrimEnd('/') : BrateLorClient.BaseUrl; }

    internal static ApiResult Call(string method, string path, string token, Dictionary<string, object> body)
    {
        int http; string resp, failure;
        // The return value is false only for a transport failure. HTTP error statuses still return
        // true, with http and resp filled in.
        bool transport = BrateLorClient.Request(method, Server() + "/api/" + path, token, body == null ? null : Json.Serialize(body), out http, out resp, out failure);
        ApiResult r = new ApiResult();
        r.Http = http;
        // The body is parsed even for failed calls, so error replies can still supply "restant".
        r.Data = BrateLorClient.AsDict(resp);
        // On a transport failure Ok stays false and Restant stays -1.
        if (!transport) { r.Error = "reseau"; return r; }
        // A string "true" does not count. The value must be a JSON boolean.
        r.Ok = http >= 200 && http < 300 && r.Data != null && r.Data.ContainsKey("ok") && (r.Data["ok"] is bool) && (bool)r.Data["ok"];
        if (!r.Ok)
        {
            // Prefers the error code from the body. Otherwise it falls back to "http_" plus the
            // status, for example "http_503", or "reseau" when no status was received.
            r.Error = BrateLorClient.ExtractError(resp) ?? (http > 0 ? "http_" + http : "reseau");
            int rest;
            // Example: {"restant":2} sets Restant to 2, which Textes.Erreur shows as "Encore 2
            // essais." A value that does not parse leaves -1.
            if (r.Data != null && r.Data.ContainsKey("restant") && r.Data["restant"] != null && int.TryParse(Convert.ToString(r.Data["restant"]), out rest)) { r.Restant = rest; }
        }
        return r;
    }

    internal static ApiResult DemanderCode(string email, string motif)
    {
        Dictionary<string, object> b = new Dictionary<string, object>();
        b["email"] = email; b["motif"] = motif;
        return Call("POST", "installation/code", null, b);
    }

    internal static ApiResult CreerPoste(string email, string code, string login)
    {
        Dictionary<string, object> b = new Dictionary<string, object>();
        b["email"] = email; b["code"] = code; b["nom_poste"] = NomPoste();
        b["logiciel"] = Logiciel.Id; b["version"] = AppVersion.Current;
        // An empty login is left out of the request entirely rather than sent as "".
        if (!String.IsNullOrEmpty(login)) { b["login"] = login; }
        return Call("POST", "installation/poste", null, b);
    }

    internal static ApiResult AjouterMedecin(string token, string email, string code, string login)
    {
        Dictionary<string, object> b = new Dictionary<string, object>();
        b["email"] = email; b["code"] = code;
        if (!String.IsNullOrEmpty(login)) { b["login"] = login; }
        return Call("POST", "poste/medecins", token, b);
    }

    internal static ApiResult ListerMedecins(string token) { return Call("GET", "poste/medecins", token, null); }

    internal static ApiResult ChangerLogin(string token, string medecinId, string login)
    {
        Dictionary<string, object> b = new Dictionary<string, object>();
        b["medecin"] = medecinId;
        // A null login is sent as an empty string, so the "login" key is always present in this
        // request.
        b["login"] = login ?? String.Empty;
        return Call("PUT", "poste/medecins/login", token, b);
    }

    internal static ApiResult Retirer(string token, string medecinId)
    {
        Dictionary<string, object> b = new Dictionary<string, object>();
        b["medecin"] = medecinId;
        return Call("POST", "poste/medecins/retirer", token, b);
    }

    /// <summary>
    /// Normally gives "MACHINE – user". If MachineName throws, the result starts with " – ". Only
    /// when both reads fail is the name empty, and the fixed fallback is used.
    /// </summary>
    internal static string NomPoste()
    {
        string name = String.Empty;
        try { name = Environment.MachineName; } catch { }
        try { name = name + " – " + Environment.UserName; } catch { }
        return name.Length > 0 ? name : "Poste BrateLor";
    }

    internal static MedecinPoste MedecinFrom(ApiResult r, string node)
    {
        // Returns null when Data is missing, the key is absent, or the value is not a dictionary.
        IDictionary d = r.Data != null && r.Data.ContainsKey(node) ? r.Data[node] as IDictionary : null;
        return d == null ? null : MedecinFromDict(d);
    }

    internal static MedecinPoste MedecinFromDict(IDictionary d)
    {
        MedecinPoste m = new MedecinPoste();
        m.Id = S(d, "id");
        m.Nom = S(d, "nom_prononce");
        m.Prenom = S(d, "prenom");
        m.Specialite = S(d, "specialite");
        m.Login = S(d, "login");
        IDictionary ab = d.Contains("abonnement") ? d["abonnement"] as IDictionary : null;
        if (ab != null) { m.Abonnement = S(ab, "statut"); }
        // An entry with no id gives null, so callers drop it.
        return m.Id.Length > 0 ? m : null;
    }

    /// <summary>
    /// A missing key and a null value both give an empty string.
    /// </summary>
    private static string S(IDictionary d, string k) { return d.Contains(k) && d[k] != null ? Convert.ToString(d[k]) : String.Empty; }

    // Synchronise la liste des médecins locale depuis GET /poste/medecins.
    internal static bool SyncMedecins(string token, PosteConfig cfg, out string error)
    {
        error = null;
        ApiResult r = ListerMedecins(token);
        // Ok implies Data is non-null, so the ContainsKey below cannot hit a null.
        if (!r.Ok) { error = r.Error; return false; }
        List<MedecinPoste> list = new List<MedecinPoste>();
        object arr = r.Data.ContainsKey("medecins") ? r.Data["medecins"] : null;
        // A string value is IEnumerable too, but its characters are not dictionaries, so they are
        // all skipped.
        if (arr is IEnumerable)
        {
            foreach (object o in (IEnumerable)arr)
            {
                IDictionary d = o as IDictionary;
                if (d == null) { continue; }
                MedecinPoste m = MedecinFromDict(d);
                if (m != null) { list.Add(m); }
            }
        }
        cfg.Medecins = list;
        return true;
    }
}
internal static class Textes
{
    // Messages d'erreur / aide en français clair (jamais de texte technique brut).
    internal static string Erreur(ApiResult r)
    {
        // A null result is treated as a network failure.
        string e = r == null ? "reseau" : r.Error;
        switch (e)
        {
            case "compte_introuvable": return "Aucun compte BrateLor n’est associé à cette adresse. Utilisez l’adresse e-mail de votre inscription.";
            case "email_invalide": return "Adresse e-mail invalide.";
            case "trop_de_demandes": return "Trop de codes demandés. Réessayez dans une heure.";
            case "email_indisponible": return "L’e-mail n’a pas pu être envoyé. Réessayez dans quelques minutes.";
            // Restant 1 gives "Code incorrect. Encore 1 essai." and Restant 3 gives "… Encore 3
            // essais." Zero or -1 leaves only "Code incorrect."
            case "code_incorrect": return "Code incorrect." + (r != null && r.Restant > 0 ? " Encore " + r.Restant + " essai" + (r.Restant > 1 ? "s" : "") + "." : "");
            case "code_expire": return "Ce code a expiré. Demandez un nouveau code.";
            case "code_bloque": return "Trop d’essais. Demandez un nouveau code.";
            case "login_deja_utilise": return "Cet identifiant est déjà utilisé par un autre médecin de ce poste.";
            case "login_invalide": return "Identifiant invalide (lettres, chiffres, . _ - ; 32 caractères au plus).";
            case "medecin_introuvable": return "Médecin introuvable sur ce poste.";
            case "reseau": return "Pas de connexion au serveur BrateLor. Vérifiez Internet et réessayez.";
        }
        // Checked after the switch, so a known error code wins over the 401 status.
        if (r != null && r.Http == 401) { return "Ce poste n’est plus reconnu. Refaites l’association (e-mail + code)."; }
        // For example "http_500" becomes "Erreur (http 500). Réessayez."
        return "Erreur (" + e.Replace('_', ' ') + "). Réessayez.";
    }

    internal static string Abonnement(string statut)
    {
        string s = statut ?? String.Empty;
        // null and "" both give an empty string. Any other unknown status counts as inactive.
        switch (s)
        {
            case "actif": return "Abonnement actif ✓";
            case "essai": return "Période d’essai ✓";
            case "": return String.Empty;
            default: return "Abonnement inactif : les envois seront refusés. Contactez BrateLor.";
        }
    }

    internal static bool AbonnementOk(string statut) { return statut == "actif" || statut == "essai"; }

    internal static bool EmailValide(string e) { return !String.IsNullOrEmpty(e) && e.Length <= 120 && Regex.IsMatch(e.Trim(), @"^[^\s@]+@[^\s@]+\.[^\s@]{2,}$"); }
    /// <summary>
    /// Removes all whitespace, so "123 456" becomes "123456" before CodeValide requires exactly six
    /// digits.
    /// </summary>
    internal static string CodeNettoye(string c) { return Regex.Replace(c ?? String.Empty, @"\s+", String.Empty); }
    internal static bool CodeValide(string c) { return Regex.IsMatch(CodeNettoye(c), @"^\d{6}$"); }
    /// <summary>
    /// An empty or null login is valid. Otherwise the trimmed, lowercased text must be 1 to 32
    /// characters and start with a letter or digit, so uppercase input is accepted.
    /// </summary>
    internal static bool LoginValide(string l) { return String.IsNullOrEmpty(l) || Regex.IsMatch(l.Trim().ToLowerInvariant(), @"^[a-z0-9][a-z0-9._\-]{0,31}$"); }
}
internal sealed class FenetreLogiciel
{
    /// <summary>
    /// Profil stays null for software with no known profile. The string fields start empty rather
    /// than null.
    /// </summary>
    public ProfilLogiciel Profil; public string Proc = String.Empty, Cls = String.Empty, Nom = String.Empty, Id = String.Empty;
    /// <summary>
    /// The process name is displayed when no name was found.
    /// </summary>
    public override string ToString() { return NomsLogiciels.Affiche(String.IsNullOrEmpty(Nom) ? Proc : Nom, Proc); }
}

internal static class LogicielsConnus
{
    /// <summary>
    /// Profiles are tried in the order of ProfilsLogiciel.Tous, and the first profile with a
    /// running process wins. The id of that profile's first process is used, and every Process
    /// object is disposed. An exception skips only that profile.
    /// </summary>
    internal static FenetreLogiciel Detecter()
    {
        foreach (ProfilLogiciel prof in ProfilsLogiciel.Tous)
        {
            try
            {
                Process[] ps = Process.GetProcessesByName(prof.Proc);
                uint pid = (uint)(ps.Length > 0 ? ps[0].Id : 0);
                foreach (Process p in ps) { p.Dispose(); }
                if (pid != 0) { return DepuisProfil(prof, NomsLogiciels.PourProcessus(pid, prof.Proc, prof.Id)); }
            }
            catch { }
        }
        return null;
    }

    internal static FenetreLogiciel DepuisProfil(ProfilLogiciel prof) { return DepuisProfil(prof, NomsLogiciels.PourConfig(prof.Id, prof.Proc, null)); }
    internal static FenetreLogiciel DepuisProfil(ProfilLogiciel prof, string nom)
    {
        return new FenetreLogiciel { Profil = prof, Id = prof.Id, Nom = nom ?? String.Empty, Proc = prof.Proc, Cls = prof.Cls };
    }

    /// <summary>
    /// Returns one entry per process name, compared case-insensitively. Only windows at least 500 ×
    /// 300 count, and this process and the listed shell and BrateLor processes are excluded. Known
    /// profiles are inserted at the front, so they come before unknown software, in the reverse of
    /// snapshot order.
    /// </summary>
    internal static List<FenetreLogiciel> Ouvertes()
    {
        List<FenetreLogiciel> res = new List<FenetreLogiciel>();
        HashSet<string> vus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (WinInfo w in WinList.Snapshot(null, null))
        {
            if (w.Rect.Width < 500 || w.Rect.Height < 300) { continue; }
            string proc = WinList.ProcName(w.Pid);
            if (String.IsNullOrEmpty(proc) || vus.Contains(proc)) { continue; }
            if (w.Pid == (uint)Process.GetCurrentProcess().Id) { continue; }
            if (Regex.IsMatch(proc, @"^(explorer|BrateLor.*|OplusButtons|ApplicationFrameHost|TextInputHost|SearchHost|ShellExperienceHost)$", RegexOptions.IgnoreCase)) { continue; }
            vus.Add(proc);
            ProfilLogiciel prof = ProfilsLogiciel.ParProcessus(proc);
            if (prof != null) { res.Insert(0, DepuisProfil(prof, NomsLogiciels.PourProcessus(w.Pid, proc, prof.Id))); continue; }
            FenetreLogiciel f = new FenetreLogiciel();
            f.Proc = proc; f.Cls = w.Cls;
            f.Nom = NomsLogiciels.PourProcessus(w.Pid, proc, null);
            // Example: "Notepad++" gives the Id "notepad". Ids are cut to 20 characters, and an
            // empty result becomes "autre".
            string slug = Regex.Replace(proc.ToLowerInvariant(), @"[^a-z0-9]", String.Empty);
            f.Id = slug.Length == 0 ? "autre" : slug.Substring(0, Math.Min(20, slug.Length));
            res.Add(f);
        }
        return res;
    }

    internal static string TitreFenetre()
    {
        // The out flag m is not used here. A missing window gives null.
        bool m; MainWin w = Reader.FindMain(Logiciel.Proc, Logiciel.Cls, out m);
        return w == null ? null : w.Title;
    }
}
internal static class ZoneTools
{
    internal static string EtatPortable(string key) { PortableConfig pc = PortableStore.Load(key); return pc == null ? "à définir" : "définie ✓"; }

    internal static bool DefinirPortable(Form owner, string key)
    {
        string err = null; PortableConfig cfg = null;
        // The owner is made fully transparent while setup runs. The finally block restores its
        // opacity and reactivates it even if Run throws.
        double opacity = owner != null ? owner.Opacity : 1;
        if (owner != null) { owner.Opacity = 0; }
        try { cfg = PortableSetup.Run(owner, key, out err); }
        catch { err = "Le repérage a échoué. Réessayez."; }
        finally { if (owner != null) { owner.Opacity = opacity; owner.Activate(); } }
        if (cfg != null)
        {
            // Saves the setting, pushes it to the running watcher, then logs. Any failure in these
            // steps discards cfg and reports a save error.
            try { PortableStore.Save(cfg); if (PortableRuntime.Watcher != null) { PortableRuntime.Watcher.SetConfig(key, cfg); } PortableLog.Write(key, "setup_ok", "wizard=1 mode=" + cfg.Mode); }
            catch { cfg = null; err = "Impossible d’enregistrer le réglage."; }
        }
        // The message uses the Information icon when the setup succeeded but still returned text,
        // and Warning otherwise.
        if (!String.IsNullOrEmpty(err)) { MessageBox.Show(owner, err, "BrateLor", MessageBoxButtons.OK, cfg != null ? MessageBoxIcon.Information : MessageBoxIcon.Warning); }
        return cfg != null;
    }

    internal static bool ChoisirVideos(Form owner, string key)
    {
        string token = SecretStore.LoadToken();
        Cursor.Current = Cursors.WaitCursor;
        BoutonsConfig b;
        // The finally block restores the normal cursor even if the request throws.
        try { b = BrateLorClient.GetBoutons(token, key); }
        finally { Cursor.Current = Cursors.Default; }
        if (b == null || !b.Ok)
        {
            // A null result is passed on as HTTP 0 with a null error.
            MessageBox.Show(owner, "Impossible de charger les vidéos : " + Messages.ApiError(b != null ? b.Http : 0, b != null ? b.Error : null), "BrateLor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // Returns true only when the settings dialog closes with OK.
        using (SettingsForm sf = new SettingsForm(key, token, b)) { return sf.ShowDialog(owner) == DialogResult.OK; }
    }
}
internal static class Ui
{
    internal static readonly Color Accent = Color.FromArgb(0x2A, 0x72, 0xB4);
    internal static readonly Color Muted = Color.FromArgb(0x5A, 0x60, 0x68);
    internal static readonly Color Err = Color.FromArgb(0xAA, 0x2D, 0x2D);
    internal static readonly Color Ok = Color.FromArgb(0x1E, 0x78, 0x3C);

    internal static Label Titre(Control host, string text, int y)
    {
        Label l = new Label();
        l.Text = text; l.Font = Dpi.Font("Segoe UI", 14, FontStyle.Bold); l.ForeColor = Accent;
        // y and the height are scaled with Dpi.S. The width is taken from the host as it is.
        l.Location = new Point(0, Dpi.S(y)); l.Size = new Size(host.Width, Dpi.S(32));
        host.Controls.Add(l);
        return l;
    }

    internal static Label Texte(Control host, string text, int y, int h)
    {
        Label l = new Label();
        l.Text = text; l.Location = new Point(0, Dpi.S(y)); l.Size = new Size(host.Width, Dpi.S(h));
        host.Controls.Add(l);
        return l;
    }

    internal static TextBox Champ(Control host, string label, int y, int w)
    {
        Label l = new Label();
        // The label sits 4 units lower than the field. The box starts at x 174, just after the
        // 170-wide label.
        l.Text = label; l.Location = new Point(0, Dpi.S(y + 4)); l.Size = new Size(Dpi.S(170), Dpi.S(22));
        host.Controls.Add(l);
        TextBox t = new TextBox();
        t.Location = new Point(Dpi.S(174), Dpi.S(y)); t.Size = new Size(Dpi.S(w), Dpi.S(26));
        host.Controls.Add(t);
        return t;
    }

    internal static Button Bouton(Control host, string text, int x, int y, int w)
    {
        Button b = new Button();
        b.Text = text; b.Location = new Point(Dpi.S(x), Dpi.S(y)); b.Size = new Size(Dpi.S(w), Dpi.S(30));
        host.Controls.Add(b);
        return b;
    }

    internal static Label Message(Control host, int y, int h)
    {
        Label l = new Label();
        l.Location = new Point(0, Dpi.S(y)); l.Size = new Size(host.Width, Dpi.S(h));
        l.ForeColor = Muted;
        host.Controls.Add(l);
        return l;
    }

    /// <summary>
    /// null text is shown as empty.
    /// </summary>
    internal static void Say(Label l, string text, Color c) { l.ForeColor = c; l.Text = text ?? String.Empty; }

    // Boîtes de dialogue courtes (renommage de médecin…).
    internal static string Demander(IWin32Window owner, string titre, string question, string valeur)
    {
        using (Form f = new Form())
        {
            f.Text = titre; f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MinimizeBox = false; f.MaximizeBox = false;
            f.StartPosition = FormStartPosition.CenterParent; f.Font = Dpi.Font("Segoe UI", 9.5f);
            f.ClientSize = new Size(Dpi.S(420), Dpi.S(140));
            Label q = new Label(); q.Text = question; q.Location = new Point(Dpi.S(14), Dpi.S(12)); q.Size = new Size(Dpi.S(392), Dpi.S(40)); f.Controls.Add(q);
            TextBox t = new TextBox(); t.Text = valeur ?? String.Empty; t.Location = new Point(Dpi.S(14), Dpi.S(56)); t.Size = new Size(Dpi.S(392), Dpi.S(26)); f.Controls.Add(t);
            Button ok = new Button(); ok.Text = "OK"; ok.DialogResult = DialogResult.OK; ok.Location = new Point(Dpi.S(240), Dpi.S(98)); ok.Size = new Size(Dpi.S(80), Dpi.S(30)); f.Controls.Add(ok);
            Button ko = new Button(); ko.Text = "Annuler"; ko.DialogResult = DialogResult.Cancel; ko.Location = new Point(Dpi.S(326), Dpi.S(98)); ko.Size = new Size(Dpi.S(80), Dpi.S(30)); f.Controls.Add(ko);
            f.AcceptButton = ok; f.CancelButton = ko;
            return f.ShowDialog(owner) == DialogResult.OK ? t.Text.Trim() : null;
        }
    }
}
