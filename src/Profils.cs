using System;
using System.Text.RegularExpressions;

/// <summary>
/// Profils de logiciel : identification par processus,
/// fenetre principale, motif de login et position par defaut du bandeau.
/// </summary>
internal sealed class ProfilLogiciel
{
    public string Id = string.Empty;
    public string Proc = string.Empty;
    public string Cls = string.Empty;
    public string MotifLogin = string.Empty;
    /// <summary>Bandeau place a sa position par defaut.</summary>
    public bool BandeauParDefaut;
}

internal static class ProfilsLogiciel
{
    static ProfilLogiciel Make(string id, string proc, string cls, string motif, bool bandeau)
    {
        return new ProfilLogiciel { Id = id, Proc = proc, Cls = cls, MotifLogin = motif, BandeauParDefaut = bandeau };
    }

    public static readonly ProfilLogiciel Pilote = Make(
        "oplus", "cl", @"gdkWindowToplevel", @"(?<![A-Za-z0-9])(?<login>[A-Za-z]{1,8})_-", true);

    public static readonly ProfilLogiciel[] Tous = new ProfilLogiciel[] { Pilote };

    public static ProfilLogiciel ParProcessus(string proc)
    {
        foreach (var p in Tous)
            if (string.Equals(p.Proc, proc, StringComparison.OrdinalIgnoreCase)) return p;
        return null;
    }

    public static ProfilLogiciel ParId(string id)
    {
        foreach (var p in Tous)
            if (string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase)) return p;
        return null;
    }

    /// <summary>
    /// Motif accepte : vide, ou une expression reguliere valide contenant le groupe nomme (?&lt;login&gt;...),
    /// compilee avec un delai maximal de 200 ms (anti-blocage).
    /// </summary>
    public static bool MotifValide(string motif)
    {
        if (string.IsNullOrEmpty(motif)) return true;
        if (motif.IndexOf("(?<login>", StringComparison.Ordinal) < 0) return false;
        try
        {
            new Regex(motif, RegexOptions.None, TimeSpan.FromMilliseconds(200));
            return true;
        }
        catch { return false; }
    }
}
