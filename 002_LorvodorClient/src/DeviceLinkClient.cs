using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Lorvodor.Client;

/// <summary>
/// Vinculación de aparato por código: el poll (secreto en el cuerpo, nunca en la URL)
/// con intervalo fijo, 410 como código que ya no sirve, 429 con mensaje que explica
/// la espera; cierre duro (<c>ExpiresAt</c>).
/// No implementa IApexClient.
/// </summary>
public sealed class DeviceLinkClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public DeviceLinkClient(HttpClient http) => _http = http;

    /// <summary>Pide un código de vinculación.</summary>
    public async Task<LinkStartResponse> StartAsync(
        string deviceName, CancellationToken ct = default)
    {
        var res = await _http.PostAsJsonAsync(
            "api/devices/link/start", new LinkStartRequest(deviceName), Json, ct);
        // Only a 429 gets a message telling the user to wait; other failures share a generic one.
        if (!res.IsSuccessStatusCode)
            throw new ApexApiException((int)res.StatusCode,
                res.StatusCode == HttpStatusCode.TooManyRequests
                    ? "Demasiados intentos. Espera unos minutos y vuelve a intentarlo."
                    : "No se pudo pedir un código de vinculación.");
        return (await res.Content.ReadFromJsonAsync<LinkStartResponse>(Json, ct))!;
    }

    /// <summary>
    /// Pregunta cada <paramref name="interval"/> hasta que el
    /// servidor entregue el token, el código se consuma, caduque o se cancele.
    /// Devuelve el token; <c>null</c> si el código ya no sirve (410 del servidor o
    /// <c>ExpiresAt</c> en el cliente). Los fallos de red se toleran.
    /// </summary>
    public async Task<string?> WaitForTokenAsync(
        LinkStartResponse start, TimeSpan interval, CancellationToken ct = default)
    {
        // The deadline is only checked before each poll, so the last poll may start up to one
        // interval before ExpiresAt.
        while (DateTimeOffset.UtcNow < start.ExpiresAt)
        {
            try
            {
                using var res = await _http.PostAsJsonAsync("api/devices/link/poll",
                    new LinkPollRequest(start.Code, start.PollSecret), Json, ct);
                // 410 ends the wait at once since the code can never link again.
                if (res.StatusCode == HttpStatusCode.Gone)
                    return null;   // el código ya no sirve
                // Any other status, including 429 or 5xx, and any status other than linked is
                // released with its connection and just waits for the next poll.
                if (res.IsSuccessStatusCode)
                {
                    var body = (await res.Content.ReadFromJsonAsync<LinkPollResponse>(
                        Json, ct))!;
                    if (body.Status == "linked")
                        return body.DeviceToken;
                }
            }
            catch (Exception e) when (e is HttpRequestException
                                      || e is TaskCanceledException && !ct.IsCancellationRequested)
            {
                // Red caída, o tan lenta que el HttpClient agotó su tiempo: seguir preguntando
                // hasta ExpiresAt, sin inundar el servidor.
            }
            // The fixed delay also follows a network failure, keeping the poll rate steady;
            // cancelling ct ends the wait by throwing.
            await Task.Delay(interval, ct);
        }
        // Reaching ExpiresAt returns null, the same as a 410.
        return null;
    }
}
