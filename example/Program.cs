// A caller's part: read and verify the release, keep its watermark, check the feed and free space,
// then download the package and check it.
using System.Text.Json;
using Jaltalix.UpdateSecurity;

if (args.Length != 8)
{
    Console.Error.WriteLine("Использование: <source> <channel> <installed-version> <key-id> <public-key.pem> <release-file> <feed-file> <destination-folder>");
    return 2;
}
try
{
    var destination = Directory.CreateDirectory(args[7]).FullName;
    var watermarkPath = Path.Combine(destination, "watermark.json");
    var previous = File.Exists(watermarkPath) ? JsonSerializer.Deserialize<ReleaseWatermark>(File.ReadAllBytes(watermarkPath), ReleaseVerifier.JsonOptions) : null;
    using var source = new ReleaseSource(args[0]);
    var verifier = new ReleaseVerifier(new Dictionary<string, string> { [args[3]] = File.ReadAllText(args[4]) });
    var (release, watermark) = verifier.Verify(await source.ReadMetadataAsync(args[5], default), args[1], args[2], previous, DateTimeOffset.UtcNow);
    File.WriteAllBytes(watermarkPath, JsonSerializer.SerializeToUtf8Bytes(watermark, ReleaseVerifier.JsonOptions));
    ReleaseVerifier.VerifyFeed(await source.ReadMetadataAsync(args[6], default), release);
    ReleaseVerifier.RequireSpace(new DriveInfo(destination).AvailableFreeSpace, release);
    var package = Path.Combine(destination, release.PackageFile);
    await source.DownloadAsync(release.PackageFile, package, release.PackageSize, default);
    await ReleaseVerifier.VerifyPackageAsync(package, release);
    Console.WriteLine($"Проверен выпуск {release.Version}: {package}");
    return 0;
}
catch (Exception exception)
{
    Console.Error.WriteLine(exception.Message);
    return 1;
}
