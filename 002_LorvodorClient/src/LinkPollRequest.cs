/*
 * Immutable record carrying a code together with its poll secret string.
 */
namespace Lorvodor.Client;

public sealed record LinkPollRequest(string Code, string PollSecret);
