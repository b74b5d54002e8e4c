/*
 * Posts a message to the Discord webhook stored in a server profile. The optional callback passed
 * to the constructor runs before each send. SendAsync checks the webhook with ValidateWebhook,
 * cuts the text to 1900 characters, masks the profile's secrets in it, and posts JSON with a
 * 20-second limit. A 429 status and any other failure status become an IOException.
 */
using System.Net;
using System.Net.Http.Json;
namespace AlroMex.ValheimLauncher.Core;

public sealed class DiscordService(HttpClient http, Action? authorize = null)
{
    HttpClient client = http; Action? authorizeGui = authorize;
    public static Uri ValidateWebhook(string value)
    {
        // Only absolute https URLs on one of the four listed hosts pass, with the host compared in
        // lower case. The path must be /api, an optional /vN, /webhooks/, a numeric id and then a
        // token; anything else throws.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var url) || url.Scheme != "https" || !(new[] { "discord.com", "discordapp.com", "canary.discord.com", "ptb.discord.com" }).Contains(url.Host.ToLowerInvariant()) || !System.Text.RegularExpressions.Regex.IsMatch(url.AbsolutePath, "^/api(?:/v\\d+)?/webhooks/\\d+/[A-Za-z0-9_-]+$")) throw new InvalidDataException("올바른 Discord Webhook 주소를 입력하세요.");
        return url;
    }
    public async Task SendAsync(ServerProfile profile, string message, CancellationToken ct)
    {
        authorizeGui?.Invoke();
        var url = ValidateWebhook(profile.Get("webhook"));
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        var text = message.Length > 1900 ? message[..1900] : message;
        // Empty secret values are skipped, because Replace throws on an empty search string.
        foreach (var secret in new[] { "password", "webhook", "remoteToken" }) if (profile.Get(secret).Length > 0) text = text.Replace(profile.Get(secret), "[숨김]", StringComparison.Ordinal);
        // An empty allowed_mentions parse list stops the text from pinging users, roles or
        // everyone.
        using var response = await client.PostAsJsonAsync(url, new { username = profile.Get("discordName", "TalsaNex"), content = text, allowed_mentions = new { parse = Array.Empty<string>() } }, timeout.Token);
        if (response.StatusCode == HttpStatusCode.TooManyRequests) throw new IOException("Discord 전송 제한에 도달했습니다. 잠시 후 다시 시도하세요.");
        if (!response.IsSuccessStatusCode) throw new IOException("Discord 전송 실패 · HTTP " + (int)response.StatusCode);
    }
}
