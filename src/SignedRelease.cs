namespace Jaltalix.UpdateSecurity;
/// <summary>
/// The signed description of one release; hashes are SHA-256 in hex.
/// </summary>
public sealed record SignedRelease(string Product, string Channel, long Sequence, string Version, DateTimeOffset ExpiresAt, string PackageFile, long PackageSize, long UnpackedSize, string PackageSha256, string FeedSha256);
