/*
 * Runs a fixed series of checks and gathers one result line per check in a StringBuilder, which is
 * appended at the end to selftest.log under the logs directory. Phone-number extraction is checked
 * on fixed strings, then capture and hashing are timed, and synthetic bitmaps are sent through
 * label detection and the OCR paths. It ends with phone display formatting and live reads of the
 * running software. Checks that need the OCR helper run only when it reports itself available, and
 * the helper is stopped before the log is written. Results are logged as counts or ok/fail and are
 * not asserted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// Auto-verification des livrables portables (pas de vrai logiciel necessaire),
/// lancee par l'argument --selftest ; resultats ajoutes a selftest.log.
/// </summary>
internal static class SelfTest
{
    public static void Run()
    {
        var log = new StringBuilder();
        // The header uses local time with its UTC offset, so entries from runs in different time
        // zones can still be ordered.
        log.AppendLine(DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") + " selftest");

        // 1) Normalisation publique : (entree sale, attendu ou null)
        var norm = new string[,]
        {
            { "06 12 34 56 78", "ok" }, { "O6.12.34.56.78", "ok" }, { "+33 6 12 34 56 78", "ok" },
            { "+33 (0)7 12 34 56 78", "ok" }, { "Tel: 07-12-34-56-78", "ok" }, { "Portable 06 l2 34 56 78", "ok" },
            { "02 98 12 34 56", "null" }, { "06 12 34 56", "null" }, { "06 12 34 56 78 / 07 11 11 11 11", "ok" },
            { "0033612345678", "ok" }
        };
        // Each case is a pass when acceptance, meaning a non-null result from Extract, matches the
        // expected "ok" or "null". Only failing case indexes are logged, followed by a
        // passed/total summary.
        int okN = 0;
        for (int i = 0; i < norm.GetLength(0); i++)
        {
            var pr = MobileOcr.Extract(norm[i, 0]);
            bool expOk = norm[i, 1] == "ok";
            bool gotOk = pr != null;
            if (expOk == gotOk) okN++;
            else log.AppendLine("  normalize_case_" + i + "=FAIL");
        }
        log.AppendLine("  normalize=" + okN + "/" + norm.GetLength(0));

        // 2) Regle propre : seules les lectures nettes sont acceptees
        var clean = new string[,]
        {
            { "06 12 34 56 78", "ok" }, { "O6 12 34 56 78", "null" },
            { "06 12 34 56 78 9", "null" }, { "Portable 06.12.34.56.78", "ok" }, { "+33 6 12 34 56 78", "ok" },
        };
        int cleanN = 0;
        for (int i = 0; i < clean.GetLength(0); i++)
        {
            // Only the clean flag is compared here. The extracted value is discarded, so a number
            // can be extractable yet still fail the clean rule, as with a letter O in place of a
            // zero.
            bool c2; MobileOcr.Extract(clean[i, 0], out c2);
            if ((clean[i, 1] == "ok") == c2) cleanN++;
            else log.AppendLine("  clean_case_" + i + "=FAIL");
        }
        log.AppendLine("  clean_rule=" + cleanN + "/" + clean.GetLength(0));

        // 3) Empreinte compacte : 50 captures d'une zone 100x22
        var sw = Stopwatch.StartNew();
        for (int i = 0; i < 50; i++)
        {
            using (var snap = PixelSig.Capture(new Rectangle(0, 0, 100, 22)))
            { int g; PixelSig.DHash(snap, out g); }
        }
        // Multiplying before dividing keeps sub-tick precision and gives the mean microseconds per
        // capture plus hash. For example, 500000 ticks at a frequency of 10000000 gives
        // 500000*1000000/10000000 = 50000, and 50000/50 = 1000 us.
        log.AppendLine("  fingerprint_us=" + sw.ElapsedTicks * 1000000L / Stopwatch.Frequency / 50L);

        // 4) Helper OCR : disponibilite puis lectures synthetiques
        bool hasH = OcrHelper.Available();
        log.AppendLine("  ocr_helper=" + (hasH ? "ok" : "fail"));
        // The bitmap mimics a form row: a "Domicile" label at x=10, a "Portable :" label at x=250,
        // and a white bordered field from x=340 to 500 holding the number at x=350.
        using (var dummy = new Bitmap(640, 60, PixelFormat.Format24bppRgb))
        {
            using (var g = Graphics.FromImage(dummy))
            using (var f = new Font("Segoe UI", 10f))
            {
                g.Clear(Color.FromArgb(240, 240, 240));
                TextRenderer.DrawText(g, "Domicile", f, new Point(10, 20), Color.Black);
                TextRenderer.DrawText(g, "Portable :", f, new Point(250, 20), Color.Black);
                using (var white = new SolidBrush(Color.White)) g.FillRectangle(white, 340, 14, 160, 30);
                g.DrawRectangle(Pens.Gray, 340, 14, 160, 30);
                TextRenderer.DrawText(g, "06 12 34 56 78", f, new Point(350, 20), Color.Black);
            }
            var bounds = new Rectangle(0, 0, dummy.Width, dummy.Height);
            // This zone sits just inside the field border, at 344..494 by 16..42.
            var zone = new Rectangle(344, 16, 150, 26);
            Rectangle lab;
            // The whole image is passed as both bounding rectangles, so the label search is
            // limited only by the bitmap itself.
            bool found = PortableSetup.FindLabel(dummy, bounds, bounds, zone, out lab);
            log.AppendLine("  label_detect=" + (found ? "ok" : "fail") + (found ? " x=" + lab.X + " w=" + lab.Width : ""));
            if (hasH)
            {
                bool ocr;
                var fake = new StringBuilder();
                bool hasMob = PortableSetup.ZoneHasMobile(dummy, bounds, zone, out ocr, fake);
                log.AppendLine("  synthetic_mobile=" + (hasMob ? "ok" : "fail") + fake);
                // The builder is cleared so each log line carries only the diagnostics of its own
                // call.
                fake.Length = 0;
                // The tight zone (348..448) cuts into the digits. The loose zone (330..530 by
                // 8..52) takes in the field border and the background around it.
                bool tight = PortableSetup.ZoneHasMobile(dummy, bounds, new Rectangle(348, 19, 100, 18), out ocr, fake);
                log.AppendLine("  synthetic_mobile_tight=" + (tight ? "ok" : "fail") + fake);
                fake.Length = 0;
                bool loose = PortableSetup.ZoneHasMobile(dummy, bounds, new Rectangle(330, 8, 200, 44), out ocr, fake);
                log.AppendLine("  synthetic_mobile_loose=" + (loose ? "ok" : "fail") + fake);
                // This band spans x=240..510, covering both the "Portable :" label and the field.
                using (var band = dummy.Clone(new Rectangle(240, 10, 270, 40), PixelFormat.Format32bppArgb))
                {
                    string txtR = BandOcr.Recognize(band);
                    log.AppendLine("  band_ocr_via_helper=" + (string.IsNullOrEmpty(txtR) ? "empty" : "ok"));
                }
            }
            // Empreinte compacte : memes bandes entre saisies, differente selon le contenu
            using (var st1 = dummy.Clone(new Rectangle(250, 18, 80, 22), PixelFormat.Format32bppArgb))
            using (var st2 = dummy.Clone(new Rectangle(250, 18, 80, 22), PixelFormat.Format32bppArgb))
            using (var str = dummy.Clone(new Rectangle(10, 18, 80, 22), PixelFormat.Format32bppArgb))
            {
                // st1 and st2 are identical crops of the "Portable :" label and are expected to
                // hash alike. str crops "Domicile" to give a different-content distance.
                int m1, m2, m3; ulong h1 = PixelSig.DHash(st1, out m1), h2 = PixelSig.DHash(st2, out m2), h3 = PixelSig.DHash(str, out m3);
                log.AppendLine("  dhash_same=" + PixelSig.Hamming(h1, h2) + " dhash_other=" + PixelSig.Hamming(h1, h3));
            }
        }
        // This image is drawn with anti-aliased DrawString instead of TextRenderer, so the OCR
        // paths meet a different glyph rendering.
        if (hasH)
        {
            // Zone nette : chemin de production puis chemin rapide
            using (var disp = new Bitmap(220, 30, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(disp))
                using (var f = new Font("Segoe UI", 9f))
                {
                    g.Clear(Color.White); g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.DrawString("06 12 34 56 78", f, Brushes.Black, 6f, 6f);
                }
                bool ocrF;
                var swF = Stopwatch.StartNew();
                string gotF = ZoneOcr.ReadMobile(disp, out ocrF, null);
                // A pass needs the digits with their spaces removed, "0612345678".
                log.AppendLine("  production_path_fake=" + (gotF == "0612345678" ? "ok" : "fail") + " ms=" + swF.ElapsedMilliseconds);
                swF = Stopwatch.StartNew();
                bool singleF;
                // A new empty dictionary is passed so the fast path starts with no prior state.
                gotF = ZoneOcr.ReadFast(disp, new Dictionary<string, int>(), out ocrF, out singleF);
                log.AppendLine("  fast_path_fake=" + (gotF == "0612345678" ? "ok" : "fail") + " single=" + singleF + " ms=" + swF.ElapsedMilliseconds);
            }
        }
        log.AppendLine("  phone_display=" + (PhoneFr.Display("+33612345678") == "06 12 34 56 78" ? "ok" : "fail"));
        if (hasH)
        {
            // The cache is cleared so read 0 is cold, and reads 1 and 2 show the effect of the
            // cache in their timings.
            Reader.ForgetCache();
            // Trois lectures successives, cache vide au depart
            for (int k = 0; k < 3; k++)
            {
                var sw3 = Stopwatch.StartNew();
                var d = Reader.Read();
                log.AppendLine("  live_read_" + k + " proc=" + d.ProcAlive + " open=" + d.OplusOpen
                    + " login=" + (string.IsNullOrEmpty(d.Login) ? "-" : d.Login)
                    + " contexte=" + (string.IsNullOrEmpty(d.Contexte) ? "non" : "oui")
                    + " note=" + (d.Note ?? "-") + " ms=" + sw3.ElapsedMilliseconds);
            }
            bool iconic;
            var mw = Reader.FindMain(Logiciel.Proc, Logiciel.Cls, out iconic);
            log.AppendLine("  main_window=" + (mw == null ? "none" : "has_login=" + mw.HasLogin + " iconic=" + mw.Iconic + " size=" + mw.Rect.Width + "x" + mw.Rect.Height));
        }
        // Stop runs whether or not the helper was reported available.
        OcrHelper.Stop();
        // Any failure to write the log is swallowed, so the self-test never raises at this stage.
        // Appending keeps earlier runs in the file.
        try
        {
            string root = Paths.LogsDir();
            Directory.CreateDirectory(root);
            File.AppendAllText(Path.Combine(root, "selftest.log"), log.ToString(), Encoding.UTF8);
        }
        catch { }
    }
}
