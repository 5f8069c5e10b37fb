#pragma warning disable
/// <summary>
/// Visual styles and text rendering must be set before any window is created.
/// </summary>
internal static class ApplicationConfiguration {
    public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
    /// <summary>
    /// The system DPI, read once through GDI+ since Mono has no Control.DeviceDpi; a process sees
    /// the same system DPI for as long as it runs.
    /// </summary>
    public static int SystemDpi => Dpi.Value;
    private static readonly Lazy<int> Dpi = new(() => { using var graphics = Graphics.FromHwnd(IntPtr.Zero); return (int)graphics.DpiX; });
}
