using System.Net;
using System.Net.Sockets;
namespace Jaltalix.UpdateSecurity.Tests;
public sealed class ReleaseSourceTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    string Destination => Path.Combine(folder, "downloaded.nupkg");
    public ReleaseSourceTests()
    {
        File.WriteAllText(Path.Combine(folder, "release.json"), "{}");
        File.WriteAllBytes(Path.Combine(folder, "package.nupkg"), new byte[10]);
    }
    public void Dispose() => Directory.Delete(folder, true);

    async Task ReadsMetadataAndDownloadsExactlySize(string baseOrFolder)
    {
        using var source = new ReleaseSource(baseOrFolder);
        Assert.Equal("{}"u8.ToArray(), await source.ReadMetadataAsync("release.json", default));
        await source.DownloadAsync("package.nupkg", Destination, 10, default);
        Assert.Equal(10, new FileInfo(Destination).Length);
    }

    [Fact]
    public Task FolderSourceReadsMetadataAndDownloadsExactlySize() => ReadsMetadataAndDownloadsExactlySize(folder);

    [Fact]
    public async Task LoopbackHttpSourceReadsMetadataAndDownloadsUnderItsBase()
    {
        int port; using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
        using var listener = new HttpListener(); listener.Prefixes.Add($"http://localhost:{port}/"); listener.Start();
        var serving = Task.Run(async () =>
        {
            for (var i = 0; i < 2; i++)
            {
                var context = await listener.GetContextAsync(); var path = context.Request.Url!.AbsolutePath;
                if (path.StartsWith("/releases/")) await context.Response.OutputStream.WriteAsync(File.ReadAllBytes(Path.Combine(folder, path[10..])));
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
        await ReadsMetadataAndDownloadsExactlySize($"http://localhost:{port}/releases");
        await serving;
    }

    [Theory]
    [InlineData("http://example.com/releases")]
    [InlineData("https://user:secret@example.com/releases")]
    [InlineData("https://example.com/releases?channel=stable")]
    [InlineData("https://example.com/releases#stable")]
    public void PlainHttpOffLoopbackAndBasesWithCredentialsQueryOrFragmentAreRefused(string source) =>
        Assert.Throws<InvalidDataException>(() => new ReleaseSource(source));

    [Theory]
    [InlineData("../release.json")]
    [InlineData("..\\release.json")]
    [InlineData("c:release.json")]
    public async Task NamesThatAreNotBareFileNamesAreRefused(string name)
    {
        using var source = new ReleaseSource(folder);
        await Assert.ThrowsAsync<InvalidDataException>(() => source.ReadMetadataAsync(name, default));
    }

    [Fact]
    public async Task MetadataOver64KiBIsRefused()
    {
        File.WriteAllBytes(Path.Combine(folder, "big.json"), new byte[ReleaseVerifier.MetadataLimit + 1]);
        using var source = new ReleaseSource(folder);
        await Assert.ThrowsAsync<InvalidDataException>(() => source.ReadMetadataAsync("big.json", default));
    }

    [Theory]
    [InlineData(9, typeof(InvalidDataException))]
    [InlineData(11, typeof(EndOfStreamException))]
    public async Task SourceLongerOrShorterThanSizeIsRefusedAndLeavesNoFile(long size, Type refusal)
    {
        using var source = new ReleaseSource(folder);
        await Assert.ThrowsAsync(refusal, () => source.DownloadAsync("package.nupkg", Destination, size, default));
        Assert.False(File.Exists(Destination) || File.Exists(Destination + ".partial"));
    }
}
