using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace PridaTix;

/// <summary>
/// E-imza kartı işlemleri. PKCS#11 işini ValvaniaPkcs11Worker.exe yapar; istek standart girişten tek
/// bir JSON satırı olarak gider, yanıt standart çıkıştan gelir. PIN hiçbir zaman komut satırına
/// veya kayda yazılmaz.
/// </summary>
internal static class TokenService
{
    private static readonly Lazy<(string Worker, Dictionary<string, string> Modules)> Setup = new(Load);
    private static readonly object Sync = new();
    private static Process? running;

    /// <summary>
    /// The first read finds the worker and the module list; it throws when either is missing.
    /// </summary>
    internal static string Status => $"{Setup.Value.Modules.Count} PKCS#11 modülü: {string.Join(", ", Setup.Value.Modules.Values)}";

    private static (string, Dictionary<string, string>) Load()
    {
        var worker = Path.Combine(AppContext.BaseDirectory, "ValvaniaPkcs11Worker.exe");
        if (!File.Exists(worker)) throw new FileNotFoundException("ValvaniaPkcs11Worker.exe bulunamadı.", worker);
        var settings = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();
        var modules = settings.GetSection("Pkcs11Modules").GetChildren().Where(m => !string.IsNullOrWhiteSpace(m.Value)).ToDictionary(m => m.Key, m => m.Value!);
        if (modules.Count == 0) throw new InvalidOperationException("appsettings.json içinde PKCS#11 modülü tanımlı değil.");
        return (worker, modules);
    }

    internal static async Task<List<CardInfo>> ScanAsync()
    {
        var reply = await RunAsync(new { op = "scan", modules = Setup.Value.Modules });
        return reply.GetProperty("cards").Deserialize<List<CardInfo>>()!;
    }

    /// <summary>
    /// Signs the UTF-8 bytes of the challenge exactly as the site sent it, with SHA-256 / RSA
    /// PKCS#1 v1.5, after C_Login with the PIN.
    /// </summary>
    internal static async Task<object> SignAsync(CardInfo card, string challengeJson, string pin)
    {
        var reply = await RunAsync(new { op = "sign", library = card.Library, slot = card.SlotId, token_serial = card.TokenSerial, thumbprint = card.Thumbprint, data = Convert.ToBase64String(Encoding.UTF8.GetBytes(challengeJson)), pin });
        return new { signature = reply.GetProperty("signature").GetString(), certificate = reply.GetProperty("certificate").GetString(), algorithm = "SHA256withRSA" };
    }

    internal static void Stop()
    {
        lock (Sync)
        {
            try { if (running is { HasExited: false }) running.Kill(); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Runs off the UI thread, so a scan or a PIN entry never blocks the window while the card
    /// works.
    /// </summary>
    private static Task<JsonElement> RunAsync(object request) => Task.Run(() =>
    {
        var start = new ProcessStartInfo(Setup.Value.Worker) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        using var process = Process.Start(start) ?? throw new InvalidOperationException("ValvaniaPkcs11Worker başlatılamadı.");
        lock (Sync) running = process;
        try
        {
            var line = JsonSerializer.SerializeToUtf8Bytes(request);
            process.StandardInput.BaseStream.Write(line, 0, line.Length);
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            using var reply = JsonDocument.Parse(string.IsNullOrWhiteSpace(output) ? "{}" : output);
            // The worker reports a PKCS#11 failure as its own text, such as "Method C_Login
            // returned CKR_PIN_INCORRECT", which the callers turn into a friendly message.
            if (!reply.RootElement.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
                throw new InvalidOperationException(reply.RootElement.TryGetProperty("error", out var error) ? error.GetString() : $"ValvaniaPkcs11Worker yanıt vermedi (çıkış kodu {process.ExitCode}).");
            return reply.RootElement.Clone();
        }
        finally { lock (Sync) running = null; }
    });
}
