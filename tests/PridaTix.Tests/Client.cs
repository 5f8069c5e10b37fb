/*
 * Starts a real MainForm on a shared background STA thread that runs a message loop, then waits
 * until the local server answers /health before any test uses it. Tests read and change the form
 * only through Ui, which runs the call on the form's thread. Get and Post send requests with the
 * site's Origin header over one shared HttpClient. Dispose calls the private ExitApp by reflection
 * and waits until /health stops answering, so the next Client can bind the same port. Challenge
 * builds the site's JSON with a fresh id and fresh times on each call.
 */
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using PridaTix;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PridaTix.Tests;

/// <summary>
/// The real MainForm on its own UI thread, serving Program's local server on 127.0.0.1:17321, as
/// Program.Main starts it. Dispose exits it the way the tray's "Çıkış" does.
/// </summary>
public sealed class Client : IDisposable
{
    internal const string Origin = "https://sample-site.example";
    internal const string Code = "A1B2C3D4E5F6";
    internal const string Tckn = "10000000146";
    internal static readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1:17321"), Timeout = TimeSpan.FromSeconds(60) };
    internal MainForm Form = null!;
    /// <summary>
    /// One UI thread for the whole run: Mono's WinForms marshals every await back to the first UI
    /// thread of the process, so each MainForm is made and shown there.
    /// </summary>
    private static readonly Control UiThread = StartUiThread();

    private static Control StartUiThread()
    {
        Control? marshal = null;
        using var ready = new ManualResetEventSlim();
        // The control is created on the new thread before Set, so its handle belongs to that
        // thread and Invoke on it runs there; Application.Run then keeps that thread's message
        // loop going for the whole run.
        var thread = new Thread(() => { marshal = new Control(); marshal.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return marshal!;
    }

    public Client() : this(false) { }

    internal Client(bool portable, bool background = false)
    {
        UiThread.Invoke(() => { Form = new MainForm(background, portable); Form.Show(); });
        // Polls /health until it succeeds; a refused connection throws inside the inner try and
        // counts as not ready. On timeout the texts of every control go into the message, so an
        // error the form shows at start appears in the test output.
        try { Until(() => { try { return Get("/health").Result.IsSuccessStatusCode; } catch { return false; } }); }
        catch (TimeoutException) { throw new TimeoutException(string.Join(" | ", Ui(() => All(Form).Select(c => c.Text).ToArray()))); }
    }

    public void Dispose()
    {
        Ui(() => typeof(MainForm).GetMethod("ExitApp", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Form, null));
        // Here a successful request means the server is still up, so the loop ends only once
        // sending fails.
        Until(() => { try { Get("/health").Wait(); return false; } catch { return true; } });
    }

    internal T Ui<T>(Func<T> read) => (T)Form.Invoke(read);
    internal void Ui(Action act) => Form.Invoke(act);

    internal static void Until(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition()) { if (DateTime.UtcNow > end) throw new TimeoutException(); Thread.Sleep(100); }
    }

    /// <summary>
    /// Depth-first: each control, then all of its descendants, before its next sibling.
    /// </summary>
    internal static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    internal static Task<HttpResponseMessage> Get(string path, string origin = Origin)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Add("Origin", origin);
        return Http.SendAsync(request);
    }

    internal static Task<HttpResponseMessage> Post(string body, string contentType = "application/json")
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/sign") { Content = new StringContent(body, Encoding.UTF8, contentType) };
        request.Headers.Add("Origin", Origin);
        return Http.SendAsync(request);
    }

    /// <summary>
    /// Lower-case hex of SHA-256 over the UTF-8 bytes, so 32 bytes give 64 characters;
    /// IdentityGateTests expect an upper-case hash not to match.
    /// </summary>
    internal static string Hash(string value) => string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(value)).Select(b => b.ToString("x2")));

    /// <summary>A challenge as the site issues it; each field may be replaced.</summary>
    internal static string Challenge(Dictionary<string, object>? replace = null)
    {
        var now = DateTimeOffset.UtcNow;
        var fields = new Dictionary<string, object>
        {
            ["version"] = 1, ["purpose"] = "valvania_crm_login_v1", ["challenge_id"] = Guid.NewGuid().ToString("N"),
            ["nonce"] = new string('n', 43), ["issued_at"] = now.ToString("O"), ["expires_at"] = now.AddSeconds(90).ToString("O"),
            ["audience"] = "sample-site.example", ["origin"] = Origin, ["operation_code_hash"] = Hash(Code), ["expected_tckn_hash"] = Hash(Tckn)
        };
        foreach (var item in replace ?? new()) fields[item.Key] = item.Value;
        return System.Text.Json.JsonSerializer.Serialize(fields);
    }
}
