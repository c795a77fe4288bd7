/*
 * Record of a code, its poll secret and an offset-aware expiry time.
 */
namespace Lorvodor.Client;

public sealed record LinkStartResponse(
    string Code,
    string PollSecret,
    DateTimeOffset ExpiresAt);
