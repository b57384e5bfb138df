/*
 * Fetches release metadata and package files from either a local directory or an HTTPS base URI
 * (plain HTTP only for loopback), chosen once in the constructor. ReadMetadataAsync and
 * DownloadAsync both open files through OpenAsync, which accepts only bare file names. Both copy
 * through CopyLimitedAsync, which stops with an error as soon as more bytes arrive than the caller
 * allows. Dispose releases the shared HttpClient.
 */
namespace Jaltalix.UpdateSecurity;
public sealed class ReleaseSource : IDisposable{
const long MetadataLimit=ReleaseVerifier.MetadataLimit;
readonly string? directory;
readonly Uri? baseUri;
/// <summary>
/// Redirects are turned off, so every response comes from the configured host itself.
/// </summary>
readonly HttpClient client=new(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(10)};
public ReleaseSource(string source){if(Uri.TryCreate(source,UriKind.Absolute,out var uri)&&uri.Scheme is "https" or "http"){if(uri.Scheme!="https"&&!uri.IsLoopback||uri.UserInfo.Length!=0||uri.Query.Length!=0||uri.Fragment.Length!=0)throw new InvalidDataException("Нужен HTTPS или локальный тестовый сервер.");baseUri=new(source.TrimEnd('/')+"/");}else directory=Path.GetFullPath(source);}
public async Task<byte[]> ReadMetadataAsync(string name,CancellationToken cancellationToken){using var stream=await OpenAsync(name,cancellationToken);using var output=new MemoryStream();await CopyLimitedAsync(stream,output,MetadataLimit,cancellationToken);return output.ToArray();}
/// <summary>
/// Bytes go to a ".partial" file that is moved into place only if exactly size bytes arrived.
/// CreateNew fails if a partial file is already there. The finally block removes any leftover
/// partial file after a failure.
/// </summary>
public async Task DownloadAsync(string name,string destination,long size,CancellationToken cancellationToken){var partial=destination+".partial";try{using(var input=await OpenAsync(name,cancellationToken))using(var output=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None)){if(await CopyLimitedAsync(input,output,size,cancellationToken)!=size)throw new EndOfStreamException("Скачивание пакета прервано.");output.Flush(true);}File.Move(partial,destination);}finally{File.Delete(partial);}}
async Task<Stream> OpenAsync(string name,CancellationToken cancellationToken){if(Path.GetFileName(name)!=name||name.Contains(':')||name.Contains('/')||name.Contains('\\'))throw new InvalidDataException("Недопустимое имя файла выпуска.");if(directory!=null)return new FileStream(Path.Combine(directory,name),FileMode.Open,FileAccess.Read,FileShare.Read);return await client.GetStreamAsync(new Uri(baseUri!,name),cancellationToken);}
static async Task<long> CopyLimitedAsync(Stream input,Stream output,long limit,CancellationToken cancellationToken){var buffer=new byte[80*1024];long total=0;int count;while((count=await input.ReadAsync(buffer,cancellationToken))!=0){total=checked(total+count);if(total>limit)throw new InvalidDataException("Размер файла превышает разрешённый.");await output.WriteAsync(buffer.AsMemory(0,count),cancellationToken);}return total;}
public void Dispose()=>client.Dispose();}
