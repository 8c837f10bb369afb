// Stands in for the hosted avatar catalogue: an HTTPS server on 127.0.0.1 answering the catalogue
// client's routes from the sample packs, each pack folder served as a zip built at start.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var port = int.Parse(config["port"] ?? config["CATALOGUE_PORT"] ?? "5443");
var pemPath = Path.GetFullPath(config["cert-pem"] ?? config["CATALOGUE_CERT_PEM"] ?? Path.Combine(Path.GetTempPath(), "catalogue-cert.pem"));
var packsDir = config["packs"] ?? config["CATALOGUE_PACKS"] ?? Path.Combine(AppContext.BaseDirectory, "packs");

var mods = JsonNode.Parse(File.ReadAllText(Path.Combine(packsDir, "catalogue.json")))!["mods"]!.AsArray()
    .Select(node => node!.AsObject()).ToList();
var files = mods.SelectMany(mod => mod["files"]!.AsArray().Select(file => (Mod: mod, File: file!.AsObject())))
    .ToDictionary(pair => Num(pair.File, "id"));
var zips = files.Values.Select(pair => (string)pair.File["folder"]!).Distinct()
    .ToDictionary(folder => folder, folder => Zip(Path.Combine(packsDir, folder)));
// Each logo is a solid 320x180 PNG, generated at start, whose colour is the first three bytes of
// the MD5 of the mod's name. The hosted catalogue serves uploaded images and resized thumbnails,
// but here the original and the thumbnail link to the same file.
var logos = mods.ToDictionary(mod => Num(mod, "id"), mod => Png(MD5.HashData(Encoding.UTF8.GetBytes((string)mod["name"]!))));

var cert = CreateCertificate();
Directory.CreateDirectory(Path.GetDirectoryName(pemPath)!);
File.WriteAllText(pemPath, cert.ExportCertificatePem() + "\n");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(cert)));
var app = builder.Build();
var v1 = app.MapGroup("/v1");

// No route asks for or checks an API key or token, while the hosted API refuses requests that
// carry neither.
v1.MapGet("/mods", (HttpRequest request, string? q, string? tag, string? creator, string? sort, int? offset, int? limit) =>
{
    int skip = offset ?? 0, take = limit ?? 100;
    if (skip < 0 || take is < 1 or > 100) return Error(400, "offset must be 0 or more and limit 1-100.");
    var order = (sort ?? "-popular").Trim();
    var key = SortKey(order.TrimStart('-'));
    if (key is null) return Error(400, $"Unknown sort field '{order}'.");
    var terms = (q ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var author = (creator ?? string.Empty).Trim('*', ' ');
    var found = mods.Where(mod => terms.All(term => new[] { "name", "name_id", "summary" }
            .Any(field => ((string?)mod[field] ?? string.Empty).Contains(term, StringComparison.OrdinalIgnoreCase))))
        .Where(mod => string.IsNullOrWhiteSpace(tag) || mod["tags"]!.AsArray().Any(t => string.Equals((string?)t!["name"], tag, StringComparison.OrdinalIgnoreCase)))
        .Where(mod => author.Length == 0 || new[] { "username", "display_name_portal" }
            .Any(field => ((string?)mod["submitted_by"]![field] ?? string.Empty).Contains(author, StringComparison.OrdinalIgnoreCase)));
    var sorted = (order.StartsWith('-') ? found.OrderByDescending(key) : found.OrderBy(key)).ThenBy(mod => Num(mod, "id")).ToList();
    return Page(sorted.Skip(skip).Take(take).Select(mod => ModJson(request, mod)), skip, take, sorted.Count);
});

v1.MapGet("/mods/{modId:long}", (HttpRequest request, long modId) =>
    FindMod(modId) is { } mod ? Json(ModJson(request, mod)) : Error(404, $"Mod {modId} not found."));

v1.MapGet("/mods/{modId:long}/files", (HttpRequest request, long modId) =>
{
    if (FindMod(modId) is not { } mod) return Error(404, $"Mod {modId} not found.");
    var platform = Platform(request);
    var list = FilesOf(mod).Where(file => platform.Length == 0 || Platforms(file).Contains(platform, StringComparer.OrdinalIgnoreCase)).ToList();
    // The file list always comes back whole in one page, reported as offset 0 and limit 100, and
    // no offset or limit from the query is read.
    return Page(list.Select(file => FileJson(request, mod, file)), 0, 100, list.Count);
});

v1.MapGet("/mods/{modId:long}/files/{fileId:long}", (HttpRequest request, long modId, long fileId) =>
    files.TryGetValue(fileId, out var pair) && Num(pair.Mod, "id") == modId
        ? Json(FileJson(request, pair.Mod, pair.File))
        : Error(404, $"File {fileId} of mod {modId} not found."));

v1.MapGet("/mods/{modId:long}/dependencies", (long modId) =>
{
    if (FindMod(modId) is not { } mod) return Error(404, $"Mod {modId} not found.");
    // Each dependency's date_added is the depending mod's own date_live, not a date recorded for
    // that dependency.
    var dependencies = mod["dependencies"]!.AsArray().Select(id => (JsonNode)new JsonObject
        { ["mod_id"] = id!.GetValue<long>(), ["date_added"] = Num(mod, "date_live") }).ToList();
    return Page(dependencies, 0, 100, dependencies.Count);
});

v1.MapGet("/download/{fileId:long}", (long fileId) =>
    !files.TryGetValue(fileId, out var pair) ? Error(404, $"File {fileId} not found.")
    : pair.File["bytes_per_second"] is { } rate ? new Trickle(zips[(string)pair.File["folder"]!].Bytes, rate.GetValue<int>())
    : Results.File(zips[(string)pair.File["folder"]!].Bytes, "application/zip", FileName(pair.Mod, pair.File)));

v1.MapGet("/logos/{modId:long}.png", (long modId) =>
    logos.TryGetValue(modId, out var png) ? Results.File(png, "image/png") : Error(404, $"Mod {modId} has no logo."));

await app.StartAsync();
Console.WriteLine($"catalogue listening on {app.Urls.First()}/v1 (certificate: {pemPath})");
await app.WaitForShutdownAsync();

JsonObject? FindMod(long id) => mods.FirstOrDefault(mod => Num(mod, "id") == id);

IEnumerable<JsonObject> FilesOf(JsonObject mod) => mod["files"]!.AsArray().Select(file => file!.AsObject())
    .OrderByDescending(file => Num(file, "date_added")).ThenByDescending(file => Num(file, "id"));

JsonObject ModJson(HttpRequest request, JsonObject mod)
{
    var id = Num(mod, "id");
    var platform = Platform(request);
    var result = mod.DeepClone().AsObject();
    result.Remove("files");
    result.Remove("dependencies");
    result["profile_url"] = $"{Base(request)}/mods/{id}";
    result["logo"] = new JsonObject { ["original"] = $"{Base(request)}/logos/{id}.png", ["thumb_320x180"] = $"{Base(request)}/logos/{id}.png" };
    result["platforms"] = PlatformsJson(FilesOf(mod).SelectMany(Platforms).Distinct(StringComparer.OrdinalIgnoreCase));
    var modfile = FilesOf(mod).FirstOrDefault(file => Platforms(file).Contains(platform, StringComparer.OrdinalIgnoreCase)) ?? FilesOf(mod).FirstOrDefault();
    result["modfile"] = modfile is null ? null : FileJson(request, mod, modfile);
    return result;
}

JsonObject FileJson(HttpRequest request, JsonObject mod, JsonObject file)
{
    var zip = zips[(string)file["folder"]!];
    // Every file reports the same fixed scan fields whatever it holds, unlike the hosted service,
    // which reports each file's actual scan.
    return new JsonObject
    {
        ["id"] = Num(file, "id"), ["mod_id"] = Num(mod, "id"), ["date_added"] = Num(file, "date_added"),
        ["filesize"] = zip.Bytes.LongLength, ["filesize_uncompressed"] = zip.Uncompressed,
        ["filehash"] = new JsonObject { ["md5"] = zip.Md5 },
        ["filename"] = FileName(mod, file), ["version"] = (string)file["version"]!,
        ["download"] = new JsonObject
        {
            ["binary_url"] = $"{Base(request)}/download/{Num(file, "id")}",
            ["date_expires"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()
        },
        ["platforms"] = PlatformsJson(Platforms(file)),
        ["virus_status"] = 1, ["virus_positive"] = 0
    };
}

static long Num(JsonNode node, string key) => node[key]!.GetValue<long>();
static string Base(HttpRequest request) => $"https://{request.Host}/v1";
static string Platform(HttpRequest request) => request.Headers["X-Modio-Platform"].ToString().Trim();
static string FileName(JsonObject mod, JsonObject file) => $"{mod["name_id"]}-{file["version"]}.zip";
static IEnumerable<string> Platforms(JsonObject file) => file["platforms"]!.AsArray().Select(platform => (string)platform!);
static JsonArray PlatformsJson(IEnumerable<string> platforms) =>
    new(platforms.Select(platform => (JsonNode)new JsonObject { ["platform"] = platform, ["status"] = 1 }).ToArray());
static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");
static IResult Error(int status, string message) =>
    Results.Json(new { error = new { code = status, message } }, statusCode: status);

static IResult Page(IEnumerable<JsonNode> items, int offset, int limit, int total)
{
    var data = new JsonArray(items.ToArray());
    return Json(new JsonObject
    {
        ["data"] = data, ["result_count"] = data.Count, ["result_offset"] = offset,
        ["result_limit"] = limit, ["result_total"] = total
    });
}

static Func<JsonObject, IComparable>? SortKey(string field) => field switch
{
    "popular" or "subscribers" => mod => Num(mod["stats"]!, "subscribers_total"),
    "downloads" => mod => Num(mod["stats"]!, "downloads_total"),
    "rating" => mod => mod["stats"]!["ratings_weighted_aggregate"]!.GetValue<double>(),
    "date_live" or "date_updated" or "id" => mod => Num(mod, field),
    "name" => mod => ((string)mod["name"]!).ToLowerInvariant(),
    _ => null
};

static (byte[] Bytes, long Uncompressed, string Md5) Zip(string directory)
{
    using var buffer = new MemoryStream();
    long uncompressed = 0;
    using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
    {
        foreach (var path in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var entry = zip.CreateEntry(Path.GetRelativePath(directory, path).Replace('\\', '/'), CompressionLevel.Optimal);
            // A fixed time keeps the zip, and so its MD5, the same from one start to the next.
            entry.LastWriteTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
            var data = File.ReadAllBytes(path);
            uncompressed += data.Length;
            using var stream = entry.Open();
            stream.Write(data);
        }
    }
    var bytes = buffer.ToArray();
    return (bytes, uncompressed, Convert.ToHexStringLower(MD5.HashData(bytes)));
}

static byte[] Png(byte[] colour)
{
    const int width = 320, height = 180;
    var raw = new byte[height * (width * 3 + 1)];
    for (var i = 0; i < raw.Length; i++) raw[i] = i % (width * 3 + 1) == 0 ? (byte)0 : colour[(i % (width * 3 + 1) - 1) % 3];
    using var deflated = new MemoryStream();
    using (var zlib = new ZLibStream(deflated, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(raw);
    using var png = new MemoryStream();
    png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
    var header = new byte[13];
    BinaryPrimitives.WriteInt32BigEndian(header, width);
    BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
    header[8] = 8;
    header[9] = 2;
    Chunk("IHDR", header);
    Chunk("IDAT", deflated.ToArray());
    Chunk("IEND", []);
    return png.ToArray();

    void Chunk(string type, byte[] data)
    {
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(typed);
        var crc = 0xFFFFFFFFu;
        foreach (var value in typed)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
        png.Write(number);
    }
}

static X509Certificate2 CreateCertificate()
{
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    names.AddIpAddress(IPAddress.Loopback);
    names.AddDnsName("localhost");
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
}

// A file whose catalogue entry sets "bytes_per_second" is sent at that rate, a tenth of a second
// at a time, as over a slow connection.
sealed record Trickle(byte[] Bytes, int BytesPerSecond) : IResult
{
    public async Task ExecuteAsync(HttpContext context)
    {
        context.Response.ContentType = "application/zip";
        context.Response.ContentLength = Bytes.Length;
        // At 1000 bytes per second the slice is 100 bytes per 100 ms. Below 10 bytes per second
        // the slice stays at 1 byte, so more is sent than asked.
        var slice = Math.Max(1, BytesPerSecond / 10);
        for (var sent = 0; sent < Bytes.Length; sent += slice)
        {
            await context.Response.Body.WriteAsync(Bytes.AsMemory(sent, Math.Min(slice, Bytes.Length - sent)), context.RequestAborted);
            await context.Response.Body.FlushAsync(context.RequestAborted);
            await Task.Delay(100, context.RequestAborted);
        }
    }
}
