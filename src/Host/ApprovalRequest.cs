/*
 * Holds what an approval prompt needs apart from the peer: the guest's name, the user and the
 * address, plus an optional viewer id, a token that gives up on the answer, and an optional reason
 * against remembering it.
 */
namespace QuaraTra.Host;

/// <summary>
/// The part of a prompt's request that is not about the peer: what the guest calls it, who, and
/// from where.
/// </summary>
internal sealed record ApprovalRequest(string Name, string User, string Address)
{
    public string ViewerId { get; init; } = "";

    /// The peer's connection, or the countdown for somebody asked in front of nobody: the one
    /// thing that gives up on the answer.
    public CancellationToken Withdrawn { get; init; }

    /// Why "always allow" would not be true — what the guest presented, in a form that says so.
    /// Only the name can the client present to the host, so only the name can a remembered
    /// consent be true of.
    public string? NoAlwaysAllow { get; init; }
}
