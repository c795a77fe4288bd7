/*
 * Record with a status string plus a device token and device id, both nullable.
 */
namespace Lorvodor.Client;

public sealed record LinkPollResponse(
    string Status,
    string? DeviceToken,
    long? DeviceId);
