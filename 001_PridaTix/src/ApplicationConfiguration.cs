#pragma warning disable
/// <summary>
/// Visual styles and text rendering must be set before any window is created.
/// </summary>
internal static class ApplicationConfiguration {
    public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.SetHighDpiMode(HighDpiMode.SystemAware); }
}
