using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Jaltalix.UpdateSecurity.Tests;
public sealed class ReleaseVerifierTests
{
    static readonly DateTimeOffset Now = new(2027, 1, 1, 0, 0, 0, TimeSpan.Zero);
    readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly ReleaseVerifier verifier;
    public ReleaseVerifierTests() => verifier = new(new Dictionary<string, string> { ["k1"] = key.ExportSubjectPublicKeyInfoPem() });

    static JsonObject Payload() => JsonNode.Parse($$"""
        {"product": "Jaltalix.Jaltalix", "channel": "stable", "sequence": 3, "version": "1.2.3", "expiresAt": "2027-06-01T00:00:00Z",
         "packageFile": "Jaltalix.Jaltalix-1.2.3-stable-full.nupkg", "packageSize": 1234, "unpackedSize": 5678,
         "packageSha256": "{{new string('a', 64)}}", "feedSha256": "{{new string('B', 64)}}"}
        """)!.AsObject();
    static byte[] Bytes(JsonObject payload) => Encoding.UTF8.GetBytes(payload.ToJsonString());
    static byte[] Envelope(byte[] payload, ECDsa signer, string keyId = "k1", byte[]? signed = null) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        keyId, payload = Convert.ToBase64String(payload),
        signature = Convert.ToBase64String(signer.SignData(signed ?? payload, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
    });
    (SignedRelease Release, ReleaseWatermark Watermark) Verify(JsonObject payload, string installed = "1.2.2", ReleaseWatermark? previous = null, bool allow = false, string channel = "stable") =>
        verifier.Verify(Envelope(Bytes(payload), key), channel, installed, previous, Now, allow);
    SignedRelease Release => Verify(Payload()).Release;

    [Fact]
    public void GenuineNewerReleaseIsReturnedWithAWatermarkThatRoundTrips()
    {
        var (release, watermark) = Verify(Payload());
        Assert.Equal(("1.2.3", 1234L, 5678L, new string('B', 64)), (release.Version, release.PackageSize, release.UnpackedSize, release.FeedSha256));
        Assert.Equal(new ReleaseWatermark(3, "1.2.3", ReleaseVerifier.Hash(Bytes(Payload()))), watermark);
        Assert.Equal(watermark, JsonSerializer.Deserialize<ReleaseWatermark>(JsonSerializer.Serialize(watermark, ReleaseVerifier.JsonOptions), ReleaseVerifier.JsonOptions));
    }

    [Fact]
    public void OversizedUnknownTamperedOrNonP256EnvelopesAreRefused()
    {
        var payload = Bytes(Payload());
        Assert.Throws<InvalidDataException>(() => verifier.Verify(new byte[ReleaseVerifier.MetadataLimit + 1], "stable", "1.2.2", null, Now));
        Assert.Throws<CryptographicException>(() => verifier.Verify(Envelope(payload, key, "k2"), "stable", "1.2.2", null, Now));
        var changed = Payload(); changed["sequence"] = 4;
        Assert.Throws<CryptographicException>(() => verifier.Verify(Envelope(Bytes(changed), key, signed: payload), "stable", "1.2.2", null, Now));
        using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        var other = new ReleaseVerifier(new Dictionary<string, string> { ["k1"] = p384.ExportSubjectPublicKeyInfoPem() });
        Assert.Throws<CryptographicException>(() => other.Verify(Envelope(payload, p384), "stable", "1.2.2", null, Now));
    }

    [Theory]
    [InlineData("""{"product": "Jaltalix.Other"}""")]
    [InlineData("""{"channel": "test"}""")]
    [InlineData("""{"sequence": 0}""")]
    [InlineData("""{"expiresAt": "2027-01-01T00:00:00Z"}""")]
    [InlineData("""{"packageSize": 0}""")]
    [InlineData("""{"packageSize": 4294967297}""")]
    [InlineData("""{"unpackedSize": 8589934593}""")]
    [InlineData("""{"channel": "beta", "packageFile": "Jaltalix.Jaltalix-1.2.3-beta-full.nupkg"}""", "beta")]
    [InlineData("""{"packageFile": "Jaltalix.Jaltalix-1.2.4-stable-full.nupkg"}""")]
    [InlineData("""{"packageFile": "Jaltalix.Jaltalix-1.2.3-test-full.nupkg"}""")]
    [InlineData("""{"packageSha256": "abc"}""")]
    [InlineData("""{"feedSha256": "abc"}""")]
    public void EachReleaseFieldRuleRefuses(string change, string channel = "stable")
    {
        var payload = Payload();
        foreach (var (name, value) in JsonNode.Parse(change)!.AsObject()) payload[name] = value?.DeepClone();
        Assert.Throws<InvalidDataException>(() => Verify(payload, channel: channel));
    }

    [Fact]
    public void LowerOrInstalledVersionIsRefusedUnlessReinstallIsAllowed()
    {
        Assert.Throws<InvalidDataException>(() => Verify(Payload(), installed: "1.10.0"));
        Assert.Throws<InvalidDataException>(() => Verify(Payload(), installed: "1.2.3"));
        Assert.Equal("1.2.3", Verify(Payload(), installed: "1.2.3", allow: true).Release.Version);
        Assert.Throws<InvalidDataException>(() => ReleaseVerifier.ParseVersion("1.02.3"));
    }

    [Fact]
    public void PreviousWatermarkRefusesReplayAndConflictButAcceptsTheSamePayload()
    {
        var watermark = Verify(Payload()).Watermark;
        Assert.Equal(watermark, Verify(Payload(), previous: watermark).Watermark);
        foreach (var previous in new[] { watermark with { Sequence = 4 }, new ReleaseWatermark(2, "1.3.0", watermark.PayloadSha256), watermark with { PayloadSha256 = new string('0', 64) } })
            Assert.Throws<InvalidDataException>(() => Verify(Payload(), previous: previous));
    }

    [Fact]
    public void FeedPassesOnlyWithItsHashInEitherCase()
    {
        var feed = "<feed/>"u8.ToArray(); var release = Release with { FeedSha256 = ReleaseVerifier.Hash(feed).ToLowerInvariant() };
        ReleaseVerifier.VerifyFeed(feed, release);
        ReleaseVerifier.VerifyFeed(feed, release with { FeedSha256 = ReleaseVerifier.Hash(feed) });
        Assert.Throws<CryptographicException>(() => ReleaseVerifier.VerifyFeed("<feed />"u8.ToArray(), release));
    }

    [Fact]
    public async Task PackagePassesOnlyWithTheSignedSizeAndHash()
    {
        var path = Path.GetTempFileName(); await File.WriteAllBytesAsync(path, new byte[1234]);
        var release = Release with { PackageSha256 = ReleaseVerifier.Hash(new byte[1234]) };
        await ReleaseVerifier.VerifyPackageAsync(path, release);
        await Assert.ThrowsAsync<CryptographicException>(() => ReleaseVerifier.VerifyPackageAsync(path, release with { PackageSize = 1233 }));
        await Assert.ThrowsAsync<CryptographicException>(() => ReleaseVerifier.VerifyPackageAsync(path, release with { PackageSha256 = ReleaseVerifier.Hash([1]) }));
        File.Delete(path);
    }

    [Fact]
    public void SpaceNeedsTwicePackageAndUnpackedPlus256MiB()
    {
        const long required = 2 * 1234 + 2 * 5678 + 256L * 1024 * 1024; var release = Release;
        ReleaseVerifier.RequireSpace(required, release);
        Assert.Throws<IOException>(() => ReleaseVerifier.RequireSpace(required - 1, release));
    }
}
