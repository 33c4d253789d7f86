namespace Beltatra.Domain.Spaces;

/// <summary>
/// Lifecycle states for a space item.
/// </summary>
public static class SpaceItemStates
{
    /// <summary>Proposed and waiting for a human. Rule origin only.</summary>
    public const string Review = "review";
    public const string Ready = "ready";
    public const string Taken = "taken";

    public const string Failed = "failed";
    public const string Done = "done";
    public const string Discarded = "discarded";

    /// <summary>
    /// Order follows the lifecycle from proposal to close, and lists every state, including taken,
    /// which Writable leaves out.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        [Review, Ready, Taken, Failed, Done, Discarded];

    /// <summary>Still on the way, and the only states that block deletion.</summary>
    public static readonly IReadOnlyList<string> Open = [Review, Ready, Taken, Failed];

    /// <summary>
    /// Open and Closed together cover All, each state in exactly one of them.
    /// </summary>
    public static readonly IReadOnlyList<string> Closed = [Done, Discarded];

    /// <summary>States a script or a human may set. <c>taken</c>
    /// has a verb that owns it.</summary>
    public static readonly IReadOnlyList<string> Writable = [Review, Ready, Failed, Done, Discarded];

    /// <summary>
    /// Keep this in step with Open by hand; a state added to Open but not here would block deletion
    /// yet read as closed.
    /// </summary>
    public static bool IsOpen(string state) => state is Review or Ready or Taken or Failed;
}
