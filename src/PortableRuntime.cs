using System.Media;
using System.Windows.Forms;

/// <summary>Surveillance partagée du portable.</summary>
internal static class PortableRuntime
{
    public static PortableWatcher Watcher;
}
