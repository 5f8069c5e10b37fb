/*
 * Tests of the client's rule classes, called directly without a window or server: challenge
 * validation, the replay guard, identity checks, login flow state, the install reservation check
 * and the update check. Most build input through Client.Challenge, replacing one field at a time,
 * and expect an InvalidDataException, false or null. Clocks are passed in where a method takes
 * one, so time bounds can be probed to the second. UpdateServiceTests rewrite the appsettings.json
 * beside the tests, serve a manifest from a loopback HttpListener and restore the file afterwards.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using PridaTix;

namespace PridaTix.Tests;

public sealed class ChallengePolicyTests
{
    [Fact]
    public void A_valid_challenge_yields_its_fields()
    {
        // challenge_id becomes 32 lower-case a's, which is accepted; the upper-case hex id in the
        // theory below is refused.
        var info = ChallengePolicy.Validate(Client.Challenge(new() { ["challenge_id"] = new string('a', 32) }), Client.Origin);
        Assert.Equal(new string('a', 32), info.Id);
        Assert.Equal(Client.Origin, info.Origin);
        Assert.Equal(Client.Hash(Client.Code), info.CodeHash);
        Assert.Equal(Client.Hash(Client.Tckn), info.TcknHash);
    }

    [Theory]
    [InlineData("version", 2)]
    [InlineData("purpose", "other")]
    [InlineData("challenge_id", "ABCDEF00ABCDEF00ABCDEF00ABCDEF00")]
    [InlineData("nonce", "short")]
    [InlineData("audience", "www.sample-site.example")]
    [InlineData("origin", "https://evil.example")]
    [InlineData("expires_at", "2020-01-01T00:00:00Z")]
    [InlineData("operation_code_hash", "ABC")]
    [InlineData("expected_tckn_hash", null)]
    public void Each_field_rule_refuses(string field, object? value)
    {
        // The ! only silences the nullable warning; for expected_tckn_hash a JSON null is
        // serialised and must be refused.
        var json = Client.Challenge(new() { [field] = value! });
        Assert.Equal("CHALLENGE_INVALID", Assert.Throws<InvalidDataException>(() => ChallengePolicy.Validate(json)).Message);
    }

    [Fact]
    public void Times_are_bounded()
    {
        var now = DateTimeOffset.UtcNow;
        string At(int issued, int expires) => Client.Challenge(new() { ["issued_at"] = now.AddSeconds(issued).ToString("O"), ["expires_at"] = now.AddSeconds(expires).ToString("O") });
        // issued_at may lie slightly in the future: 29 seconds passes and 31 fails. A challenge
        // issued 100 seconds ago and living 121 seconds fails though not yet expired, and
        // expires_at equal to now fails.
        Assert.NotNull(ChallengePolicy.Validate(At(29, 60), clock: now));
        Assert.Throws<InvalidDataException>(() => ChallengePolicy.Validate(At(31, 60), clock: now));
        Assert.Throws<InvalidDataException>(() => ChallengePolicy.Validate(At(-100, 21), clock: now));
        Assert.Throws<InvalidDataException>(() => ChallengePolicy.Validate(At(10, 0), clock: now));
    }

    [Fact]
    public void The_field_set_and_the_request_origin_must_match()
    {
        var valid = Client.Challenge();
        Assert.Throws<InvalidDataException>(() => ChallengePolicy.Validate(valid, "https://www.sample-site.example"));
        // A second origin key appended to valid JSON is refused rather than read as the last
        // value; an extra field, a non-object and broken JSON are refused as well.
        Assert.Throws<InvalidDataException>(() => ChallengePolicy.Validate(valid.TrimEnd('}') + ",\"origin\":\"https://sample-site.example\"}"));
        Assert.Throws<InvalidDataException>(() => ChallengePolicy.Validate(valid.TrimEnd('}') + ",\"extra\":1}"));
        Assert.Throws<InvalidDataException>(() => ChallengePolicy.Validate("[1]"));
        Assert.Throws<InvalidDataException>(() => ChallengePolicy.Validate("{"));
    }
}

public sealed class ChallengeReplayGuardTests
{
    /// <summary>
    /// Hashes are left empty; these tests vary only id, origin and expiry.
    /// </summary>
    private static ChallengeInfo Info(string id, string origin, DateTimeOffset expires) => new(id, origin, expires, "", "");

    [Fact]
    public void A_challenge_is_consumed_once_per_origin_until_it_expires()
    {
        var guard = new ChallengeReplayGuard();
        var now = DateTimeOffset.UtcNow;
        Assert.True(guard.TryConsume(Info("a", Client.Origin, now.AddSeconds(60)), now));
        Assert.False(guard.TryConsume(Info("a", Client.Origin, now.AddSeconds(60)), now));
        // The same id from another origin is a separate entry, so the guard keys on the pair.
        Assert.True(guard.TryConsume(Info("a", "https://imza.valvania.example", now.AddSeconds(60)), now));
        // A challenge that expires at the given now is refused rather than stored.
        Assert.False(guard.TryConsume(Info("b", Client.Origin, now), now));
    }

    [Fact]
    public void At_512_live_entries_new_ones_are_refused_until_old_ones_expire()
    {
        var guard = new ChallengeReplayGuard();
        var now = DateTimeOffset.UtcNow;
        for (var i = 0; i < 512; i++) Assert.True(guard.TryConsume(Info(i.ToString(), Client.Origin, now.AddSeconds(10)), now));
        // All 512 entries are still live, so a new one is refused even with a later expiry; at now
        // plus 11 their 10-second expiry has passed and there is room again.
        Assert.False(guard.TryConsume(Info("new", Client.Origin, now.AddSeconds(100)), now));
        Assert.True(guard.TryConsume(Info("new", Client.Origin, now.AddSeconds(100)), now.AddSeconds(11)));
    }
}

public sealed class IdentityGateTests
{
    [Fact]
    public void The_code_is_normalised_then_checked_against_its_hash()
    {
        var hash = Client.Hash(Client.Code);
        // Spaces, dashes and lower case in the code are normalised before hashing, while the hash
        // itself must be lower-case hex as Client.Hash makes it.
        Assert.True(IdentityGate.CodeMatches(" a1b2-c3d4-e5f6 ", hash));
        Assert.False(IdentityGate.CodeMatches("A1B2C3D4E5F7", hash));
        Assert.False(IdentityGate.CodeMatches("A1B2C3D4E5F6", hash.ToUpperInvariant()));
        // A code of the wrong length is refused even when the hash matches it, so the length is
        // checked apart from the hash.
        Assert.False(IdentityGate.CodeMatches("A1B2C3D4E5", Client.Hash("A1B2C3D4E5")));
    }

    /// <summary>
    /// Two valid numbers, then the first with its last digit changed, with its tenth digit changed,
    /// with a leading zero, and cut to ten digits.
    /// </summary>
    [Theory]
    [InlineData("10000000146", true)]
    [InlineData("10000000078", true)]
    [InlineData("10000000147", false)]
    [InlineData("10000000156", false)]
    [InlineData("01000000146", false)]
    [InlineData("1000000014", false)]
    public void Tckn_check_digits(string tckn, bool valid) => Assert.Equal(valid, IdentityGate.ValidTckn(tckn));

    [Fact]
    public void Only_one_valid_serial_number_attribute_matches()
    {
        var hash = Client.Hash(Client.Tckn);
        // A TCKN prefix in the value is accepted and the same number twice counts as one; two
        // different numbers, a number outside SERIALNUMBER, another valid number and text that is
        // not a distinguished name all fail.
        Assert.True(IdentityGate.SubjectMatches("CN=Ayşe Yılmaz, SERIALNUMBER=TCKN10000000146", hash));
        Assert.True(IdentityGate.SubjectMatches("SERIALNUMBER=10000000146, SERIALNUMBER=10000000146", hash));
        Assert.False(IdentityGate.SubjectMatches("SERIALNUMBER=10000000146, SERIALNUMBER=10000000078", hash));
        Assert.False(IdentityGate.SubjectMatches("CN=10000000146", hash));
        Assert.False(IdentityGate.SubjectMatches("SERIALNUMBER=10000000078", hash));
        Assert.False(IdentityGate.SubjectMatches("not a name", hash));
    }
}

public sealed class LoginFlowTests
{
    private static readonly DateTimeOffset Expires = DateTimeOffset.UtcNow.AddMinutes(1);
    private static readonly CardInfo Card = new("akis", 1, "T1", "CN=A", "CN=CA", "01", DateTime.Today, DateTime.Today.AddYears(1), "AA", "akisp11.dll");
    /// <summary>
    /// Empty hashes suffice here: these tests check only card choice, PIN and expiry.
    /// </summary>
    private static LoginFlow Flow() => new(new[] { Card }, new ChallengeInfo("id", Client.Origin, Expires, "", ""));

    [Fact]
    public void Only_a_listed_card_is_confirmed_once_and_back_undoes_it()
    {
        var flow = Flow();
        // A record differing only in SlotId is not the listed card, since records compare by
        // value.
        Assert.False(flow.Confirm(Card with { SlotId = 2 }));
        Assert.True(flow.Confirm(Card));
        // A second Confirm fails while a card is already confirmed; Back clears it and a new
        // Confirm succeeds.
        Assert.False(flow.Confirm(Card));
        flow.Back();
        Assert.Null(flow.ConfirmedCard);
        Assert.True(flow.Confirm(Card));
    }

    [Fact]
    public void Approval_needs_a_card_and_a_PIN_and_completes_the_flow()
    {
        var flow = Flow();
        Assert.Null(flow.Approve("1234"));
        flow.Confirm(Card);
        // A PIN of only spaces counts as no PIN.
        Assert.Null(flow.Approve("  "));
        var approval = flow.Approve("1234");
        Assert.Equal(("1234", Card), (approval!.Pin, approval.Card));
        // A successful Approve ends the flow, so a second approval gets null; Back after approval
        // leaves the confirmed card in place.
        Assert.False(flow.IsActive());
        Assert.Null(flow.Approve("1234"));
        flow.Back();
        Assert.Equal(Card, flow.ConfirmedCard);
    }

    [Fact]
    public void Expiry_and_cancel_end_the_flow()
    {
        var flow = Flow();
        Assert.True(flow.IsActive(Expires.AddTicks(-1)));
        // Expiry is exclusive: one tick before Expires is active, Expires itself is not, and
        // Confirm at that instant fails.
        Assert.False(flow.IsActive(Expires));
        Assert.False(flow.Confirm(Card, Expires));
        flow.Confirm(Card);
        flow.Cancel();
        // Cancel clears the confirmed card and ends the flow, so Approve has nothing to approve.
        Assert.Null(flow.ConfirmedCard);
        Assert.Null(flow.Approve("1234"));
    }
}

public sealed class InstallSupportTests
{
    private const string Sid = "S-1-5-21-1-2-3-1001";

    [Fact]
    public void Only_the_exact_reservation_written_by_add_is_owned()
    {
        // Only an allow entry granting GX to the given SID alone counts as owned: another SID,
        // another right, an added entry for WD, a deny entry or a string that is not SDDL all
        // fail.
        Assert.True(InstallSupport.Owned($"D:(A;;GX;;;{Sid})", Sid));
        Assert.False(InstallSupport.Owned($"D:(A;;GX;;;{Sid})", "S-1-5-21-1-2-3-1002"));
        Assert.False(InstallSupport.Owned($"D:(A;;GA;;;{Sid})", Sid));
        Assert.False(InstallSupport.Owned($"D:(A;;GX;;;{Sid})(A;;GX;;;WD)", Sid));
        Assert.False(InstallSupport.Owned($"D:(D;;GX;;;{Sid})", Sid));
        Assert.False(InstallSupport.Owned("garbage", Sid));
    }
}

/// <summary>UpdateService against a manifest served on loopback, through appsettings.json.</summary>
public sealed class UpdateServiceTests
{
    private static async Task<UpdateCheckResult> CheckWith(string? manifest)
    {
        // The manifest address is set by rewriting this appsettings.json; finally restores the
        // original text even when the check throws.
        var settings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var original = File.ReadAllText(settings);
        using var listener = new HttpListener();
        var port = new Random().Next(20000, 40000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The listener answers one request with the manifest body; a null manifest is served as
        // empty, and its URL is then set to empty too.
        var served = listener.GetContextAsync().ContinueWith(t =>
        {
            var body = Encoding.UTF8.GetBytes(manifest ?? "");
            t.Result.Response.OutputStream.Write(body, 0, body.Length);
            t.Result.Response.Close();
        });
        try
        {
            var json = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(original)!;
            json["UpdateManifestUrl"] = JsonSerializer.SerializeToElement(manifest is null ? "" : $"http://127.0.0.1:{port}/manifest.json");
            File.WriteAllText(settings, JsonSerializer.Serialize(json));
            return await UpdateService.CheckAsync();
        }
        finally { File.WriteAllText(settings, original); }
    }

    [Fact]
    public async Task An_empty_address_is_not_configured()
    {
        // An empty address yields a result with every flag false and every field null.
        Assert.Equal(new UpdateCheckResult(false, false, null, false, null, null), await CheckWith(null));
    }

    [Fact]
    public async Task A_newer_version_is_an_update_with_the_manifest_fields()
    {
        var result = await CheckWith("{\"version\":\"6.28.0\",\"critical\":true,\"notes\":\"Yeni kart sürücüsü\",\"download_url\":\"https://sample-site.example/indir\"}");
        Assert.Equal(new UpdateCheckResult(true, true, "6.28.0", true, "Yeni kart sürücüsü", new Uri("https://sample-site.example/indir")), result);
    }

    [Fact]
    public async Task The_same_version_is_not_an_update()
    {
        // 6.27.1 is the version /health reports, so a manifest with that version is not an update.
        Assert.False((await CheckWith("{\"version\":\"6.27.1\",\"critical\":false,\"notes\":\"\",\"download_url\":\"\"}")).UpdateAvailable);
    }

    [Fact]
    public async Task A_bad_manifest_throws()
    {
        // A manifest without a version field makes CheckAsync throw instead of returning a result.
        await Assert.ThrowsAnyAsync<Exception>(() => CheckWith("{\"latest\":\"6.28.0\"}"));
    }
}
