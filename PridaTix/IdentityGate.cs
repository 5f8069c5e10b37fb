/*
 * Checks a typed operation code and a certificate subject's identity number against expected
 * SHA-256 hex digests, comparing the hash bytes in fixed time. A code is normalized and must be
 * exactly twelve hex digits before it is hashed, while a subject is parsed as DER and only digit
 * strings that pass the checksum are hashed.
 */
using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace PridaTix;
/// <summary>Backend yazılı güven kaynakları: TCKN SHA-256 ve operasyon kodu SHA-256.</summary>
internal static class IdentityGate {
    internal static string NormalizeCode(string value) => value.Trim().Replace("-", "").ToUpperInvariant();
    internal static bool CodeMatches(string code, string expectedHash) => Regex.IsMatch(code = NormalizeCode(code), "\\A[0-9A-F]{12}\\z", RegexOptions.CultureInvariant) && HashMatches(code, expectedHash);
    private static bool HashMatches(string value, string expectedHash) {
        if (!Regex.IsMatch(expectedHash, "\\A[0-9a-f]{64}\\z", RegexOptions.CultureInvariant)) return false;
        // The expected hash must be 64 lowercase hex digits, and the value is hashed as UTF-8, so
        // a code is compared in its normalized upper-case form.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)), Convert.FromHexString(expectedHash));
    }
    /// <summary>Subject attribute'ları tam anlamıyla ayrıştırır; düz metin içinde arama yapmaz.</summary>
    internal static bool SubjectMatches(string subject, string expectedHash) {
        try {
            var reader = new AsnReader(new X500DistinguishedName(subject).RawData, AsnEncodingRules.DER);
            var rdn = reader.ReadSequence(); reader.ThrowIfNotEmpty();
            var values = new HashSet<string>(StringComparer.Ordinal);
            while (rdn.HasData) {
                var set = rdn.ReadSetOf();
                while (set.HasData) {
                    var item = set.ReadSequence();
                    // Attributes with any other OID are skipped whole, so text elsewhere in the
                    // subject can never match.
                    if (item.ReadObjectIdentifier() != "2.5.4.5") { item.ReadEncodedValue(); item.ThrowIfNotEmpty(); continue; }
                    var tag = item.PeekTag();
                    if (tag.TagClass != TagClass.Universal) return false;
                    var text = item.ReadCharacterString((UniversalTagNumber)tag.TagValue); item.ThrowIfNotEmpty();
                    var tckn = Regex.Replace(text.Trim(), "[^0-9]", "");
                    if (ValidTckn(tckn)) values.Add(tckn);
                }
            }
            // Duplicates collapse in the set, so the same number twice still passes, but two
            // different valid numbers fail; any parse exception also gives false.
            return values.Count == 1 && HashMatches(values.Single(), expectedHash);
        } catch { return false; }
    }
    internal static bool ValidTckn(string tckn) {
        if (!Regex.IsMatch(tckn, "\\A[1-9][0-9]{10}\\z", RegexOptions.CultureInvariant)) return false;
        var d = tckn.Select(c => c - '0').ToArray();
        int odd = d[0] + d[2] + d[4] + d[6] + d[8], even = d[1] + d[3] + d[5] + d[7];
        // Example 10000000078: odd is 1 and even is 0, so 1*7 gives digit ten as 7, and 1+7=8
        // gives digit eleven; the added 10 turns a negative remainder such as 7-9=-2 into 8.
        return ((odd * 7 - even) % 10 + 10) % 10 == d[9] && d.Take(10).Sum() % 10 == d[10];
    }
}
