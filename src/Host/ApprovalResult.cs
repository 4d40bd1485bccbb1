namespace QuaraTra.Host;

/// <summary>
/// What someone said about a prompt, and whether to keep that answer.
/// </summary>
internal sealed record ApprovalResult(bool Allowed, bool Remember)
{
}
