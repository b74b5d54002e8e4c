/*
 * Sends an activation key to a PRO activation endpoint and reports whether the server approved it.
 * The request carries the trimmed key and has a 20-second limit that is linked to the caller's
 * token.
 */
using System.Net.Http.Json;
using System.Text.Json;
namespace AlroMex.ValheimLauncher.Core;

public sealed class LicenseService(HttpClient http)
{
    HttpClient client = http;
    public async Task<bool> ActivateAsync(string api, string activationKey, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(activationKey)) throw new InvalidDataException("활성화 키를 입력하세요.");
        if (!Uri.TryCreate(api.TrimEnd('/') + "/api/pro/activate", UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.UserInfo.Length > 0) throw new InvalidDataException("인증 서버는 HTTPS 주소여야 합니다.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var response = await client.PostAsJsonAsync(uri, new { key = activationKey.Trim() }, timeout.Token);
        if (!response.IsSuccessStatusCode) throw new IOException("PRO 인증 요청 실패 · HTTP " + (int)response.StatusCode);
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token));
        // The result is true only when the JSON root has "ok" set to literal true; a string "true"
        // or 1 gives false.
        return json.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
    }
}
