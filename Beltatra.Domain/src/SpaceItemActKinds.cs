namespace Beltatra.Domain.Spaces;

/// <summary>The item act answer's per-column kinds.</summary>
public static class SpaceItemActKinds
{
    /// <summary>
    /// These four strings are the kinds an act answer can name for a column.
    /// </summary>
    public const string Text = "text";
    public const string Number = "number";
    public const string Integer = "integer";
    public const string Boolean = "boolean";
    /// <summary>Every declared kind outside the four above.</summary>
    public const string Other = "other";
}
