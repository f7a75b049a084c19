// Stand-in for Ideora's update server and download server, which can't be had here.
// dotnet run -- --port N --version V [--patch-from V --patch DIR] [--full DIR]
// Zips each folder given (its contents at the zip's root) and serves, on 127.0.0.1 only,
// GET /api/client/latest (the release as JSON), GET /patch.zip and /full.zip; anything else is 404.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

var options = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
string prefix = "http://127.0.0.1:" + options["port"] + "/";
var latest = new Dictionary<string, object> { ["version"] = options["version"] };
var packages = new Dictionary<string, byte[]>();

void AddPackage(string folder, string name, string urlKey, string shaKey, string sizeKey)
{
    var zip = new MemoryStream();
    ZipFile.CreateFromDirectory(folder, zip);
    byte[] bytes = zip.ToArray();
    packages["/" + name] = bytes;
    latest[urlKey] = prefix + name;
    latest[shaKey] = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    latest[sizeKey] = bytes.LongLength;
}

if (options.ContainsKey("patch"))
{
    latest["patchFromVersion"] = options["patch-from"];
    AddPackage(options["patch"], "patch.zip", "patchUrl", "patchSha256", "patchSize");
}
if (options.ContainsKey("full")) AddPackage(options["full"], "full.zip", "url", "sha256", "size");

using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine("listening on " + prefix);
while (true)
{
    HttpListenerContext context = listener.GetContext();
    string path = context.Request.Url.AbsolutePath;
    byte[] body = null;
    if (context.Request.HttpMethod == "GET" && path == "/api/client/latest")
    {
        body = JsonSerializer.SerializeToUtf8Bytes(latest);
        context.Response.ContentType = "application/json";
    }
    else if (context.Request.HttpMethod == "GET") packages.TryGetValue(path, out body);
    if (body == null) context.Response.StatusCode = 404;
    else
    {
        context.Response.ContentLength64 = body.LongLength;
        context.Response.OutputStream.Write(body);
    }
    context.Response.Close();
}
