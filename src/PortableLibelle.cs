using System;
using System.Drawing;

// Libelle fixe dessine DANS la zone entouree (ex. « Portable : 06 ... » entoure d'un seul trait).

internal static partial class PortableSetup
{
    // Premier groupe de colonnes d'encre a gauche de la selection, suivi d'un vrai blanc :
    // c'est le libelle. Coordonnees ecran ; le pixel (0,0) de shot est virt.Location.
    public static bool LabelInside(Bitmap shot, Rectangle virt, Rectangle sel, out Rectangle label)
    {
        label = Rectangle.Empty;
        sel.Intersect(virt);
        int w = sel.Width, h = sel.Height;
        if (w < 12 || h < 6) return false;
        var g = PixelSig.Gray(shot, new Rectangle(sel.X - virt.X, sel.Y - virt.Y, w, h));
        int bg = Background(g, w, h);

        // Bords de case : lignes presque pleines puis colonnes presque pleines, ignorees.
        var ligne = new bool[h];
        int nl = 0;
        for (int y = 0; y < h; y++)
        {
            int n = 0;
            for (int x = 0; x < w; x++) if (Math.Abs(g[x, y] - bg) > 60) n++;
            ligne[y] = n <= w * 7 / 10;
            if (ligne[y]) nl++;
        }
        var col = new int[w];
        for (int x = 0; x < w; x++)
        {
            for (int y = 0; y < h; y++) if (ligne[y] && Math.Abs(g[x, y] - bg) > 60) col[x]++;
            if (col[x] > nl * 7 / 10) col[x] = 0;
        }
        int top = h, bot = -1;
        for (int y = 0; y < h; y++) if (ligne[y]) for (int x = 0; x < w; x++)
            if (col[x] > 0 && Math.Abs(g[x, y] - bg) > 60) { if (y < top) top = y; if (y > bot) bot = y; break; }
        if (bot < top) return false;

        // Blanc qui separe le libelle de la suite : lie a la hauteur du texte, pas de la selection.
        int gap = Math.Max(6, (bot - top + 1) * 6 / 10);
        int x1 = 0;
        while (x1 < w)
        {
            while (x1 < w && col[x1] == 0) x1++;
            if (x1 >= w) return false;
            int start = x1, end = x1, run = 0, ink = 0;
            while (x1 < w) { if (col[x1] > 0) { end = x1; run = 0; ink += col[x1]; } else { run++; if (run > gap) break; } x1++; }
            if (x1 >= w) return false;                 // pas de blanc apres : tout le contenu, pas un libelle
            if (end - start + 1 < 3 || ink < 20) continue; // trait vertical (bord de case) ou poussiere
            int t = h, b = -1;
            for (int x = start; x <= end; x++) for (int y = 0; y < h; y++)
                if (ligne[y] && col[x] > 0 && Math.Abs(g[x, y] - bg) > 60) { if (y < t) t = y; if (y > b) b = y; }
            if (b < t) return false;
            var r = Rectangle.FromLTRB(sel.X + start, sel.Y + t, sel.X + end + 1, sel.Y + b + 1);
            r.Inflate(2, 2); r.Intersect(sel);
            if (r.Width < 10 || r.Height < 6 || r.Width > w * 6 / 10) return false;
            label = r;
            return true;
        }
        return false;
    }
}
