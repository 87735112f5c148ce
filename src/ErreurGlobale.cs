using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Filet de sécurité : une exception imprévue est journalisée (logs\erreurs.log, sans donnée
/// patient : type, contexte et pile seulement) au lieu de fermer le programme.
/// </summary>
internal static class ErreurGlobale
{
    static readonly object Gate = new object();
    static bool _installe;

    public static void Installer()
    {
        if (_installe) return;
        _installe = true;
        AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs e)
        {
            Journaliser(e.ExceptionObject as Exception, "non_gere");
        };
        try { Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException); } catch { }
        Rebrancher();
    }

    /// <summary>Réinstalle le gestionnaire des erreurs de l'interface (sans doublon).</summary>
    public static void Rebrancher()
    {
        Application.ThreadException -= SurErreurUi;
        Application.ThreadException += SurErreurUi;
    }

    static void SurErreurUi(object sender, ThreadExceptionEventArgs e) { Journaliser(e.Exception, "ui"); }

    public static void Proteger(string ctx, Action a)
    {
        try { a(); }
        catch (Exception ex) { Journaliser(ex, ctx); }
    }

    public static void Journaliser(Exception ex, string ctx)
    {
        try
        {
            string ligne = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") + " ctx=" + ctx
                + " type=" + (ex == null ? "?" : ex.GetType().FullName)
                + (ex == null || ex.StackTrace == null ? string.Empty : " pile=" + ex.StackTrace.Replace("\r", " ").Replace("\n", " |"))
                + Environment.NewLine;
            lock (Gate) File.AppendAllText(Path.Combine(Paths.LogsDir(), "erreurs.log"), ligne);
        }
        catch { }
    }

    /// <summary>Texte court pour une boîte de dialogue.</summary>
    public static string Message(Exception ex)
    {
        if (ex is System.Net.WebException) return "Pas de connexion au serveur DocFace. Vérifiez Internet et réessayez.";
        if (ex is IOException || ex is UnauthorizedAccessException) return "Un fichier de DocFace est inaccessible. Réessayez.";
        return "Une erreur inattendue s’est produite. Réessayez.";
    }
}
