/*
 * Runs the token service against a software token. Scanning must find exactly one certificate, and
 * signing a challenge with the right PIN must give a signature that verifies under that
 * certificate's RSA public key. A wrong PIN must surface the login failure. Every test scans
 * first, so the signing tests need at least one card to be found.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using PridaTix;

namespace PridaTix.Tests;

/// <summary>TokenService and its worker against the SoftHSM2 token that stubs/softhsm makes.</summary>
public sealed class TokenServiceTests
{
    [Fact]
    public async Task Scan_finds_the_certificate_on_the_token()
    {
        var card = Assert.Single(await TokenService.ScanAsync());
        // The subject must match the hash of the client's identity number.
        Assert.True(IdentityGate.SubjectMatches(card.Subject, Client.Hash(Client.Tckn)));
        Assert.Contains("CN=Ayşe Yılmaz", card.Subject);
        Assert.True(card.ValidFrom < DateTime.Now && DateTime.Now < card.ValidUntil);
        Assert.EndsWith("libsofthsm2.so", card.Library);
    }

    [Fact]
    public async Task Sign_returns_a_signature_that_verifies_over_the_exact_bytes()
    {
        var card = (await TokenService.ScanAsync())[0];
        var challenge = Client.Challenge();
        // The result is serialized and reparsed, so it is checked through its JSON field names.
        using var result = JsonDocument.Parse(JsonSerializer.Serialize(await TokenService.SignAsync(card, challenge, "123456")));
        var certificate = new X509Certificate2(Convert.FromBase64String(result.RootElement.GetProperty("certificate").GetString()!));
        Assert.Equal(card.Thumbprint, certificate.Thumbprint);
        var signature = Convert.FromBase64String(result.RootElement.GetProperty("signature").GetString()!);
        var key = certificate.GetRSAPublicKey()!;
        Assert.True(key.VerifyData(Encoding.UTF8.GetBytes(challenge), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // Adding one trailing space must fail verification, because the signature covers the exact
        // UTF-8 bytes.
        Assert.False(key.VerifyData(Encoding.UTF8.GetBytes(challenge + " "), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    [Fact]
    public async Task A_wrong_PIN_fails_with_the_C_Login_text()
    {
        var card = (await TokenService.ScanAsync())[0];
        // The message must name both the failing PKCS#11 call and its return code.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => TokenService.SignAsync(card, Client.Challenge(), "000000"));
        Assert.Contains("C_Login", error.Message);
        Assert.Contains("CKR_PIN_INCORRECT", error.Message);
    }
}
