using System.Text.Json.Nodes;
using Beltatra.Domain.Localization;

namespace Beltatra.Domain.Spaces;

/// <summary>
/// One column a row fills: the column, where the value comes from, where
/// that source is read from, and the value itself.
/// </summary>
public sealed record SpaceItemFill(string Column, string Source, string? From, JsonNode? Value);

/// <summary>
/// Aggregate function names.
/// </summary>
public static class SpaceAggregates
{
    /// <summary>
    /// These strings are compared as written, so they are lower case and must not be renamed.
    /// </summary>
    public const string Sum = "sum";
    public const string Average = "avg";
    public const string Min = "min";
    public const string Max = "max";
    public const string Count = "count";
    public const string First = "first";
    public const string Last = "last";

    /// <summary>
    /// The functions a <c>kpi</c> block may use.
    /// </summary>
    public static readonly IReadOnlyList<string> Kpi =
    [
        Sum, Average, Min, Max, Count, First, Last,
    ];
}

/// <summary>
/// A focus pick: one filter and the cells it selects.
/// </summary>
public sealed record SpaceFocusPicked(SpaceQueryFilter Pick, IReadOnlyList<string> Cells);

/// <summary>
/// Where an Action row got to.
/// </summary>
public static class SpaceItemActOutcomes
{
    public const string Written = "written";
    public const string Edited = "edited";
    public const string Started = "started";
    public const string Done = "done";
    public const string Failed = "failed";
    public const string Unknown = "unknown";

    /// <summary>
    /// Order matches the constants above. A new outcome must be added here as well as declared, or
    /// anything that checks against this list will not know it.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        [Written, Edited, Started, Done, Failed, Unknown];
}

/// <summary>
/// Why an Action row has the status it has.
/// </summary>
public static class SpaceItemActReasons
{
    public const string Changed = "changed";
    public const string Off = "off";
    public const string NotATool = "not_a_tool";
    public const string Arguments = "arguments";
    public const string Company = "company";
    public const string Asked = "asked";
    public const string Refused = "refused";
    public const string Unknown = "unknown";
    public const string NotRun = "not_run";
    public const string PrepareOnly = "prepare_only";
    public const string Expired = "expired";
    public const string Files = "files";

    /// <summary>
    /// Every reason code.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Changed, Off, NotATool, Arguments, Company, Asked,
        Refused, Unknown, NotRun, PrepareOnly, Expired, Files,
    ];

    /// <summary>
    /// The translated wording for a reason code. For <c>refused</c> a
    /// non-blank <paramref name="detail"/> is appended after the wording.
    /// </summary>
    public static string Words(string code, string? detail = null)
    {
        // Both placeholders are always supplied, so a wording may use {detail} or {minutes}
        // whatever the code. The minutes value is formatted with the invariant culture so the
        // number reads the same in every locale. A null detail becomes an empty string.
        var words = UiText.Get($"engine_space.item_act_reason_{code}", ("detail", detail ?? ""), ("minutes", SpaceItemLimits.ActQueueMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // The detail is appended only for refused and only when it is not blank. Other codes never
        // get it after the wording, though their text may still show it through {detail}.
        return code == Refused && !string.IsNullOrWhiteSpace(detail) ? $"{words} {detail}" : words;
    }
}

/// <summary>
/// One action-row output field with its kind, whether it is required, its
/// choices, its description, and whether it is editable.
/// </summary>
public sealed record SpaceItemActField(string Name, string Kind, bool Required, IReadOnlyList<string>? Choices, string Description, bool Editable, bool Destination = false, bool Reference = false);

/// <summary>
/// The members of an act: the tool, its arguments, whether it is final,
/// and its intent, plus the shown keys and the flags.
/// </summary>
public sealed record SpaceItemActMembers(string? Tool, JsonObject? Arguments, bool? FinalAct, string? Intent)
{
    /// <summary>
    /// Each instance starts with its own empty object rather than null, so callers can add keys
    /// without a null check.
    /// </summary>
    public JsonObject Shown { get; init; } = new();

    /// <summary>
    /// Like Shown, this is a fresh empty object unless set at creation.
    /// </summary>
    public JsonObject Flags { get; init; } = new();
}
