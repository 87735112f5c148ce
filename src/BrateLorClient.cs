using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;

/// <summary>Une vidéo du catalogue du médecin.</summary>
internal sealed class VideoInfo
{
    public string Slug = string.Empty;
    public string Titre = string.Empty;
    public bool Disponible;
    public bool Pret;

    public VideoInfo Clone() { return (VideoInfo)MemberwiseClone(); }

    /// <summary>
    /// An empty title falls back to the slug, and a video that is not Disponible gets the " (à
    /// venir)" suffix. For example, a bare slot built from slug "x" reads "x (à venir)".
    /// </summary>
    public string Label() { return (string.IsNullOrEmpty(Titre) ? Slug : Titre) + (Disponible ? string.Empty : " (à venir)"); }
}

/// <summary>Boutons d'un médecin : catalogue, 6 boutons directs, 10 en vue agrandie.</summary>
internal sealed class BoutonsConfig
{
    public bool Ok;
    public int Http;
    public string Error;
    public List<VideoInfo> Catalogue = new List<VideoInfo>();
    /// <summary>
    /// Slots are positional and may stay null. Placer cuts the server lists to 6 and 10 entries.
    /// </summary>
    public VideoInfo[] Direct = new VideoInfo[6];
    public VideoInfo[] Etendu = new VideoInfo[10];
}

/// <summary>Client du serveur DocFace (ex-BrateLor) : JSON sous /api/, jeton du poste en Bearer.</summary>
internal static class BrateLorClient
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    public static string BaseUrl
    {
        get
        {
            PosteConfig c = PosteConfig.Current;
            // A configured server is used only when IsHttps accepts it; otherwise DefaultServer is
            // used. The trailing slash is removed so that "/api/..." can be appended directly.
            return (c != null && PosteConfig.IsHttps(c.Server) ? c.Server : PosteConfig.DefaultServer).TrimEnd('/');
        }
    }

    /// <summary>Faux seulement si le serveur n'a pas répondu ; les réponses 4xx/5xx sont lues aussi.</summary>
    public static bool Request(string method, string url, string token, string bodyJson, out int http, out string body, out string failure)
    {
        http = 0; body = null; failure = null;
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = 15000;
            req.ReadWriteTimeout = 15000;
            req.Accept = "application/json";
            req.UserAgent = "DocFace/" + AppVersion.Current;
            if (!string.IsNullOrEmpty(token)) req.Headers["Authorization"] = "Bearer " + token;
            if (bodyJson != null)
            {
                byte[] b = Encoding.UTF8.GetBytes(bodyJson);
                req.ContentType = "application/json; charset=utf-8";
                req.ContentLength = b.Length;
                using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException we) when (we.Response is HttpWebResponse) { resp = (HttpWebResponse)we.Response; }
            using (resp)
            using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                http = (int)resp.StatusCode;
                body = r.ReadToEnd();
            }
            return true;
        }
        catch (Exception ex) { failure = ex.GetType().Name; return false; }
    }

    public static Dictionary<string, object> AsDict(string json)
    {
        // Returns null for empty input, malformed JSON, or JSON whose top level is not an object,
        // such as an array or a string.
        if (string.IsNullOrEmpty(json)) return null;
        try { return Json.DeserializeObject(json) as Dictionary<string, object>; }
        catch { return null; }
    }

    public static string ExtractError(string json)
    {
        Dictionary<string, object> d = AsDict(json);
        return d != null && d.ContainsKey("error") && d["error"] != null ? Convert.ToString(d["error"]) : null;
    }

    public static BoutonsConfig GetBoutons(string token, string key) { return Boutons("GET", token, key, null); }

    public static BoutonsConfig PutBoutons(string token, string key, string[] direct, string[] etendu)
    {
        Dictionary<string, object> b = new Dictionary<string, object>();
        b["direct"] = direct; b["etendu"] = etendu;
        return Boutons("PUT", token, key, Json.Serialize(b));
    }

    /// <summary>Envoie la vidéo au portable du patient, au nom du médecin.</summary>
    public static ApiResult Envoyer(string token, string key, string slug, string telephone)
    {
        Dictionary<string, object> b = new Dictionary<string, object>();
        // The server id is sent here, not the local login key.
        b["medecin"] = MedecinId(key); b["video"] = slug; b["telephone"] = telephone;
        return InstallApi.Call("POST", "poste/envois", token, b);
    }

    /// <summary>Clé locale du médecin (login) → identifiant serveur, par la configuration du poste.</summary>
    static string MedecinId(string key)
    {
        MedecinPoste m = PosteConfig.Current != null ? PosteConfig.Current.ByKey(key) : null;
        // Without a poste configuration or a matching doctor, the key itself is sent as the id.
        return m != null ? m.Id : key;
    }

    static BoutonsConfig Boutons(string method, string token, string key, string body)
    {
        BoutonsConfig c = new BoutonsConfig();
        int http; string json, failure;
        string url = BaseUrl + "/api/poste/boutons?medecin=" + Uri.EscapeDataString(MedecinId(key) ?? string.Empty);
        // On a network failure, Http stays 0 and Error is "reseau".
        if (!Request(method, url, token, body, out http, out json, out failure)) { c.Error = "reseau"; return c; }
        c.Http = http;
        Dictionary<string, object> d = AsDict(json);
        // Success needs a 2xx status and "ok" equal to the boolean true; a string "true" or the
        // number 1 does not count.
        c.Ok = http >= 200 && http < 300 && d != null && d.ContainsKey("ok") && true.Equals(d["ok"]);
        // The server's error text comes first, otherwise "http_" plus the status, for example
        // "http_404".
        if (!c.Ok) { c.Error = ExtractError(json) ?? "http_" + http; return c; }
        if (d.ContainsKey("catalogue") && d["catalogue"] is IEnumerable)
            foreach (object o in (IEnumerable)d["catalogue"])
            {
                IDictionary v = o as IDictionary;
                if (v == null) continue;
                // A missing slug or titre becomes an empty string. Disponible and Pret are true
                // only for a JSON boolean true.
                c.Catalogue.Add(new VideoInfo { Slug = Convert.ToString(v["slug"]), Titre = Convert.ToString(v["titre"]),
                    Disponible = true.Equals(v["disponible"]), Pret = true.Equals(v["pret"]) });
            }
        Placer(d, "direct", c.Direct, c.Catalogue);
        Placer(d, "etendu", c.Etendu, c.Catalogue);
        return c;
    }

    static void Placer(Dictionary<string, object> d, string nom, VideoInfo[] cases, List<VideoInfo> catalogue)
    {
        IList l = d.ContainsKey(nom) ? d[nom] as IList : null;
        for (int i = 0; l != null && i < l.Count && i < cases.Length; i++)
        {
            string slug = l[i] as string;
            if (slug == null) continue;
            VideoInfo v = catalogue.Find(x => x.Slug == slug);
            // Each slot gets its own copy, so changing a slot never alters the catalogue entry. A
            // slug absent from the catalogue still fills its slot with a bare entry that is not
            // Disponible. Non-string items leave the slot untouched.
            cases[i] = v != null ? v.Clone() : new VideoInfo { Slug = slug };
        }
    }
}

/// <summary>Jeton du poste, chiffré pour l'utilisateur Windows (DPAPI) — jamais dans poste.xml.</summary>
internal static class SecretStore
{
    /// <summary>
    /// Must be identical in SaveToken and LoadToken. Changing it makes existing files
    /// undecryptable, and LoadToken then returns null.
    /// </summary>
    static readonly byte[] Entropie = Encoding.UTF8.GetBytes("DocFace.poste");

    static string FilePath() { return Path.Combine(Paths.DataDir(), "secret", "bratelor_poste.xml"); }

    public static void SaveToken(string token)
    {
        // CurrentUser scope means another Windows account cannot decrypt this file.
        byte[] chiffre = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropie, DataProtectionScope.CurrentUser);
        XmlDocument doc = new XmlDocument();
        XmlElement e = doc.CreateElement("secret");
        e.SetAttribute("jeton", Convert.ToBase64String(chiffre));
        doc.AppendChild(e);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath()));
        doc.Save(FilePath());
    }

    public static string LoadToken()
    {
        try
        {
            if (!File.Exists(FilePath())) return null;
            XmlDocument doc = new XmlDocument();
            // No external resource is resolved while loading the file.
            doc.XmlResolver = null;
            doc.Load(FilePath());
            byte[] clair = ProtectedData.Unprotect(Convert.FromBase64String(doc.DocumentElement.GetAttribute("jeton")), Entropie, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(clair);
        }
        catch { return null; }
    }

    /// <summary>
    /// Reads and decrypts the file on every call.
    /// </summary>
    public static bool HasToken() { return !string.IsNullOrEmpty(LoadToken()); }
}

internal static class Messages
{
    /// <summary>Texte français d'une erreur du serveur.</summary>
    public static string ApiError(int http, string error)
    {
        // Uses the same fallback codes as Boutons: a null error with http 0 gives "reseau", and
        // with 503 gives "http_503".
        return Textes.Erreur(new ApiResult { Http = http, Error = error ?? (http > 0 ? "http_" + http : "reseau") });
    }
}
