/*
 * Drives the client's local HTTP service the way a site would, through one shared Client fixture,
 * and checks both the replies and what the window does. Read awaits a reply, waits for
 * Program.OperationGate to have one free slot again unless the reply was a 409, and parses the
 * body, so each test ends with the gate free. The login tests post a challenge without awaiting
 * it, find the LoginView it opened, click through it on the UI thread and then await the pending
 * reply. Three smaller classes each start their own Client for portable mode, a background start
 * or an empty card store.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using PridaTix;

namespace PridaTix.Tests;

/// <summary>Program's local HTTP service, reached as a site reaches it, with the real MainForm.</summary>
public sealed class LocalServerTests : IClassFixture<Client>
{
    private readonly Client client;
    public LocalServerTests(Client fixture) => client = fixture;

    private static async Task<(HttpStatusCode Status, JsonElement Body)> Read(Task<HttpResponseMessage> sent)
    {
        using var response = await sent;
        var text = await response.Content.ReadAsStringAsync();
        // The gate is released just after the answer is sent; a BUSY answer never held it.
        if (response.StatusCode != HttpStatusCode.Conflict) Client.Until(() => Program.OperationGate.CurrentCount == 1);
        // An empty body gives a default JsonElement instead of a parse error; only the status can
        // then be checked.
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement);
    }

    private static Task<HttpResponseMessage> Preflight(string path, string method, string headers)
    {
        var request = new HttpRequestMessage(new HttpMethod("OPTIONS"), path);
        request.Headers.Add("Origin", Client.Origin);
        request.Headers.Add("Access-Control-Request-Method", method);
        request.Headers.Add("Access-Control-Request-Headers", headers);
        return Client.Http.SendAsync(request);
    }

    [Fact]
    public async Task Health_names_the_client_version_and_worker()
    {
        var (status, body) = await Read(Client.Get("/health"));
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("6.27.1", body.GetProperty("version").GetString());
        Assert.Equal("6.27.1.0", body.GetProperty("worker").GetString());
    }

    [Fact]
    public async Task Preflight_allows_only_content_type_on_sign_and_health()
    {
        // Spaces and a trailing comma in the header list are still accepted; adding x-token in the
        // next request is refused, and a GET preflight is refused outright.
        using var allowed = await Preflight("/sign", "POST", " Content-Type ,");
        Assert.Equal(HttpStatusCode.NoContent, allowed.StatusCode);
        Assert.Equal(Client.Origin, allowed.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("PREFLIGHT_DENIED", (await Read(Preflight("/sign", "POST", "content-type, x-token"))).Body.GetProperty("code").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, (await Read(Preflight("/sign", "GET", ""))).Status);
    }

    [Fact]
    public async Task Foreign_origin_or_host_is_denied()
    {
        var (status, body) = await Read(Client.Get("/health", "https://evil.example"));
        Assert.Equal(HttpStatusCode.Forbidden, status);
        Assert.Equal("ORIGIN_DENIED", body.GetProperty("code").GetString());
        var request = new HttpRequestMessage(HttpMethod.Get, "/health");
        request.Headers.Add("Origin", Client.Origin);
        // The right Origin with a Host header that lacks the port is also refused, so the Host is
        // checked as well as the Origin.
        request.Headers.Host = "127.0.0.1";
        Assert.Equal("ORIGIN_DENIED", (await Read(Client.Http.SendAsync(request))).Body.GetProperty("code").GetString());
    }

    [Fact]
    public async Task Sign_refuses_a_bad_body_before_any_card_work()
    {
        Assert.Equal(HttpStatusCode.UnsupportedMediaType, (await Read(Client.Post(Client.Challenge(), "text/plain"))).Status);
        // An empty body is reported under the same code as an oversized one, and 4097 spaces are
        // over the size limit.
        Assert.Equal("REQUEST_TOO_LARGE", (await Read(Client.Post(""))).Body.GetProperty("code").GetString());
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, (await Read(Client.Post(new string(' ', 4097)))).Status);
        // A challenge with a wrong audience gets past the body checks and fails validation as a
        // 400 with a generic code and a Turkish error text.
        var (status, body) = await Read(Client.Post(Client.Challenge(new() { ["audience"] = "evil.example" })));
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("SIGN_REQUEST_FAILED", body.GetProperty("code").GetString());
        Assert.Contains("geçersiz", body.GetProperty("error").GetString());
    }

    private LoginView WaitForLogin()
    {
        LoginView? view = null;
        // Polls on the UI thread until the posted request has put a LoginView on the form.
        Client.Until(() => (view = client.Ui(() => client.Form.Controls.OfType<LoginView>().FirstOrDefault())) is not null);
        return view!;
    }

    private Button ButtonOf(Control root, string text) => client.Ui(() => Client.All(root).OfType<Button>().Single(b => b.Text == text));

    [Fact]
    public async Task A_pending_login_holds_the_gate_and_a_used_challenge_is_refused()
    {
        var challenge = Client.Challenge();
        // Not awaited: the request stays open while the login view waits for the user, and holds
        // the operation gate meanwhile.
        var pending = Read(Client.Post(challenge));
        var view = WaitForLogin();
        // A second challenge while the first is pending is refused as BUSY, a 409, so Read does
        // not wait for the gate here.
        Assert.Equal("BUSY", (await Read(Client.Post(Client.Challenge()))).Body.GetProperty("code").GetString());
        client.Ui(() => ButtonOf(view, "İptal").PerformClick());
        var (status, body) = await pending;
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("iptal", body.GetProperty("error").GetString());
        // The cancelled challenge was consumed on first use, so posting it again is refused as a
        // replay with 409.
        var (replayStatus, replay) = await Read(Client.Post(challenge));
        Assert.Equal(HttpStatusCode.Conflict, replayStatus);
        Assert.Equal("CHALLENGE_REPLAY", replay.GetProperty("code").GetString());
    }

    [Fact]
    public async Task Login_through_the_view_signs_the_exact_challenge()
    {
        var challenge = Client.Challenge();
        var pending = Read(Client.Post(challenge));
        var view = WaitForLogin();
        client.Ui(() =>
        {
            // Typed with lower case and dashes while the challenge carries the hash of
            // A1B2C3D4E5F6, so this passes only because the code is normalised before it is
            // compared.
            Client.All(view).OfType<TextBox>().Single(t => t.AccessibleName == "Siteden alınan işlem kodu").Text = "a1b2-c3d4-e5f6";
            ButtonOf(view, "Gönder").PerformClick();
        });
        var next = ButtonOf(view, "İleri");
        Assert.True(client.Ui(() => next.Enabled));
        // BeginInvoke so the test thread is not held while the click runs; the test then polls for
        // the visible PinDialog the click opens.
        client.Form.BeginInvoke(() => next.PerformClick());
        PinDialog? dialog = null;
        Client.Until(() => (dialog = client.Ui(() => Application.OpenForms.OfType<PinDialog>().FirstOrDefault(d => d.Visible))) is not null);
        client.Ui(() =>
        {
            Client.All(dialog!).OfType<TextBox>().Single().Text = "123456";
            ButtonOf(dialog!, "İmzala ve giriş yap").PerformClick();
        });
        var (status, body) = await pending;
        Assert.Equal(HttpStatusCode.OK, status);
        // The reply gives the code in the form the site issued it, upper case without dashes, not
        // as it was typed.
        Assert.Equal(Client.Code, body.GetProperty("operation_code").GetString());
        var certificate = new X509Certificate2(Convert.FromBase64String(body.GetProperty("certificate").GetString()!));
        Assert.Contains("SERIALNUMBER=10000000146", certificate.Subject);
        // The signature is checked over the exact UTF-8 bytes that were posted, with SHA-256 and
        // PKCS#1 v1.5, so any re-serialisation of the challenge would fail here.
        Assert.True(certificate.GetRSAPublicKey()!.VerifyData(Encoding.UTF8.GetBytes(challenge), Convert.FromBase64String(body.GetProperty("signature").GetString()!), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }
}

public sealed class PortableServerTests
{
    [Fact]
    public async Task Portable_mode_answers_health_through_Kestrel()
    {
        // Portable mode serves on the same port; using disposes the Client so the port is free for
        // the next test.
        using var client = new Client(true);
        using var response = await Client.Get("/health");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("\"version\":\"6.27.1\"", await response.Content.ReadAsStringAsync());
        Assert.Equal("no-store", response.Headers.CacheControl!.ToString());
    }
}

public sealed class BackgroundStartTests
{
    [Fact]
    public void Background_start_leaves_the_window_in_the_tray()
    {
        // The form exists and the server answers /health, as the constructor requires, yet the
        // window stays hidden and out of the taskbar.
        using var client = new Client(false, true);
        Assert.False(client.Ui(() => client.Form.Visible));
        Assert.False(client.Ui(() => client.Form.ShowInTaskbar));
    }
}

public sealed class NoCardStartTests
{
    [Fact]
    public void A_start_without_a_card_shows_the_card_message()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pridatix-" + Guid.NewGuid().ToString("N")));
        var token = Environment.GetEnvironmentVariable("SOFTHSM2_CONF");
        // Points SoftHSM at a new empty token store for this one start, so the scan finds no
        // certificate.
        File.WriteAllText(Path.Combine(folder.FullName, "softhsm2.conf"), $"directories.tokendir = {folder.CreateSubdirectory("store").FullName}\nobjectstore.backend = file\n");
        Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(folder.FullName, "softhsm2.conf"));
        // The variable is restored and the folder deleted in finally, so later Clients see the
        // original card store even when an assert fails.
        try
        {
            using var client = new Client();
            var texts = client.Ui(() => Client.All(client.Form).Select(c => c.Text).ToArray());
            Assert.Contains("Bulunamadı", texts);
            Assert.Contains("E-İmza kartı bulunamadı. Kartı takıp yeniden deneyin.", texts);
        }
        finally { Environment.SetEnvironmentVariable("SOFTHSM2_CONF", token); folder.Delete(true); }
    }
}
