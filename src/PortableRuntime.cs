/// <summary>Surveillance partagée du portable.</summary>
internal static class PortableRuntime
{
    public static PortableWatcher Watcher;
}
