using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace ValvaniaPkcs11Worker;

/// <summary>
/// PKCS#11 worker for the PridaTix client. It reads one JSON request from standard input ("scan"
/// with the module list, or "sign" with the card, the data and the PIN), writes one JSON reply to
/// standard output and exits. The PIN arrives only on standard input and is written nowhere.
/// </summary>
internal static class Program
{
    private static readonly Pkcs11InteropFactories Factories = new();

    private static int Main()
    {
        object reply;
        try
        {
            using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            using var request = JsonDocument.Parse(input.ReadToEnd());
            var root = request.RootElement;
            reply = root.GetProperty("op").GetString() switch
            {
                "scan" => new { ok = true, cards = Scan(root.GetProperty("modules")) },
                "sign" => Sign(root),
                _ => throw new InvalidOperationException("Bilinmeyen işlem.")
            };
        }
        catch (Exception ex) { reply = new { ok = false, error = ex.Message }; }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(reply);
        using (var output = Console.OpenStandardOutput()) output.Write(bytes, 0, bytes.Length);
        return 0;
    }

    private static IPkcs11Library Load(string library) => Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, library, AppType.MultiThreaded);

    /// <summary>
    /// Every certificate on every token of every module. A module that cannot be loaded is passed
    /// over while another one loads; when none loads, the error names their libraries.
    /// </summary>
    private static List<object> Scan(JsonElement modules)
    {
        var cards = new List<object>();
        var failed = new List<string>();
        foreach (var module in modules.EnumerateObject())
        {
            var library = module.Value.GetString()!;
            IPkcs11Library pkcs11;
            try { pkcs11 = Load(library); }
            catch (Exception) { failed.Add(library); continue; }
            using (pkcs11)
            {
                foreach (var slot in pkcs11.GetSlotList(SlotsType.WithTokenPresent))
                {
                    // A token that was never initialised holds no certificate and opens no session.
                    var token = slot.GetTokenInfo();
                    if (!token.TokenFlags.TokenInitialized) continue;
                    var tokenSerial = token.SerialNumber.Trim();
                    using var session = slot.OpenSession(SessionType.ReadOnly);
                    foreach (var (x509, _) in Certificates(session))
                    {
                        cards.Add(new { ModuleId = module.Name, SlotId = slot.SlotId, TokenSerial = tokenSerial, x509.Subject, x509.Issuer, Serial = x509.SerialNumber, ValidFrom = x509.NotBefore, ValidUntil = x509.NotAfter, x509.Thumbprint, Library = library });
                    }
                }
            }
        }
        if (failed.Count > 0 && failed.Count == modules.EnumerateObject().Count())
            throw new InvalidOperationException("PKCS#11 modülü yüklenemedi: " + string.Join(", ", failed));
        return cards;
    }

    private static IEnumerable<(X509Certificate2 Certificate, byte[] Id)> Certificates(ISession session)
    {
        foreach (var handle in session.FindAllObjects(new List<IObjectAttribute> { Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) }))
        {
            var values = session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID });
            yield return (new X509Certificate2(values[0].GetValueAsByteArray()), values[1].GetValueAsByteArray() ?? new byte[0]);
        }
    }

    /// <summary>
    /// Signs the data with the private key whose CKA_ID is the certificate's, using SHA-256 with RSA
    /// PKCS#1 v1.5 (CKM_SHA256_RSA_PKCS).
    /// </summary>
    private static object Sign(JsonElement request)
    {
        var slotId = request.GetProperty("slot").GetUInt64();
        var tokenSerial = request.GetProperty("token_serial").GetString();
        var thumbprint = request.GetProperty("thumbprint").GetString();
        var data = Convert.FromBase64String(request.GetProperty("data").GetString()!);
        using var pkcs11 = Load(request.GetProperty("library").GetString()!);
        var slot = pkcs11.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault(s => s.SlotId == slotId && s.GetTokenInfo().SerialNumber.Trim() == tokenSerial)
            ?? throw new InvalidOperationException("Seçilen kart (token) takılı değil.");
        using var session = slot.OpenSession(SessionType.ReadOnly);
        session.Login(CKU.CKU_USER, request.GetProperty("pin").GetString());
        try
        {
            var (certificate, id) = Certificates(session).FirstOrDefault(c => string.Equals(c.Certificate.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase));
            if (certificate is null) throw new InvalidOperationException("Sertifika kartta bulunamadı.");
            var key = session.FindAllObjects(new List<IObjectAttribute> { Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY), Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, id) }).FirstOrDefault()
                ?? throw new InvalidOperationException("Sertifikanın özel anahtarı kartta bulunamadı.");
            var signature = session.Sign(Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS), key, data);
            return new { ok = true, signature = Convert.ToBase64String(signature), certificate = Convert.ToBase64String(certificate.RawData) };
        }
        finally { session.Logout(); }
    }
}
