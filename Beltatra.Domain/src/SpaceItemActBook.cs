/*
 * Checks an act given as JSON and turns it into numbered revisions of a pratica. Read goes through
 * the act's members in a fixed order and stops at the first one that fails, handing back its
 * refusal text; otherwise it hands back SpaceItemActMembers holding detached copies of the JSON.
 * Next turns those members into a revision, numbered from the pratica's last version and
 * identified by a SHA-256 digest. An act whose digest equals the last one gives no revision.
 * WithAct and WithoutAct then copy that revision onto the SpaceItem, or clear it while keeping the
 * version count.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Beltatra.Domain.Spaces;

/// <summary>One recorded act revision of a pratica: the call it writes, what it says it intends, and who wrote it when.</summary>
public sealed record SpaceItemAct(int Version, string Digest, string Tool, JsonObject Arguments, bool FinalAct, string? Intent,
    JsonObject Shown, JsonObject Flags, string WrittenBy, DateTimeOffset WrittenAt);

/// <summary>
/// Reads the «act» member of a spaces.item call — {tool, arguments, final_act?, intent?, shown?, flags?} — and numbers
/// its revisions on a pratica.
/// </summary>
public static partial class SpaceItemActBook
{
    /// <summary>
    /// These are the only member names an act may hold; any other name refuses the whole act.
    /// </summary>
    private static readonly string[] ActMembers = ["tool", "arguments", "final_act", "intent", "shown", "flags"];

    /// <summary>Reads the act one member at a time and returns its members, or the refusal that says how to write it.</summary>
    public static bool Read(JsonElement act, out SpaceItemActMembers? members, out string? refusal)
    {
        // Both outs are set up front, so a false return always leaves members null and a true
        // return leaves refusal null.
        members = null;
        refusal = null;
        // The non-object check must come first, because EnumerateObject below would throw on any
        // other kind. The size limit on the raw text also bounds all the per-member work that
        // follows.
        if (act.ValueKind != JsonValueKind.Object || act.GetRawText().Length > SpaceItemLimits.ActChars)
        {
            refusal = $"act is {{tool, arguments, final_act?, intent?, shown?, flags?}} of at most {SpaceItemLimits.ActChars} characters: the call of an app the operator starts";
            return false;
        }
        // The unknown name is clipped to 40 characters, so a long key cannot blow up the refusal
        // text.
        foreach (var member in act.EnumerateObject())
        {
            if (!ActMembers.Contains(member.Name))
            {
                refusal = $"act.{SpaceItemBook.Clip(member.Name, 40)} is no member of act (tool, arguments, final_act, intent, shown, flags)";
                return false;
            }
        }
        // For example, "github.create_issue" passes the pattern, while "GitHub.create" fails on
        // its capitals and "github" fails for lack of a dot.
        if (!act.TryGetProperty("tool", out var tool) || tool.ValueKind != JsonValueKind.String
            || tool.GetString()!.Length > SpaceItemLimits.ActName || !ToolPattern().IsMatch(tool.GetString()!))
        {
            refusal = $"act.tool is the app.verb to call, such as github.create_issue, of at most {SpaceItemLimits.ActName} characters";
            return false;
        }
        // Every argument name must pass IsName, and every value must pass Chars against ActValue.
        if (!act.TryGetProperty("arguments", out var arguments) || arguments.ValueKind != JsonValueKind.Object
            || arguments.EnumerateObject().Count() > SpaceItemLimits.ActFields
            || arguments.EnumerateObject().Any(argument => !IsName(argument.Name) || Chars(argument.Value) > SpaceItemLimits.ActValue))
        {
            refusal = $"act.arguments is an object of at most {SpaceItemLimits.ActFields} arguments of the tool, each named in at most {SpaceItemLimits.ActName} characters and at most {SpaceItemLimits.ActValue} characters long";
            return false;
        }
        // final stays null when final_act is absent or JSON null; Next then reads that null as
        // false.
        bool? final = null;
        if (act.TryGetProperty("final_act", out var givenFinal) && givenFinal.ValueKind != JsonValueKind.Null)
        {
            if (givenFinal.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                refusal = "act.final_act is true or false: whether the pratica is done once the act is done";
                return false;
            }
            final = givenFinal.GetBoolean();
        }
        string? intent = null;
        if (act.TryGetProperty("intent", out var givenIntent) && givenIntent.ValueKind != JsonValueKind.Null)
        {
            // A non-string intent becomes null, so it falls into the same refusal as one that is
            // too long. The length is measured after trimming, so "  fix  " counts 3.
            intent = givenIntent.ValueKind == JsonValueKind.String ? givenIntent.GetString()!.Trim() : null;
            if (intent is null || intent.Length > SpaceItemLimits.ActIntent || intent.Any(char.IsControl))
            {
                refusal = $"act.intent is one line of at most {SpaceItemLimits.ActIntent} characters: what the act does, in the operator's words";
                return false;
            }
        }
        // shown and flags default to empty objects, so Next always has an object to clone and
        // hash.
        var shown = new JsonObject();
        if (act.TryGetProperty("shown", out var givenShown) && givenShown.ValueKind != JsonValueKind.Null)
        {
            // Every shown key must name an argument that the act actually carries.
            if (givenShown.ValueKind != JsonValueKind.Object
                || givenShown.EnumerateObject().Any(one => !arguments.TryGetProperty(one.Name, out _)
                    || one.Value.ValueKind != JsonValueKind.String || one.Value.GetString()!.Length > SpaceItemLimits.ActShown
                    || one.Value.GetString()!.Any(char.IsControl)))
            {
                refusal = $"act.shown is {{argument: text}}: for an argument of the act, one line of at most {SpaceItemLimits.ActShown} characters the operator reads instead of its value";
                return false;
            }
            // The element is reparsed into a JsonNode, so the members no longer depend on the
            // caller's JsonDocument.
            shown = (JsonObject)JsonNode.Parse(givenShown.GetRawText())!;
        }
        var flags = new JsonObject();
        if (act.TryGetProperty("flags", out var givenFlags) && givenFlags.ValueKind != JsonValueKind.Null)
        {
            if (givenFlags.ValueKind != JsonValueKind.Object
                || givenFlags.EnumerateObject().Any(one => !arguments.TryGetProperty(one.Name, out _)
                    || one.Value.ValueKind != JsonValueKind.Array
                    || one.Value.EnumerateArray().Any(flag => flag.ValueKind != JsonValueKind.String || !IsName(flag.GetString()!))))
            {
                refusal = $"act.flags is {{argument: [flag]}}: for an argument of the act, words of at most {SpaceItemLimits.ActName} characters that the operator should look at";
                return false;
            }
            flags = (JsonObject)JsonNode.Parse(givenFlags.GetRawText())!;
        }
        members = new SpaceItemActMembers(tool.GetString(), (JsonObject)JsonNode.Parse(arguments.GetRawText())!, final, intent)
        {
            Shown = shown,
            Flags = flags,
        };
        return true;
    }

    /// <summary>
    /// The revision an act makes: null when no act is given or when it is the same act as the last one (same digest);
    /// else numbered one past the last version (1 when none), its digest a hash of its content.
    /// </summary>
    public static SpaceItemAct? Next(int? lastVersion, string? lastDigest, SpaceItemActMembers? act, string by, DateTimeOffset now)
    {
        // With no act there is nothing to record, so the pratica gets no new revision.
        if (act is null)
        {
            return null;
        }
        // Defaults are filled in before hashing, so an act that leaves final_act out and one that
        // gives it as false hash alike. Arguments keep the caller's order, so reordering them
        // changes the digest.
        var content = new JsonObject
        {
            ["tool"] = act.Tool,
            ["arguments"] = act.Arguments?.DeepClone() ?? new JsonObject(),
            ["final_act"] = act.FinalAct ?? false,
            ["intent"] = act.Intent,
            ["shown"] = act.Shown.DeepClone(),
            ["flags"] = act.Flags.DeepClone(),
        };
        // The digest is the SHA-256 of the content's UTF-8 JSON text, as 64 lowercase hex
        // characters.
        var digest = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(content.ToJsonString())));
        // Sending the same act again therefore adds no revision and leaves the version as it was.
        // When there is no last act, lastDigest is null and can never match.
        if (digest == lastDigest)
        {
            return null;
        }
        // With no last version this gives 1; with last version 3 it gives 4. Cloning the arguments
        // keeps the revision from sharing nodes with content or with the caller's act.
        return new SpaceItemAct((lastVersion ?? 0) + 1, digest, act.Tool ?? "", (JsonObject)content["arguments"]!.DeepClone(),
            act.FinalAct ?? false, act.Intent, (JsonObject)act.Shown.DeepClone(), (JsonObject)act.Flags.DeepClone(), by, now);
    }

    /// <summary>The pratica carrying the act as its current one, its act seen at <paramref name="seen"/>.</summary>
    public static SpaceItem WithAct(SpaceItem item, SpaceItemAct act, int? seen) => item with
    {
        ActVersion = act.Version,
        ActDigest = act.Digest,
        ActBy = act.WrittenBy,
        ActAt = act.WrittenAt,
        ActSeen = seen,
    };

    /// <summary>The pratica with no current act; the last version number stays, so the next act numbers on from it.</summary>
    public static SpaceItem WithoutAct(SpaceItem item) => item with
    {
        ActLastVersion = item.ActVersion ?? item.ActLastVersion,
        ActVersion = null,
        ActDigest = null,
        ActBy = null,
        ActAt = null,
        ActSeen = null,
    };

    /// <summary>
    /// A name is 1 to ActName characters with no control character. The same rule covers argument
    /// names and flag words.
    /// </summary>
    private static bool IsName(string name) => name.Length is > 0 and <= SpaceItemLimits.ActName && !name.Any(char.IsControl);

    /// <summary>
    /// A string counts its characters; any other value counts its raw JSON text, so 12.5 counts 4.
    /// </summary>
    private static int Chars(JsonElement value) => value.ValueKind == JsonValueKind.String ? value.GetString()!.Length : value.GetRawText().Length;

    /// <summary>
    /// The pattern is one lowercase word, a dot, then another. Each word starts with a lowercase
    /// letter and continues with lowercase letters, digits or underscores.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9_]*\\.[a-z][a-z0-9_]*$")]
    private static partial Regex ToolPattern();
}
