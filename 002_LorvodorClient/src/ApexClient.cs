using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Lorvodor.Client;

/// <summary>El servidor respondió un error que no es de red (4xx explicable al usuario, o 5xx tras agotar los reintentos).</summary>
public sealed class ApexApiException : InvalidOperationException
{
    /// <summary>
    /// StatusCode lets callers tell 4xx apart from an exhausted 5xx.
    /// </summary>
    public ApexApiException(int statusCode, string message) : base(message) => StatusCode = statusCode;
    public int StatusCode { get; }
}

/// <summary>Cliente HTTP con reintento acotado (error de red o 5xx) y token puesto al vuelo.</summary>
public sealed class HttpApexClient : IApexClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, matching the API.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly Func<Task<string>> _getToken;
    private readonly int _maxAttempts;

    /// <summary>
    /// With maxAttempts of 1 or less the first response is returned and a network error propagates
    /// without any retry.
    /// </summary>
    public HttpApexClient(HttpClient http, Func<Task<string>> getToken, int maxAttempts = 5)
    {
        _http = http;
        _getToken = getToken;
        _maxAttempts = maxAttempts;
    }

    public async Task<CreateSessionResponse> CreateSessionAsync(CreateSessionRequest req)
    {
        var res = await SendAsync(HttpMethod.Post, "api/ingest/sessions",
            JsonBody(req));
        return await ReadAsync<CreateSessionResponse>(res);
    }

    public async Task<UploadLapResponse> UploadLapAsync(
        long sessionId, int sequence, UploadLapMeta meta, byte[] framesFile)
    {
        var res = await SendAsync(HttpMethod.Put,
            $"api/ingest/sessions/{sessionId}/laps/{sequence}",
            () =>
            {
                // Each attempt gets a new multipart body built from the same bytes, so a retry
                // resends the whole frames file.
                var content = new MultipartFormDataContent();
                content.Add(new StringContent(JsonSerializer.Serialize(meta, Json)), "meta");
                var bytes = new ByteArrayContent(framesFile);
                bytes.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                content.Add(bytes, "frames", $"lap-{sequence}.a2pf");
                return content;
            });
        return await ReadAsync<UploadLapResponse>(res);
    }

    public async Task CloseSessionAsync(long sessionId, CloseSessionRequest req)
    {
        var res = await SendAsync(HttpMethod.Post,
            $"api/ingest/sessions/{sessionId}/close", JsonBody(req));
        await ReadAsync<object>(res);   // 2xx o excepción; no hace falta el cuerpo
    }

    public async Task ImportCatalogAsync(CatalogImport catalog)
    {
        var res = await SendAsync(HttpMethod.Post, "api/ingest/catalog", JsonBody(catalog));
        await ReadAsync<object>(res);
    }

    public async Task<CaptureTracksDto> GetCaptureTracksAsync()
    {
        var res = await SendAsync(HttpMethod.Get, "api/capture/tracks", null);
        return await ReadAsync<CaptureTracksDto>(res);
    }

    public async Task<CaptureLastSessionResponse> GetLastSessionAsync()
    {
        var res = await SendAsync(HttpMethod.Get, "api/capture/last-session", null);
        return await ReadAsync<CaptureLastSessionResponse>(res);
    }

    private static Func<HttpContent> JsonBody<T>(T value)
    {
        // JSON serializado por adelantado: las propiedades usan camelCase como el API.
        var body = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        // The bytes are serialized once and shared; only the content wrapper is new per attempt.
        return () => new ByteArrayContent(body)
        {
            Headers = { ContentType = new MediaTypeHeaderValue("application/json") },
        };
    }

    /// <summary>El contenido se fabrica por intento (un <see cref="HttpContent"/> no se puede reusar).</summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method, string path, Func<HttpContent>? content)
    {
        // Reintento acotado con espera creciente entre intento e intento:
        // red y 5xx. Los 4xx no se reintentan: explican qué le pasa al usuario.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // The request is rebuilt on every attempt because an HttpRequestMessage and its
                // content cannot be sent twice; the token is also fetched again each time.
                using var request = new HttpRequestMessage(method, path)
                {
                    Content = content?.Invoke(),
                };
                request.Headers.Authorization = new AuthenticationHeaderValue(
                    "Bearer", await _getToken());
                var response = await _http.SendAsync(request);
                // A 5xx on the last attempt is returned rather than thrown, so ReadAsync turns it
                // into an ApexApiException carrying the status and body.
                if ((int)response.StatusCode < 500 || attempt >= _maxAttempts)
                    return response;   // ReadAsync convierte el 4xx en excepción
                // The 5xx that is retried is released here, with its connection.
                response.Dispose();
            }
            catch (HttpRequestException) when (attempt < _maxAttempts)
            {
                // Red caída: se reintenta en el próximo ciclo (curva 2→16 s).
            }
            // The wait doubles with the attempt number: 2, 4, 8 and 16 seconds with the default of
            // five attempts, and no wait follows the last one because it returns or throws first.
            await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)));
        }
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
        {
            // The server body is kept in the message so a 4xx explains itself to the user.
            var body = await response.Content.ReadAsStringAsync();
            throw new ApexApiException((int)response.StatusCode,
                $"El servidor respondió {(int)response.StatusCode}: {body}");
        }
        // Close and import read into object only to raise errors on non-2xx, and an empty body
        // yields default instead of a JSON parse failure.
        if (response.Content.Headers.ContentLength == 0 ||
            typeof(T) == typeof(object))
            return default!;
        return (await response.Content.ReadFromJsonAsync<T>(Json))!;
    }
}
