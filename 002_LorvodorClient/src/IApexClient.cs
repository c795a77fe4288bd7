/*
 * Asynchronous client contract for sessions, lap uploads, catalog import and capture-data queries.
 */
namespace Lorvodor.Client;

public interface IApexClient
{
    Task<CreateSessionResponse> CreateSessionAsync(CreateSessionRequest req);

    /// <summary>
    /// Each lap upload carries its session id, a sequence number, metadata and raw file bytes.
    /// </summary>
    Task<UploadLapResponse> UploadLapAsync(
        long sessionId,
        int sequence,
        UploadLapMeta meta,
        byte[] framesFile);

    Task CloseSessionAsync(long sessionId, CloseSessionRequest req);
    Task ImportCatalogAsync(CatalogImport catalog);
    Task<CaptureTracksDto> GetCaptureTracksAsync();
    Task<CaptureLastSessionResponse> GetLastSessionAsync();
}
