/// <summary>
/// Logiciel métier que ce poste connaît — désigné par son processus
/// (pour vérifier qu'il tourne) et par sa fenêtre (pour suivre le bon cabinet).
/// </summary>
static class Logiciel
{
    public const string Affiche = "votre logiciel métier";

    public static string Id = ProfilsLogiciel.Pilote.Id;
    public static string Nom = string.Empty;
    public static string Proc = ProfilsLogiciel.Pilote.Proc;
    public static string Cls = ProfilsLogiciel.Pilote.Cls;
    public static string MotifLogin = ProfilsLogiciel.Pilote.MotifLogin;
    public static bool BandeauParDefaut = true;

    /// <summary>Le profil choisi dans ce build offre-t-il une détection interne ?</summary>
    public static bool ProfilInterne { get { return ProfilsLogiciel.ParId(Id) != null; } }

    public static void Apply(PosteConfig c)
    {
        // Without a process name, the config is ignored and the pilot profile values stay.
        if (c == null || string.IsNullOrEmpty(c.LogicielProc)) return;
        ProfilLogiciel profil = ProfilsLogiciel.ParProcessus(c.LogicielProc);
        // An explicit id wins, then the profile found for the process, then "autre".
        Id = string.IsNullOrEmpty(c.LogicielId) ? (profil != null ? profil.Id : "autre") : c.LogicielId;
        Nom = c.LogicielNom ?? string.Empty;
        Proc = c.LogicielProc;
        Cls = !string.IsNullOrEmpty(c.LogicielCls) ? c.LogicielCls
            : (profil != null ? profil.Cls : string.Empty);
        // Only null falls back to the profile here. An empty string is kept, unlike Cls where
        // empty falls back.
        MotifLogin = c.MotifLogin != null ? c.MotifLogin : (profil != null ? profil.MotifLogin : string.Empty);
        if (!ProfilsLogiciel.MotifValide(MotifLogin)) MotifLogin = string.Empty;
        // This comes only from a known profile, so an unknown process gives false.
        BandeauParDefaut = profil != null && profil.BandeauParDefaut;
    }
}
