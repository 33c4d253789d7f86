namespace Beltatra.Domain;

/// <summary>The product's own name, the vendor of its packaged apps.</summary>
public static class Brand
{
    public const string Product = "Beltatra";
}
