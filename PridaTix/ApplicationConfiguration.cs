#pragma warning disable
/// <summary>
/// Visual styles and text rendering must be set before any window is created.
/// </summary>
internal static class ApplicationConfiguration {
    public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
    /// <summary>The system DPI, read through GDI+ since Mono has no Control.DeviceDpi.</summary>
    public static int SystemDpi { get { using var graphics = Graphics.FromHwnd(IntPtr.Zero); return (int)graphics.DpiX; } }
}
