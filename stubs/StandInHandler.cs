using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using AlroMex.ValheimLauncher.Core;

namespace AlroMex.ValheimLauncher.StandIns;

/// <summary>
/// Stand-in for the three servers the launcher talks to over HTTP, passed to LauncherRuntime as its
/// handler: the SteamCMD download (SteamInstaller.DownloadUri answers a zip of the steamcmd.exe
/// and valheim_server.exe stand-ins beside this file, with their Unix modes), the licence server
/// (POST .../api/pro/activate always refuses with {"ok": false}) and Discord webhooks (a POST to
/// /api/webhooks/{id}/{token} is accepted with 204 and its body kept in Webhooks).
/// </summary>
public sealed class StandInHandler(string stubsDirectory) : HttpMessageHandler
{
    readonly List<string> webhooks = [];

    /// <summary>
    /// The bodies of the webhook posts received so far, oldest first.
    /// </summary>
    public IReadOnlyList<string> Webhooks { get { lock (webhooks) return [.. webhooks]; } }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var uri = request.RequestUri!;
        if (request.Method == HttpMethod.Get && uri == SteamInstaller.DownloadUri)
            return new(HttpStatusCode.OK) { Content = new ByteArrayContent(SteamCmdZip()) };
        if (request.Method == HttpMethod.Post && uri.AbsolutePath.EndsWith("/api/pro/activate", StringComparison.Ordinal))
            return new(HttpStatusCode.OK) { Content = new StringContent("{\"ok\": false}", Encoding.UTF8, "application/json") };
        if (request.Method == HttpMethod.Post && Regex.IsMatch(uri.AbsolutePath, @"^/api(?:/v\d+)?/webhooks/\d+/[^/]+$"))
        {
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
            lock (webhooks) webhooks.Add(body);
            return new(HttpStatusCode.NoContent);
        }
        return new(HttpStatusCode.NotFound);
    }

    byte[] SteamCmdZip()
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            // On Unix, CreateEntryFromFile stores the file's mode in the entry.
            foreach (var name in new[] { "steamcmd.exe", "valheim_server.exe" })
                zip.CreateEntryFromFile(Path.Combine(stubsDirectory, name), name);
        return buffer.ToArray();
    }
}
