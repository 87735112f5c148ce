/*
 * Keeps the small window's scale as a whole percentage in a text file and notifies listeners when
 * it changes. Charger parses the file with the invariant culture and returns 1 when the file is
 * absent, unreadable or not an integer. Choisir sets Fen.Taille, saves it and raises Changee.
 * Libelle turns a scale into a menu label.
 */
using System;
using System.Globalization;
using System.IO;

/// <summary>
/// Échelle de la petite fenêtre (réglage poste, config/taille.txt : pourcentage).
/// </summary>
static class FenetreTaille
{
    /// <summary>Niveaux du menu clic droit, dans l'ordre (pourcentage, libellé).</summary>
    public static readonly int[] Choix = { 80, 100, 120, 140 };
    /// <summary>
    /// Matched to Choix by index, so both arrays must keep the same length and order.
    /// </summary>
    public static readonly string[] Noms = { "Petite", "Normale", "Grande", "Très grande" };

    public static event Action Changee;

    static string FilePath() { return Path.Combine(Paths.ConfigDir(), "taille.txt"); }

    public static float Charger()
    {
        try
        {
            if (!File.Exists(FilePath())) return 1f;
            int pct;
            if (int.TryParse(File.ReadAllText(FilePath()).Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out pct))
                return Fen.Borner(pct / 100f);
        }
        catch { }
        return 1f;
    }

    public static void Enregistrer(float t)
    {
        t = Fen.Borner(t);
        try
        {
            // A scale of 1.2 is written as "120".
            File.WriteAllText(FilePath(), ((int)Math.Round(t * 100f)).ToString(CultureInfo.InvariantCulture));
        }
        catch { }
    }

    public static void Choisir(float t)
    {
        Fen.Taille = t;
        Enregistrer(Fen.Taille);
        // The handler is copied to a local before the null check. Exceptions thrown by subscribers
        // are ignored.
        Action h = Changee;
        if (h != null)
        {
            try { h(); } catch { }
        }
    }

    public static string Libelle(float t)
    {
        int pct = (int)Math.Round(Fen.Borner(t) * 100);
        for (int i = 0; i < Choix.Length; i++)
            if (Choix[i] == pct) return Noms[i] + " (" + pct + " %)";
        // A percentage not found in Choix, such as 110, gives "Personnalisée (110 %)".
        return "Personnalisée (" + pct + " %)";
    }
}
