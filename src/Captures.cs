/*
 * Produces the documentation screenshots by building the real forms with made-up data, placing
 * each one at the screen origin and copying that screen area to a PNG. Run first points the
 * installation and data folders at a temporary folder, then goes through a fixed list of screens
 * and deletes that folder in its finally block. Every form capture goes through Snap, which shows
 * the form, lets it paint, calls Verifier and then grabs the screen. Verifier adds to the static
 * Coupures counter, and Run returns 3 when that counter is not zero. EcranFictif sets _selFictive,
 * which the zone-overlay capture then reads.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Mode « captures » de l'assistant : produit les images de documentation
/// à partir des formulaires réels, avec des données fictives.
/// </summary>
internal static class Captures
{
    /// <summary>
    /// Fake mobile number used in the button windows and on the fake screen.
    /// </summary>
    public const string TelFictif = "06 39 98 12 34";
    /// <summary>
    /// Only EcranFictif sets this field, from the third row of the fake screen. In the using chain
    /// for capture 35, EcranFictif runs before DemoRendu reads the field.
    /// </summary>
    private static Rectangle _selFictive; // rectangle de sélection autour du portable fictif

    // Nombre de textes coupés ou de contrôles hors cadre détectés pendant la passe ;
    // le code de sortie vaut 3 s'il n'est pas nul.
    public static int Coupures;

    // Fichiers produits :
    // 00_installation · 01_bienvenue · 02_logiciel · 03_compte · 04_zones · 05_fenetre ·
    // 06_videos (+ _vide/_partiel/_rempli) · 07_fin · 09_ce_poste · 10_ajout_medecin ·
    // 11_association · 12_reperage_portable · 13_fenetre_boutons · 14_fenetre_2_boutons ·
    // 15_apercu_position · 16_reglages · 17_zones · 18_affichage · 20_taille_080…160 ·
    // 21_taille_140_agrandie · 22_taille_direct_120 · 30_fenetre_portable_lu ·
    // 31_fenetre_champ_vide · 32_fenetre_portable_saisi · 33_fenetre_portable_selectionne ·
    // 34_fenetre_saisie_invalide · 35_selection_en_cours · 36_menu_notification.
    public static int Run(string[] args)
    {
        // Only the second argument is read here. It names the output folder, and without it the
        // relative folder "captures" is used.
        string outDir = args.Length > 1 ? args[1] : "captures";
        Directory.CreateDirectory(outDir);
        // The first six hex characters of a new GUID give each run its own temporary folder.
        string root = Path.Combine(Path.GetTempPath(), "docface_cap_" + Guid.NewGuid().ToString("N").Substring(0, 6));
        // Both overrides are set before any form is built, so the forms find their installation
        // and data under the temporary folder.
        Installation.RootOverride = Path.Combine(root, "DocFace");   // installation temporaire
        Paths.DataOverride = Path.Combine(root, "data");             // données temporaires
        try
        {
            // — 0. Installation
            using (SetupForm inst = new SetupForm())
            {
                inst.Valeur = 60;
                Snap(inst, Path.Combine(outDir, "00_installation.png"));
            }

            // — 1–7. Pages de l'assistant —
            string[] pages = { "01_bienvenue", "02_logiciel", "03_compte", "04_zones", "05_fenetre", "06_videos", "07_fin" };
            for (int k = 0; k < pages.Length; k++)
            {
                // Each page gets a new wizard, so no page carries state from the one before it.
                using (WizardForm w = new WizardForm(WizardForm.StepBienvenue, true))
                {
                    PosteConfig c = w.Config;
                    c.LogicielId = "oplus"; c.LogicielNom = ""; c.LogicielProc = "cl"; c.LogicielCls = "gdkWindowToplevel";
                    // k >= 3 covers the pages 04_zones to 07_fin.
                    if (k >= 3)   // à partir de la page du compte : deux comptes
                    {
                        c.Medecins.Clear();
                        c.Medecins.Add(new MedecinPoste { Id = "11111111-a", Prenom = "Alice", Nom = "Exemple", Login = "ae", Abonnement = "essai" });
                        c.Medecins.Add(new MedecinPoste { Id = "22222222-b", Prenom = "Bruno", Nom = "Démo", Login = "bd", Abonnement = "actif" });
                    }
                    Logiciel.Apply(c);
                    // The delegate captures this copy, not the loop variable.
                    int step = k;
                    // Snap runs the delegate after the form is shown, so Go switches the page on a
                    // window that is already visible.
                    Snap(w, Path.Combine(outDir, pages[k] + ".png"), delegate { w.Go(step); });
                }
            }

            // — 9. Ce poste —
            PosteConfig pc = new PosteConfig();
            pc.LogicielId = "oplus"; pc.LogicielNom = ""; pc.LogicielProc = "cl"; pc.PosteNom = "BOX-2 – secretariat";
            pc.Medecins.Add(new MedecinPoste { Id = "1", Prenom = "Alice", Nom = "Exemple", Login = "ae", Abonnement = "essai" });
            pc.Medecins.Add(new MedecinPoste { Id = "2", Prenom = "Bruno", Nom = "Démo", Login = "bd", Abonnement = "actif" });
            MiseAJour.Etat = "DocFace est à jour.";
            using (PosteForm pf = new PosteForm(pc, true))
                Snap(pf, Path.Combine(outDir, "09_ce_poste.png"));

            // — 10. Ajoutez un médecin —
            using (AjoutMedecinForm am = new AjoutMedecinForm("x"))
                Snap(am, Path.Combine(outDir, "10_ajout_medecin.png"));

            // — 11–12. Association et repérage du portable —
            using (PairingForm pf = new PairingForm())
                Snap(pf, Path.Combine(outDir, "11_association.png"));
            using (SetupToast st = new SetupToast())
                Snap(st, Path.Combine(outDir, "12_reperage_portable.png"));

            // — 6 bis. Page des vidéos : vide, partielle, remplie —
            foreach (string etat in new[] { "vide", "partiel", "rempli" })
                using (WizardForm w = new WizardForm(WizardForm.StepBienvenue, true))
                {
                    PosteConfig c = w.Config;
                    c.LogicielId = "oplus"; c.LogicielNom = ""; c.LogicielProc = "cl"; c.LogicielCls = "gdkWindowToplevel";
                    Logiciel.Apply(c);
                    // Worked values: "vide" gives CatalogueDemo(0, 0), "partiel" gives (3, 2) and
                    // "rempli" gives (6, 10).
                    BoutonsConfig demo = CatalogueDemo(etat == "vide" ? 0 : etat == "partiel" ? 3 : 6, etat == "vide" ? 0 : etat == "partiel" ? 2 : 10);
                    // The page is changed and the catalogue loaded after Show. The capture shows
                    // the list as filled on a live window.
                    Snap(w, Path.Combine(outDir, "06_videos_" + etat + ".png"), delegate { w.Go(WizardForm.StepVideos); w.Choix.Charger(demo); });
                }

            // — 13–14, 30–34. Fenêtre des boutons : par défaut, agrandie, portable lu,
            //    champ vide, portable saisi, portable sélectionné, saisie invalide —
            string[] tous = { "Cataracte", "Glaucome", "DMLA", "Injection intravitréenne", "Décollement postérieur du vitré", "!Chirurgie réfractive" };
            string[] etendus = { "Sécheresse oculaire", "Strabisme de l’enfant", "Myopie", "Kératocône" };
            // Each variant uses a new BoxForm, with Demo set before DemoRemplir. The second
            // argument ("zone", "manuel", "selection") picks the source shown for the number.
            using (BoxForm box = new BoxForm())
            {
                box.Demo = true; box.DemoRemplir(TelFictif, "zone", tous); box.DemoEtendu(etendus);
                Snap(box, Path.Combine(outDir, "13_fenetre_boutons.png"));
            }
            using (BoxForm box = new BoxForm())
            {
                box.Demo = true; box.DemoRemplir(TelFictif, "zone", tous); box.DemoEtendu(etendus);
                box.Agrandir(true);
                Snap(box, Path.Combine(outDir, "14_fenetre_2_boutons.png"));
            }
            using (BoxForm box = new BoxForm())
            {
                box.Demo = true; box.DemoRemplir(TelFictif, "zone", tous);
                Snap(box, Path.Combine(outDir, "30_fenetre_portable_lu.png"));
            }
            using (BoxForm box = new BoxForm())
            {
                box.Demo = true; box.DemoRemplir("", "zone", tous);
                Snap(box, Path.Combine(outDir, "31_fenetre_champ_vide.png"));
            }
            using (BoxForm box = new BoxForm())
            {
                box.Demo = true; box.DemoRemplir(TelFictif, "manuel", tous);
                Snap(box, Path.Combine(outDir, "32_fenetre_portable_saisi.png"));
            }
            using (BoxForm box = new BoxForm())
            {
                box.Demo = true; box.DemoRemplir(TelFictif, "selection", tous);
                Snap(box, Path.Combine(outDir, "33_fenetre_portable_selectionne.png"));
            }
            using (BoxForm box = new BoxForm())
            {
                box.Demo = true; box.DemoRemplir("", "zone", tous);
                // The field is left empty first, so the typed number is the only content checked.
                box.DemoSaisie("05 39 98 12 34");   // numéro fixe : saisie invalide
                Snap(box, Path.Combine(outDir, "34_fenetre_saisie_invalide.png"));
            }

            // — 35. Sélection de zone en cours, sur un écran fictif —
            using (Bitmap ecran = EcranFictif(tous))
            using (ZoneOverlay zo = new ZoneOverlay(ecran, new Rectangle(0, 0, ecran.Width, ecran.Height),
                                                    "Tracez un rectangle sur le numéro de portable, puis relâchez.   Échap : annuler"))
            using (Bitmap rendu = zo.DemoRendu(_selFictive))
                rendu.Save(Path.Combine(outDir, "35_selection_en_cours.png"), ImageFormat.Png);

            // — 36. Menu de l'icône de notification, ouvert sur un fond uni —
            using (Form bureau = new Form())
            using (BoxForm box = new BoxForm())
            {
                box.Demo = true;
                // The menu is made from the box but shown over the plain "bureau" form. It is
                // closed and disposed after Snap returns, so it does not stay open over the next
                // captures.
                ContextMenuStrip menu = box.CreerMenuNotification();
                bureau.FormBorderStyle = FormBorderStyle.None;
                bureau.BackColor = Color.FromArgb(32, 44, 60);
                // 300 × 150 at 100 %, scaled with the display.
                bureau.ClientSize = new Size(Dpi.S(300), Dpi.S(150));
                Snap(bureau, Path.Combine(outDir, "36_menu_notification.png"), delegate
                {
                    menu.Show(bureau, new Point(Dpi.S(50), Dpi.S(24)));
                    // Lets the menu paint before Snap starts waiting.
                    Application.DoEvents();
                });
                menu.Close();
                menu.Dispose();
            }

            // — 16–17. Réglages et zones : poste à un compte —
            PosteConfig nc = new PosteConfig();
            nc.PosteNom = "Cabinet";
            nc.Medecins.Add(new MedecinPoste { Id = "a7", Prenom = "Claire", Nom = "Fictive", Login = "re", Abonnement = "essai" });
            // The settings and zones forms read this single-account configuration. It is set back
            // to null once the display form has been captured.
            PosteConfig.Current = nc;
            using (ReglagesForm rf = new ReglagesForm("re", "x", "Dr Claire Fictive", null))
                Snap(rf, Path.Combine(outDir, "16_reglages.png"));
            using (ZonesForm zf = new ZonesForm("re"))
                Snap(zf, Path.Combine(outDir, "17_zones.png"));

            // — 18. Affichage —
            BoutonsConfig vc = new BoutonsConfig();
            vc.Ok = true;
            string[][] aff = { new[] { "cataracte", "Cataracte (pré-opératoire)", "1" }, new[] { "dpv", "Décollement postérieur du vitré", "1" },
                               new[] { "dmla", "DMLA", "0" }, new[] { "glaucome", "Glaucome", "0" } };
            // Maps catalogue entry k to a Direct slot: cataracte → 0, dpv → 1, dmla → 3, glaucome
            // → 2.
            int[] cases = { 0, 1, 3, 2 };
            for (int k = 0; k < aff.Length; k++)
            {
                VideoInfo v = new VideoInfo { Slug = aff[k][0], Titre = aff[k][1], Disponible = aff[k][2] == "1" };
                // An entry is ready only when it is available, so DMLA and Glaucome appear not
                // ready.
                v.Pret = v.Disponible;
                vc.Catalogue.Add(v);
                // Direct gets a clone, not the same object as the catalogue entry.
                vc.Direct[cases[k]] = v.Clone();
            }
            using (SettingsForm sl = new SettingsForm("re", "x", vc))
                Snap(sl, Path.Combine(outDir, "18_affichage.png"));
            PosteConfig.Current = null;

            // — 15. Aperçu de la position —
            using (BoxForm bx = ApercuPosition.Creer())
                Snap(bx, Path.Combine(outDir, "15_apercu_position.png"));

            // — 20–22. Tailles de 80 à 160 %, 140 % agrandie, puis changement direct
            //    de taille jusqu'à 120 % —
            foreach (int pct in new[] { 80, 100, 120, 140, 160 })
            {
                // Fen.Taille must be set before the BoxForm is built. For example, pct 120 gives
                // 1.2 and the file "20_taille_120.png".
                Fen.Taille = pct / 100f;
                using (BoxForm box = new BoxForm())
                {
                    box.Demo = true; box.DemoRemplir(TelFictif, "zone", tous); box.DemoEtendu(etendus);
                    Snap(box, Path.Combine(outDir, "20_taille_" + pct.ToString("000") + ".png"));
                }
            }
            Fen.Taille = 1.40f;
            using (BoxForm box = new BoxForm())
            {
                box.Demo = true; box.DemoRemplir(TelFictif, "zone", tous); box.DemoEtendu(etendus);
                box.Agrandir(true);
                Snap(box, Path.Combine(outDir, "21_taille_140_agrandie.png"));
            }
            // The form is built at 100 %. Inside Snap it then goes to 160 % and straight to 120 %,
            // so Verifier and the capture check the layout after a resize on a shown window.
            Fen.Taille = 1.00f;
            using (BoxForm box = new BoxForm())
            {
                box.Demo = true; box.DemoRemplir(TelFictif, "zone", tous);
                Snap(box, Path.Combine(outDir, "22_taille_direct_120.png"), delegate
                {
                    box.AppliquerTaille(1.60f);   // passage direct de 160 % à 120 %
                    box.AppliquerTaille(1.20f);
                });
            }

            // Later code in the process then starts from the neutral size.
            Fen.Taille = 1f;  // état neutre
            // Prints the display scale; Dpi.F = 1.25 prints "125 %".
            Console.WriteLine("echelle " + (int)Math.Round(Dpi.F * 100f) + " % : " + Coupures + " texte(s) coupé(s) ou contrôle(s) hors cadre");
            Console.WriteLine("captures: " + outDir);
            // Any clipped text or out-of-frame control makes the whole pass return 3.
            return Coupures == 0 ? 0 : 3;
        }
        finally
        {
            // Errors from the delete are ignored, so cleanup never replaces the return value or an
            // exception from the try block.
            try { Directory.Delete(root, true); } catch { }
        }
    }

    // Écran fictif : fiche de téléphones et fenêtre de boutons, le portable étant
    // entouré par _selFictive.
    private static Bitmap EcranFictif(string[] dir6)
    {
        // 1180 × 560 at 100 %. Every size below goes through Dpi.S so the picture matches the
        // display scale.
        int w = Dpi.S(1180), h = Dpi.S(560);
        Bitmap b = new Bitmap(w, h);
        using (Graphics g = Graphics.FromImage(b))
        using (Font fb = new Font("Segoe UI", 10F))
        using (Font fh = new Font("Segoe UI", 10F, FontStyle.Bold))
        {
            g.Clear(Color.FromArgb(240, 242, 245));
            using (SolidBrush bandeau = new SolidBrush(Color.FromArgb(70, 86, 110))) g.FillRectangle(bandeau, 0, 0, w, Dpi.S(30));
            TextRenderer.DrawText(g, "Logiciel de consultation (exemple)", fb, new Point(Dpi.S(10), Dpi.S(6)), Color.White);
            Rectangle f = new Rectangle(Dpi.S(24), Dpi.S(60), Dpi.S(520), Dpi.S(190));
            g.FillRectangle(Brushes.White, f);
            g.DrawRectangle(Pens.Silver, f);
            TextRenderer.DrawText(g, "Téléphones", fh, new Point(f.X + Dpi.S(12), f.Y + Dpi.S(10)), Color.FromArgb(40, 40, 40));
            // Three rows, with the mobile last; only index 2 sets the selection.
            string[][] lignes = { new[] { "Personnel", "01 99 00 12 34" }, new[] { "Travail", "01 99 00 56 78" }, new[] { "Portable", TelFictif } };
            for (int k = 0; k < lignes.Length; k++)
            {
                // Row top is f.Y + 50 + k·42 at 100 %. For k = 2 that gives 60 + 50 + 84 = 194.
                int y = f.Y + Dpi.S(50) + k * Dpi.S(42);
                TextRenderer.DrawText(g, lignes[k][0], fb, new Point(f.X + Dpi.S(16), y + Dpi.S(5)), Color.FromArgb(70, 70, 70));
                Rectangle v = new Rectangle(f.X + Dpi.S(130), y, Dpi.S(220), Dpi.S(30));
                g.DrawRectangle(Pens.DarkGray, v);
                TextRenderer.DrawText(g, lignes[k][1], fb, new Point(v.X + Dpi.S(8), v.Y + Dpi.S(5)), Color.Black);
                // Grows the 220 × 30 field by 6 on each side, giving a 232 × 42 selection around
                // it.
                if (k == 2) _selFictive = Rectangle.Inflate(v, Dpi.S(6), Dpi.S(6));
            }
            // fenêtre de boutons fictive, à droite
            using (BoxForm box = new BoxForm())
            {
                // The phone field is empty, so the fake window does not show the number the user
                // is meant to select.
                box.Demo = true; box.DemoRemplir("", "zone", dir6);
                box.StartPosition = FormStartPosition.Manual;
                box.Location = new Point(0, 0);
                box.ShowInTaskbar = false;
                box.Show();
                box.ActiveControl = null;
                // About 600 ms of message pumping so the box is fully painted before the screen is
                // copied.
                for (int k = 0; k < 10; k++) { Application.DoEvents(); Thread.Sleep(60); }
                using (Bitmap img = new Bitmap(box.Width, box.Height))
                {
                    // Copies real screen pixels, so the box must be visible and uncovered at (0,
                    // 0).
                    using (Graphics ig = Graphics.FromImage(img))
                        ig.CopyFromScreen(box.Location, Point.Empty, box.Size);
                    // Pasted on the right side, 24 scaled pixels from the edge and 50 from the
                    // top.
                    g.DrawImage(img, w - box.Width - Dpi.S(24), Dpi.S(50));
                }
                box.Hide();
            }
        }
        return b;
    }

    // Catalogue fictif de 18 titres, dont deux indisponibles : nd boutons directs,
    // puis ne boutons étendus.
    public static BoutonsConfig CatalogueDemo(int nd, int ne)
    {
        // 18 titles. Indexes 7 and 17 are marked unavailable below.
        string[] titres = { "Cataracte (pré-opératoire)", "Glaucome", "DMLA", "Injection intravitréenne", "Décollement postérieur du vitré",
                            "Sécheresse oculaire", "Chirurgie réfractive", "Kératocône", "Strabisme de l’enfant", "Myopie",
                            "Presbytie", "Rétinopathie diabétique", "Conjonctivite", "Blépharite", "Chalazion", "Occlusion veineuse",
                            "Décollement de rétine", "Uvéite" };
        BoutonsConfig c = new BoutonsConfig();
        c.Ok = true;
        for (int k = 0; k < titres.Length; k++)
        {
            // Slugs are "v0" to "v17", in the same order as the titles.
            VideoInfo v = new VideoInfo { Slug = "v" + k, Titre = titres[k], Disponible = (k != 7 && k != 17) };
            v.Pret = v.Disponible;
            c.Catalogue.Add(v);
            // With nd = 3 and ne = 2, k 0–2 fill Direct[0–2] and k 3–4 fill Etendu[0–1]. The other
            // titles are only in the catalogue. With (6, 10), the unavailable index 7 ends up in
            // Etendu[1].
            if (k < nd) c.Direct[k] = v.Clone();
            else if (k < nd + ne) c.Etendu[k - nd] = v.Clone();
        }
        return c;
    }

    /// <summary>
    /// Après layout : aucun contrôle visible ne doit dépasser la zone cliente de son
    /// parent (hors panneaux à défilement automatique), et aucun texte ne doit être coupé.
    /// </summary>
    private static void Verifier(Control parent, string ecran)
    {
        foreach (Control c in parent.Controls)
        {
            if (!c.Visible) continue;
            // The +1 below allows a one-pixel overflow without counting it.
            Rectangle z = parent.ClientRectangle;
            // Dans un panneau à défilement automatique, dépasser n'est pas une faute.
            bool decouvrable = parent is ScrollableControl s && s.AutoScroll;
            if (!decouvrable && (c.Right > z.Width + 1 || c.Bottom > z.Height + 1))
            { Coupures++; Console.WriteLine("  HORS CADRE " + ecran + " : " + c.GetType().Name + " « " + Court(c.Text) + " » " + c.Bounds + " dans " + z.Size); }
            // Only these four control types with non-empty text are checked for clipped text.
            // AutoSize controls are skipped because they size to their own text.
            bool texte = (c is Label || c is Button || c is CheckBox || c is RadioButton) && !string.IsNullOrEmpty(c.Text);
            if (texte && !c.AutoSize)
            {
                // Une étiquette AutoEllipsis peut être tronquée sur une ligne sans faute.
                int marge = c is Button ? Dpi.S(8) : (c is CheckBox || c is RadioButton ? Dpi.S(20) : 0);
                Label lab = c as Label;
                bool ellips = lab != null && lab.AutoEllipsis;
                // Height the text needs when wrapped at the available width; the width is never
                // below 1.
                Size besoin = TextRenderer.MeasureText(c.Text, c.Font, new Size(Math.Max(1, c.Width - marge), int.MaxValue), TextFormatFlags.WordBreak);
                // Sur une ligne, on compare la largeur ; sinon la hauteur du texte replié.
                bool unLigne = c.Height < c.Font.Height * 2;
                Size natif = TextRenderer.MeasureText(c.Text, c.Font);
                // Example: a 100-pixel button leaves 92; a 95-pixel text is cut, since 95 > 100 −
                // 8 + 2.
                bool manque = unLigne ? (natif.Width > c.Width - marge + 2 && !ellips)
                                      : (besoin.Height > c.Height + 2);
                if (manque)
                { Coupures++; Console.WriteLine("  COUPÉ " + ecran + " : " + c.GetType().Name + " « " + Court(c.Text) + " » besoin " + (unLigne ? natif : besoin) + " dispo " + c.Size); }
            }
            // Boutons vidéo : le libellé est calculé au dessin ; Tronque signale un titre tronqué.
            if (c is VideoButton vb)
            {
                // Drawing into a bitmap runs the button's paint code, which sets Tronque for its
                // current size.
                using (Bitmap bmp = new Bitmap(Math.Max(1, vb.Width), Math.Max(1, vb.Height))) vb.DrawToBitmap(bmp, new Rectangle(Point.Empty, vb.Size));
                if (vb.Tronque) { Coupures++; Console.WriteLine("  TITRE TRONQUÉ " + ecran + " : « " + Court(vb.Text) + " » " + vb.Size); }
            }
            // Recursion runs only through visible controls, because hidden ones were skipped
            // above.
            Verifier(c, ecran);
        }
    }
    /// <summary>
    /// Turns line breaks into spaces and keeps at most 40 characters, plus an ellipsis; null gives
    /// "".
    /// </summary>
    private static string Court(string s) { s = (s ?? "").Replace("\r", " ").Replace("\n", " "); return s.Length > 40 ? s.Substring(0, 40) + "…" : s; }

    private static void Snap(Form f, string path) { Snap(f, path, null); }

    // afterShow : action appelée pendant que le formulaire est montré (menus contextuels).
    private static void Snap(Form f, string path, Action afterShow)
    {
        // The capture copies the screen at f.Bounds, so the form is put at (0, 0) and anything
        // covering it would appear in the image.
        f.StartPosition = FormStartPosition.Manual;
        f.Location = new Point(0, 0);
        f.ShowInTaskbar = false;
        f.Show();
        // The first pump lets the form paint before afterShow changes it.
        Application.DoEvents();
        if (afterShow != null) afterShow();
        // About 750 ms of waiting and pumping in total, so delayed painting and resizing are
        // finished before checking.
        Thread.Sleep(150);
        Application.DoEvents();
        for (int k = 0; k < 10; k++) { Application.DoEvents(); Thread.Sleep(60); }
        // The file name without extension, such as "13_fenetre_boutons", labels the problems
        // found.
        Verifier(f, Path.GetFileNameWithoutExtension(path));
        Rectangle r = f.Bounds;
        using (Bitmap b = new Bitmap(r.Width, r.Height))
        {
            using (Graphics g = Graphics.FromImage(b))
                g.CopyFromScreen(r.Location, Point.Empty, r.Size);
            b.Save(path, ImageFormat.Png);
        }
        // The form is only hidden here; the caller's using block disposes it.
        f.Hide();
    }
}
