namespace PridaTix;

/// <summary>
/// One certificate on one token, as the PKCS#11 worker reads it. As a record, it compares by value.
/// </summary>
internal sealed record CardInfo(
    string ModuleId,
    ulong SlotId,
    string TokenSerial,
    string Subject,
    string Issuer,
    string Serial,
    DateTime ValidFrom,
    DateTime ValidUntil,
    string Thumbprint,
    string Library
);
