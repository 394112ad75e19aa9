// Stands in for the mod hub, the outside web service that the server's ModHubService calls at
// config.json "Hub" (BaseUrl:Port + ApiPath). It serves the mods of a folder of mod zips, each
// zip holding one top folder with the module.json that names the mod, as the server unpacks it
// into Modules/:
//   GET {ApiPath}/mods               the mods (id, name, author, version, downloadUrl)
//   GET {ApiPath}/mods/{id}/details  one mod, with its description
//   GET {ApiPath}/mods/files/{zip}   the zip, as the downloadUrl names it
using System.IO.Compression;
using System.Text.Json;

namespace Torlavan.Stubs.ModHub;

public static class ModHubServer
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// The hub on <c>--urls</c> (default http://127.0.0.1:5113), serving the zips of <c>--mods</c>
    /// (default ./mods) under <c>--apiPath</c> (default /api).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration[WebHostDefaults.ServerUrlsKey]))
            builder.WebHost.UseUrls("http://127.0.0.1:5113");
        var app = builder.Build();
        var folder = Path.GetFullPath(app.Configuration["mods"] ?? "mods");
        var api = app.Configuration["apiPath"] ?? "/api";

        app.MapGet(api + "/mods", (HttpRequest request) => ReadMods(folder, request, api));
        app.MapGet(api + "/mods/{id}/details", (string id, HttpRequest request) =>
            ReadMods(folder, request, api).FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase)) is { } mod
                ? Results.Ok(mod)
                : Results.NotFound());
        app.MapGet(api + "/mods/files/{file}", (string file) =>
        {
            var path = Path.Combine(folder, Path.GetFileName(file));
            return File.Exists(path) ? Results.File(path, "application/zip", Path.GetFileName(path)) : Results.NotFound();
        });
        return app;
    }

    /// <summary>A mod as the hub lists it; the list and the details answer with the same fields.</summary>
    public sealed record HubMod(string Id, string Name, string Author, string Version, string DownloadUrl, string Description);

    private static List<HubMod> ReadMods(string folder, HttpRequest request, string api)
    {
        var mods = new List<HubMod>();
        if (!Directory.Exists(folder))
            return mods;

        foreach (var zipPath in Directory.GetFiles(folder, "*.zip").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            using var zip = ZipFile.OpenRead(zipPath);
            // The module.json of the zip's top folder (or of its root).
            var entry = zip.Entries.FirstOrDefault(e => e.Name == "module.json" && e.FullName.Count(c => c == '/') <= 1);
            if (entry is null)
                continue;

            using var stream = entry.Open();
            using var manifest = JsonDocument.Parse(stream);
            var root = manifest.RootElement;
            string Read(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
            var id = Read("id");
            if (id.Length == 0)
                continue;

            var url = $"{request.Scheme}://{request.Host}{api}/mods/files/{Uri.EscapeDataString(Path.GetFileName(zipPath))}";
            mods.Add(new HubMod(id, Read("displayName") is { Length: > 0 } name ? name : id, Read("author"), Read("version"), url, Read("description")));
        }

        return mods;
    }
}
