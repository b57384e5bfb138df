/*
 * Checks signed release metadata and the files it describes before an update goes ahead. Verify
 * reads a JSON envelope and checks its ECDSA signature with a trusted key looked up by key id. It
 * then checks the signed fields against the channel, the installed version and an earlier
 * watermark, and returns the release together with a new watermark for the caller to keep. The
 * feed, package and disk-space checks compare downloaded bytes or free space with hashes and sizes
 * taken from that verified release, so they depend on Verify's result.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Jaltalix.UpdateSecurity;
public sealed class ReleaseVerifier
{
    IReadOnlyDictionary<string, string> trustedKeys;
    public const string ProductId = "Jaltalix.Jaltalix";
    public const int MetadataLimit = 64 * 1024;
    public const long PackageLimit = 4L * 1024 * 1024 * 1024, UnpackedLimit = 8L * 1024 * 1024 * 1024;
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web);
    public ReleaseVerifier(IReadOnlyDictionary<string, string> trustedKeys) => this.trustedKeys = trustedKeys;
    /// <summary>
    /// The envelope size is checked before any parsing. The payload is deserialized only after its
    /// signature verifies, so unsigned content never reaches the field checks.
    /// </summary>
    public (SignedRelease Release, ReleaseWatermark Watermark) Verify(byte[] envelopeBytes, string channel, string installedVersion, ReleaseWatermark? previous, DateTimeOffset now, bool allowInstalledVersion = false)
    {
        if (envelopeBytes.Length > MetadataLimit) throw new InvalidDataException("Метаданные слишком велики.");
        var envelope = JsonSerializer.Deserialize<ReleaseEnvelope>(envelopeBytes, JsonOptions) ?? throw new InvalidDataException("Нет подписи выпуска.");
        if (!trustedKeys.TryGetValue(envelope.KeyId, out var publicKey)) throw new System.Security.Cryptography.CryptographicException("Неизвестный ключ выпуска.");
        var payload = Convert.FromBase64String(envelope.Payload); var signature = Convert.FromBase64String(envelope.Signature);
        using var ec = System.Security.Cryptography.ECDsa.Create(); ec.ImportFromPem(publicKey.AsSpan());
        // Only 256-bit EC keys are accepted. The signature must be raw r||s, which is 64 bytes for
        // P-256, over the payload bytes exactly as decoded.
        if (ec.KeySize != 256 || !ec.VerifyData(payload, signature, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) throw new System.Security.Cryptography.CryptographicException("Неверная подпись выпуска.");
        var release = JsonSerializer.Deserialize<SignedRelease>(payload, JsonOptions) ?? throw new InvalidDataException("Нет описания выпуска.");
        if (release.Product != ProductId || release.Channel != channel || release.Sequence < 1 || release.ExpiresAt <= now || release.PackageSize < 1 || release.PackageSize > PackageLimit || release.UnpackedSize < 1 || release.UnpackedSize > UnpackedLimit || !Regex.IsMatch(release.PackageFile, @"\AJaltalix\.Jaltalix-\d+\.\d+\.\d+-(test|stable)-full\.nupkg\z") || !IsHash(release.PackageSha256) || !IsHash(release.FeedSha256)) throw new InvalidDataException("Недопустимое описание выпуска.");
        var candidate = ParseVersion(release.Version); var installed = ParseVersion(installedVersion);
        // The package name must embed this exact version and channel. Reinstalling the installed
        // version passes only when allowInstalledVersion is true; for example, 1.2.0 over 1.2.0 is
        // rejected by default.
        if (release.PackageFile != $"{ProductId}-{release.Version}-{channel}-full.nupkg" || candidate < installed || (candidate == installed && !allowInstalledVersion)) throw new InvalidDataException("Повторная установка или понижение версии запрещены.");
        var watermark = new ReleaseWatermark(release.Sequence, release.Version, Hash(payload));
        // A lower sequence or lower version than the stored watermark is refused. An equal
        // sequence must reproduce the same watermark, so a differently signed payload reusing a
        // sequence number fails.
        if (previous != null && (release.Sequence < previous.Sequence || candidate < ParseVersion(previous.Version) || (release.Sequence == previous.Sequence && watermark != previous))) throw new InvalidDataException("Обнаружен повтор старых или противоречивых метаданных.");
        return (release, watermark);
    }
    public static Version ParseVersion(string value)
    {
        // Only plain major.minor.patch without leading zeros passes, so "1.02.0", "1.2" and
        // "1.2.0-beta" are refused before Version.Parse.
        if (!Regex.IsMatch(value, @"\A(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)\z")) throw new InvalidDataException("Версия должна иметь формат major.minor.patch.");
        return Version.Parse(value);
    }
    public static string Hash(byte[] bytes)
    {
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    }
    public static void VerifyFeed(byte[] bytes, SignedRelease release)
    {
        if (bytes.Length > MetadataLimit || !Hash(bytes).Equals(release.FeedSha256, StringComparison.OrdinalIgnoreCase)) throw new System.Security.Cryptography.CryptographicException("Описание пакетов подменено.");
    }
    public static async Task VerifyPackageAsync(string path, SignedRelease release, CancellationToken cancellationToken = default)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken);
        // The whole stream is hashed first, and the file length is then compared with the signed
        // size.
        if (stream.Length != release.PackageSize || !Convert.ToHexString(hash).Equals(release.PackageSha256, StringComparison.OrdinalIgnoreCase)) throw new System.Security.Cryptography.CryptographicException("Пакет обновления повреждён или подменён.");
    }
    public static void RequireSpace(long availableBytes, SignedRelease release)
    {
        // This allows two copies of the package plus two of the unpacked content plus 256 MiB. For
        // example, a 1 GiB package that unpacks to 2 GiB needs 6.25 GiB. The checked arithmetic
        // throws OverflowException instead of wrapping.
        var required = checked(release.PackageSize * 2 + release.UnpackedSize * 2 + 256L * 1024 * 1024);
        if (availableBytes < required) throw new IOException("Недостаточно свободного места для безопасного обновления.");
    }
    static bool IsHash(string value) => Regex.IsMatch(value, @"\A[0-9a-fA-F]{64}\z");
}
