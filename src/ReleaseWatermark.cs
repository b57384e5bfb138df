namespace Jaltalix.UpdateSecurity;
/// <summary>
/// The last accepted release, kept by the caller; PayloadSha256 ties a sequence to one payload.
/// </summary>
public sealed record ReleaseWatermark(long Sequence, string Version, string PayloadSha256);
