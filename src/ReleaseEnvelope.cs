namespace Jaltalix.UpdateSecurity;
/// <summary>
/// The release file: the trusted key's id, the base64 payload bytes (a SignedRelease) and their base64
/// 64-byte P-256 r||s signature over SHA-256.
/// </summary>
public sealed record ReleaseEnvelope(string KeyId, string Payload, string Signature);
