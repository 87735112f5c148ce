/*
 * Picks a mode from the first argument. Test and screenshot modes return early, install and
 * uninstall run and exit, and a launcher copy runs the launcher, optionally after waiting for a
 * given process to exit. Otherwise only the first instance under a session mutex continues. If
 * installed, it refreshes resources and autostart, loads the station config and runs the wizard
 * when needed, then loads the window size and runs the main form.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        Dpi.Init();
        ErreurGlobale.Installer();
        string verb = (args != null && args.Length > 0) ? args[0] : string.Empty;
        if (verb == "--selftest") { SelfTest.Run(); return 0; }
        if (verb == "--unittest") return UnitTests.Run(args);
        if (verb == "--screenshots") { Application.EnableVisualStyles(); return Captures.Run(args); }
        try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; } catch { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        ErreurGlobale.Rebrancher();

        bool setupHint = !Installation.IsInstalledApp() && !Installation.IsLauncher() && !Installation.IsLegacy();
        // With no verb, setup also runs when this copy is neither the installed app, the launcher
        // nor legacy.
        if (verb == "--install" || (verb == string.Empty && (Installation.IsSetupName() || setupHint))) { SetupForm.RunSetup(); return 0; }
        if (verb == "--uninstall") { Installation.Uninstall(true); return 0; }

        if (Installation.IsLauncher() && verb != "--run")
        {
            int exPid;
            if (verb == "--after-exit" && args.Length > 1 && int.TryParse(args[1], out exPid))
            {
                // Waits up to 100 × 200 ms, which is 20 seconds, for the given process to exit;
                // lookup errors are ignored.
                try { using (var p = Process.GetProcessById(exPid)) for (int i = 0; i < 100 && !p.HasExited; i++) Thread.Sleep(200); } catch { }
            }
            Launcher.Run();
            return 0;
        }

        bool created;
        using (var mutex = new Mutex(true, "Local\\OplusButtons.DocFace", out created))
        {
            if (!created) return 0;
            if (Paths.Installed)
            {
                if (Installation.IsInstalledApp()) { Installation.ExtractResources(Paths.ExeDir()); Installation.SetAutostart(true); }
                PosteConfig.Current = PosteConfig.Load();
                if (PosteConfig.Current != null) Logiciel.Apply(PosteConfig.Current);
                // The wizard runs if the config is missing, unfinished or has no stored token. The
                // config is reloaded afterwards, and the program exits if it is still absent.
                if (PosteConfig.Current == null || !PosteConfig.Current.AssistantTermine || !SecretStore.HasToken())
                {
                    bool ok;
                    try { ok = WizardForm.Run(null, WizardForm.StepBienvenue); }
                    catch (Exception ex) { ErreurGlobale.Journaliser(ex, "assistant"); ok = false; }
                    ErreurGlobale.Rebrancher();
                    if (!ok) return 0;
                    PosteConfig.Current = PosteConfig.Load();
                    if (PosteConfig.Current == null) return 0;
                    Logiciel.Apply(PosteConfig.Current);
                }
            }
            ErreurGlobale.Rebrancher();
            Fen.Taille = FenetreTaille.Charger();
            Application.Run(new BoxForm());
        }
        return 0;
    }
}
