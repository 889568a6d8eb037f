/// <summary>
/// Enables visual styles, GDI text rendering and system-aware DPI scaling; Main calls it before it
/// creates the setup form.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
