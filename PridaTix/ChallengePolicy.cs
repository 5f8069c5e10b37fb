/*
 * Parses a JSON login challenge, checks it against an exact field set, a fixed origin list, format
 * patterns and a short validity window, and returns the accepted fields as a ChallengeInfo. A
 * replay guard then records each accepted challenge by origin and id until it expires, so a second
 * use of the same challenge is refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PridaTix;

internal static class ChallengePolicy
{
    static readonly string[] Origins = { "https://imza.valvania.example", "https://sample-site.example", "https://www.sample-site.example" };
    /// <summary>
    /// Comparison is exact and ordinal, so a trailing slash or different letter case fails, and
    /// null returns false.
    /// </summary>
    internal static bool AllowedOrigin(string origin) => origin != null && Origins.Contains(origin, StringComparer.Ordinal);
    internal static ChallengeInfo Validate(string json, string? requestOrigin = null, DateTimeOffset? clock = null)
    {
        try
        {
            // MaxDepth 8 rejects deeper nesting as a JsonException, which the catch below turns
            // into CHALLENGE_INVALID.
            using var doc = System.Text.Json.JsonDocument.Parse(json, new System.Text.Json.JsonDocumentOptions { MaxDepth =8});
            var root=doc.RootElement; if(root.ValueKind!=System.Text.Json.JsonValueKind.Object)throw new InvalidDataException();
            var fields=root.EnumerateObject().Select(p=>p.Name).ToArray();
            var expected=new[]{"version","purpose","challenge_id","nonce","issued_at","expires_at","audience","origin","operation_code_hash","expected_tckn_hash"};
            // Names are counted as they appear, so a repeated key, an extra key or a missing key
            // each fails this check.
            if(fields.Length!=expected.Length||fields.Distinct(StringComparer.Ordinal).Count()!=fields.Length||expected.Any(f=>!fields.Contains(f,StringComparer.Ordinal)))throw new InvalidDataException();
            string origin=root.GetProperty("origin").GetString();
            // When the caller supplies the request origin, the challenge must name exactly that
            // origin.
            if(!AllowedOrigin(origin)||(requestOrigin!=null&&origin!=requestOrigin))throw new InvalidDataException();
            string id=root.GetProperty("challenge_id").GetString()??"",nonce=root.GetProperty("nonce").GetString()??"";
            DateTimeOffset now=clock??DateTimeOffset.UtcNow;
            if(root.GetProperty("version").GetInt32()!=1||root.GetProperty("purpose").GetString()!="valvania_crm_login_v1"||
                !Regex.IsMatch(id,"\\A[0-9a-f]{32}\\z")||!Regex.IsMatch(nonce,"\\A[A-Za-z0-9_-]{43}\\z")||
                root.GetProperty("audience").GetString()!=new Uri(origin).Authority||
                !DateTimeOffset.TryParse(root.GetProperty("issued_at").GetString(),CultureInfo.InvariantCulture,DateTimeStyles.None,out var issued)||
                !DateTimeOffset.TryParse(root.GetProperty("expires_at").GetString(),CultureInfo.InvariantCulture,DateTimeStyles.None,out var expires)||
                expires<=now||issued>now.AddSeconds(30)||expires<=issued||expires-issued>TimeSpan.FromSeconds(120))throw new InvalidDataException();
            string operation=root.GetProperty("operation_code_hash").GetString()??"", tckn=root.GetProperty("expected_tckn_hash").GetString()??"";
            if(!Regex.IsMatch(operation,"\\A[0-9a-f]{64}\\z")||!Regex.IsMatch(tckn,"\\A[0-9a-f]{64}\\z"))throw new InvalidDataException();
            return new ChallengeInfo(id,origin,expires,operation,tckn);
        }
        catch(Exception exception) when(exception is System.Text.Json.JsonException||exception is InvalidOperationException||exception is FormatException||exception is KeyNotFoundException||exception is InvalidDataException||exception is OverflowException)
        {throw new InvalidDataException("CHALLENGE_INVALID");}
    }
}
internal sealed class ChallengeReplayGuard
{
    /// <summary>
    /// Maps "origin/id" to the challenge expiry; shared across threads under a lock on itself.
    /// </summary>
    readonly Dictionary<string,DateTimeOffset> consumed=new(StringComparer.Ordinal);
    /// <summary>
    /// Expired entries are purged first; a fresh challenge is still refused while 512 unexpired
    /// entries are held.
    /// </summary>
    internal bool TryConsume(ChallengeInfo challenge,DateTimeOffset? clock=null)
    {var now=clock??DateTimeOffset.UtcNow;lock(consumed){foreach(var key in consumed.Where(p=>p.Value<=now).Select(p=>p.Key).ToArray())consumed.Remove(key);
    var entryKey=challenge.Origin+"/"+challenge.Id;if(challenge.Expires<=now||consumed.ContainsKey(entryKey)||consumed.Count>=512)return false;consumed.Add(entryKey,challenge.Expires);return true;}}
}
/// <summary>
/// A validated login challenge: the fields the login view and the replay guard use.
/// </summary>
internal sealed record ChallengeInfo(string Id, string Origin, DateTimeOffset Expires, string CodeHash, string TcknHash);
