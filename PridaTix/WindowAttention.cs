namespace PridaTix;

/// <summary>Colours shared by the main window and the login screens.</summary>
internal static class Theme
{
    internal static readonly Color Ink = Color.FromArgb(18, 32, 51);
    internal static readonly Color Accent = Color.FromArgb(50, 80, 190);
    internal static readonly Color Surface = Color.FromArgb(246, 248, 252);
}

/// <summary>
/// Brings a window up from the tray in front of the others and keeps it on top until Release.
/// </summary>
internal sealed class WindowAttention : IDisposable
{
    private readonly Form form;
    internal WindowAttention(Form target) => form = target;

    internal void Show()
    {
        if (form.IsDisposed) return;
        if (!form.Visible) form.Show();
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        form.TopMost = true;
        form.BringToFront();
        form.Activate();
    }

    internal void Release()
    {
        if (!form.IsDisposed) form.TopMost = false;
    }

    public void Dispose() => Release();
}
