namespace PridaTix;

/// <summary>
/// A signing failure with a fixed code. Message is a fixed Turkish text for that code and is safe
/// to send to the browser; it never carries raw exception text.
/// </summary>
internal sealed class SigningFailure : Exception
{
    internal string Code { get; }
    internal SigningFailure(string code) : base(code switch
    {
        "PIN_HANDOFF_EMPTY" => "PIN kodu alınamadı. Girişi tarayıcıdan yeniden başlatın.",
        _ => "Kart işlemi tamamlanamadı. Kartı ve sürücüyü kontrol edin."
    }) => Code = code;
}

/// <summary>
/// Client log that LoginView's "İşlem Kayıtları" shows. Callers pass codes, never a PIN.
/// </summary>
internal static class ClientDiagnostics
{
    private static readonly object Sync = new();

    /// <summary>The log file, under the user's local application data.</summary>
    internal static string LogFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PridaTix", "client-diagnostics.log");

    internal static void Write(string source, string code, string detail)
    {
        try
        {
            var file = LogFile;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            lock (Sync) File.AppendAllText(file, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {source} {code} {detail}{Environment.NewLine}");
        }
        // A log that cannot be written must not break the operation that reports to it.
        catch { }
    }
}
