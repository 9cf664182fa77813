namespace Zenlavia.App.Infrastructure;

/// <summary>Marks a view-model as a nav page.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class PageAttribute(string title, string glyph, int order = 0, string group = "") : Attribute
{
    public string Title { get; } = title;
    public string Glyph { get; } = glyph;
    public int Order { get; } = order;
    /// <summary>Empty for a top-level page; otherwise the nav group it sits under.</summary>
    public string Group { get; } = group;
}
