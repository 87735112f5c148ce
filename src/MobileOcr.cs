using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

/// <summary>
/// Extraction des numéros de téléphone français d'un texte lu par OCR, et choix du portable.
///
/// Chaque ligne est découpée en groupes de chiffres ; les séparateurs ordinaires (espace, point,
/// tiret, slash, parenthèses...) marquent des bornes possibles de numéro. Une lettre isolée proche
/// d'un chiffre (O, o → 0 ; l, I, | → 1) est prise pour un chiffre, et le numéro qui la contient est
/// marqué comme reconstitué. Les préfixes +33, 0033 et 33 sont ramenés au format national à dix chiffres.
/// </summary>
internal static class MobileOcr
{
    internal sealed class Numero
    {
        /// <summary>Numéro au format national, dix chiffres.</summary>
        public string National;
        /// <summary>Portable 06 ou 07.</summary>
        public bool Portable;
        /// <summary>Au moins un chiffre du numéro vient d'une lettre lue par l'OCR.</summary>
        public bool Reconstitue;
        /// <summary>La ligne où ce numéro a été lu porte un libellé de portable.</summary>
        public bool LignePortable;
        /// <summary>La ligne de l'image où ce numéro a été lu.</summary>
        public int Ligne;
    }

    public static string Extract(string raw)
    {
        bool clean;
        return Extract(raw, out clean);
    }

    /// <summary>
    /// Le portable lu : de préférence celui d'une ligne portant un libellé de portable, sinon le
    /// premier portable trouvé ; null s'il n'y en a aucun. <paramref name="clean"/> est faux si du
    /// texte parasite s'est intercalé ou si un numéro a été reconstitué à partir d'une lettre.
    /// </summary>
    public static string Extract(string raw, out bool clean)
    {
        clean = false;
        bool parasite;
        List<Numero> tous = Tous(raw, out parasite);
        Numero retenu = null;
        foreach (Numero n in tous) if (n.Portable && n.LignePortable) { retenu = n; break; }
        if (retenu == null) foreach (Numero n in tous) if (n.Portable) { retenu = n; break; }
        if (retenu == null) return null;
        bool reconstitue = false;
        foreach (Numero n in tous) if (n.Reconstitue) reconstitue = true;
        clean = !parasite && !reconstitue;
        return retenu.National;
    }

    /// <summary>
    /// Tous les numéros lus dans le texte, ligne par ligne, avec leur ligne et son libellé éventuel.
    /// </summary>
    public static List<Numero> Tous(string raw)
    {
        bool parasite;
        return Tous(raw, out parasite);
    }

    /// <param name="parasite">Vrai si du texte non reconnu comme numéro s’est intercalé dans un numéro.</param>
    public static List<Numero> Tous(string raw, out bool parasite)
    {
        parasite = false;
        List<Numero> resultat = new List<Numero>();
        if (string.IsNullOrEmpty(raw)) return resultat;
        string[] lignes = raw.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        for (int li = 0; li < lignes.Length; li++)
        {
            string ligne = lignes[li];
            bool labelPortable = LibellePortable(ligne);
            foreach (Groupe g in Groupes(ligne))
            {
                bool parasiteGroupe;
                foreach (Numero n in Decouper(g, out parasiteGroupe))
                {
                    n.Ligne = li;
                    n.LignePortable = labelPortable;
                    resultat.Add(n);
                }
                if (parasiteGroupe) parasite = true;
            }
        }
        return resultat;
    }

    static bool LibellePortable(string ligne)
    {
        // Le test replie les accents, passe en minuscules et refuse les mots qui ne sont pas
        // entourés de limites de texte.
        string plie = ligne.Normalize(NormalizationForm.FormD);
        StringBuilder sb = new StringBuilder();
        foreach (char c in plie)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return System.Text.RegularExpressions.Regex.IsMatch(
            sb.ToString(), "(?<![a-z])(portable|mobile|gsm|cellulaire|cell|port)(?![a-z])");
    }

    // --- groupage ----------------------------------------------------------------

    /// <summary>Une suite de chiffres d’une même ligne, avec les endroits où l’OCR avait coupé.</summary>
    sealed class Groupe
    {
        public readonly StringBuilder Chiffres = new StringBuilder();
        /// <summary>Indices (en chiffres) où un séparateur a été lu : une frontière possible de numéro.</summary>
        public readonly List<int> Bornes = new List<int>();
        /// <summary>Pour chaque chiffre, s’il vient d’une lettre (O, o, l, I, |) et non d’un chiffre réel.</summary>
        public readonly List<bool> Lettre = new List<bool>();
        /// <summary>Le signe + littéral qui introduit l’indicatif +33.</summary>
        public bool Plus;
    }

    /// <summary>
    /// Groupe les chiffres d’une ligne. Les séparateurs ordinaires (espace, point, tiret, slash)
    /// sont des bornes. Une lettre seule est mappée en chiffre (O, o → 0 ; l, I, | → 1) si un
    /// chiffre la précède ou la suit ; elle est alors consignée dans Lettre[]. Toute autre lettre
    /// ou tout autre caractère coupe le groupe.
    /// </summary>
    static List<Groupe> Groupes(string raw)
    {
        List<Groupe> groupes = new List<Groupe>();
        Groupe g = null;
        bool nouveau = true;
        int i = 0;
        int n = raw.Length;
        while (i < n)
        {
            char c = raw[i];
            if (IsLetterLike(c))
            {
                int fin = i;
                while (fin < n && IsLetterLike(raw[fin])) fin++;
                // Lettre seule voisine d'un chiffre.
                if (fin - i == 1 && Mappable(c) && (DigitNear(raw, i - 1, -1) || DigitNear(raw, fin, 1)))
                {
                    if (g == null) { g = new Groupe(); groupes.Add(g); nouveau = true; }
                    Ajouter(g, Map(c), true, ref nouveau);
                    i = fin;
                    continue;
                }
                g = null; nouveau = true;
                i = fin;
                continue;
            }
            if (c >= '0' && c <= '9')
            {
                if (g == null) { g = new Groupe(); groupes.Add(g); nouveau = true; }
                Ajouter(g, c, false, ref nouveau);
            }
            else if (c == '+')
            {
                g = new Groupe(); groupes.Add(g);
                g.Plus = true;
                nouveau = true;
            }
            else if (c == ' ' || c == '\t' || c == '.' || c == '-' || c == '/' || c == '('
                || c == ')' || c == '\u00A0' || c == '\u202F' || c == '_' || c == '\u00B7')
            {
                nouveau = true;
            }
            else
            {
                g = null; nouveau = true;
            }
            i++;
        }
        return groupes;
    }

    static void Ajouter(Groupe g, char d, bool lettre, ref bool nouveau)
    {
        if (nouveau)
        {
            g.Bornes.Add(g.Chiffres.Length);
            nouveau = false;
        }
        g.Chiffres.Append(d);
        g.Lettre.Add(lettre);
    }

    // --- découpage ---------------------------------------------------------------

    static List<Numero> Decouper(Groupe g, out bool parasite)
    {
        parasite = false;
        List<Numero> resultat = new List<Numero>();
        string d = g.Chiffres.ToString();
        HashSet<int> bornes = new HashSet<int>(g.Bornes);
        bornes.Add(d.Length);
        int p = 0;
        while (p < d.Length)
        {
            int fin;
            string national = NumeroA(d, p, g.Plus && p == 0, bornes, out fin);
            if (national != null)
            {
                Numero n = new Numero();
                n.National = national;
                n.Portable = national[1] == '6' || national[1] == '7';
                for (int q = p; q < fin; q++)
                    if (g.Lettre[q]) n.Reconstitue = true;
                resultat.Add(n);
                p = fin;
            }
            else
            {
                parasite = true;
                // Avancer jusqu’à la prochaine borne.
                int q = p + 1;
                while (q < d.Length && !bornes.Contains(q)) q++;
                p = q;
            }
        }
        return resultat;
    }

    /// <summary>Tente un numéro à partir de la position p ; renvoie son format national et la position de fin.</summary>
    static string NumeroA(string d, int p, bool plus, HashSet<int> bornes, out int fin)
    {
        fin = p;
        // Ordre des préfixes : +33 (France), 0033, 33 seul en début de groupe, puis le 0 national.
        List<int> prefixes = new List<int>();
        if (plus && Commence(d, p, "33")) prefixes.Add(2);
        else if (Commence(d, p, "0033")) prefixes.Add(4);
        else if (Commence(d, p, "33") && p == 0) prefixes.Add(2);
        if (Commence(d, p, "0")) prefixes.Add(0);
        foreach (int pre in prefixes)
        {
            if (pre == 0)
            {
                if (Prend(d, p, 10, bornes, out fin) && d[p + 1] != '0') return d.Substring(p, 10);
            }
            else
            {
                int q = p + pre;
                // Après l'indicatif, un 0 national suivi de neuf chiffres est essayé d'abord,
                // puis neuf chiffres sans 0.
                if (q < d.Length && d[q] == '0' && Prend(d, q, 10, bornes, out fin) && d[q + 1] != '0')
                    return d.Substring(q, 10);
                if (Prend(d, q, 9, bornes, out fin) && d[q] != '0') return "0" + d.Substring(q, 9);
            }
        }
        return null;
    }

    static bool Commence(string d, int p, string pre)
    {
        return p + pre.Length <= d.Length && string.CompareOrdinal(d, p, pre, 0, pre.Length) == 0;
    }

    /// <summary>Vrai si les len chiffres à partir de s tiennent dans le groupe et finissent sur une borne.</summary>
    static bool Prend(string d, int s, int len, HashSet<int> bornes, out int fin)
    {
        fin = s + len;
        return fin <= d.Length && bornes.Contains(fin);
    }

    // --- chiffres -----------------------------------------------------------------

    static bool IsLetterLike(char c)
    {
        return char.IsLetter(c) || c == '|';
    }

    static bool Mappable(char c)
    {
        return c == 'O' || c == 'o' || c == 'l' || c == 'I' || c == '|';
    }

    static char Map(char c)
    {
        return (c == 'O' || c == 'o') ? '0' : '1';
    }

    /// <summary>
    /// Vrai s’il y a un chiffre à partir de start dans la direction dir, en sautant les espaces,
    /// points, tirets et espaces insécables.
    /// </summary>
    static bool DigitNear(string s, int start, int dir)
    {
        int i = start;
        while (i >= 0 && i < s.Length && (s[i] == ' ' || s[i] == '.' || s[i] == '-' || s[i] == '\u00A0')) i += dir;
        return i >= 0 && i < s.Length && s[i] >= '0' && s[i] <= '9';
    }
}

/// <summary>
/// Zone physique du champ « Portable » et de son libellé « Portable : ».
/// </summary>
internal sealed class PortableConfig
{
    public bool WinIsMain;
    public Rectangle Zone;         // champ de saisie du numéro
    public Rectangle Label;        // le mot « Portable » et sa ponctuation
    public ulong LabelHash;        // empreinte du libellé au calibrage
    public int LabelMean;          // luminance moyenne du libellé
    public string Login = string.Empty;
    public string Mode = "window";
    public string ProcName = string.Empty;     // processus du logiciel médical (hérité sinon)
    public string WinClass = string.Empty;
    public string LabelKeyword = string.Empty; // mot-clé du libellé
    public int WinW;
    public int WinH;
    public string CreatedLocal = string.Empty;
}

/// <summary>Numéros de portable français saisis à la main : forme nationale et affichage.</summary>
internal static class PhoneFr
{
    /// <summary>"06xxxxxxxx" ou "07xxxxxxxx" quels que soient les espaces et le préfixe +33 / 0033 / 33 ; sinon null.</summary>
    public static string NormalizeMobile(string s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        StringBuilder sb = new StringBuilder();
        foreach (char c in s) if (c >= '0' && c <= '9') sb.Append(c);
        string d = sb.ToString();
        if (d.StartsWith("0033")) d = d.Substring(4);
        else if (d.StartsWith("33") && d.Length > 10) d = d.Substring(2);
        if (d.Length == 9) d = "0" + d;
        return d.Length == 10 && (d.StartsWith("06") || d.StartsWith("07")) ? d : null;
    }

    /// <summary>"06 12 34 56 78".</summary>
    public static string Display(string s)
    {
        string n = NormalizeMobile(s);
        if (n == null) return s ?? string.Empty;
        return n.Substring(0, 2) + " " + n.Substring(2, 2) + " " + n.Substring(4, 2) + " " + n.Substring(6, 2) + " " + n.Substring(8, 2);
    }
}
