namespace Beltatra.Domain.Spaces;

/// <summary>The two natural recording hands: the model through the composed commands, an operator through the admin hand.</summary>
public static class SpaceItemGivers
{
    /// <summary>
    /// Who recorded an item: only these two values are defined here.
    /// </summary>
    public const string Model = "model";
    public const string Operator = "operator";
}
