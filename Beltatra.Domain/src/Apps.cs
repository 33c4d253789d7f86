namespace Beltatra.Domain.Apps;

public enum AppCategory
{
    Work,
}

/// <summary>How an app is reached: its own way, a browser, or both.</summary>
public sealed record AppWay(IReadOnlyList<string> Ways)
{
    public static AppWay Of(params string[] ways) => new(ways);
}

/// <summary>An app's icon file, the colour of the field behind it and its scale there.</summary>
public sealed record AppIcon(string File)
{
    public string? Field { get; init; }

    public double Scale { get; init; } = 1;
}

/// <summary>How a packaged app describes itself.</summary>
public sealed record AppDescriptor(string Id, string Name, string Description, string Vendor, AppCategory Category, Version Version, AppWay Way)
{
    public string? Summary { get; init; }

    public AppIcon? Icon { get; init; }
}

/// <summary>One skill of an app: markdown that says how to use its operations.</summary>
public sealed record AppSkill(string AppId, string Name, Version Version, string Markdown);
