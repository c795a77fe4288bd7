/*
 * Record wrapping one capture session DTO as a response payload.
 */
namespace Lorvodor.Client;

public sealed record CaptureLastSessionResponse(CaptureLastSessionDto Session);
