using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Zenlavia.App.Infrastructure;

/// <summary>
/// Resolves a page view-model to its view by naming convention
/// (Foo<b>ViewModel</b> → Foo<b>View</b> in Zenlavia.App.Views).
/// </summary>
public sealed class ViewLocator : DataTemplateSelector
{
    public static FrameworkElement Create(object viewModel)
    {
        // Every "ViewModel" in the name is replaced, not just the suffix.
        var viewName = "Zenlavia.App.Views."
            + viewModel.GetType().Name.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Assembly.GetExecutingAssembly().GetType(viewName);
        // A missing view gives a placeholder instead of throwing.
        return type == null
            ? new TextBlock { Text = "No view for " + viewModel.GetType().Name }
            : (FrameworkElement)Activator.CreateInstance(type)!;
    }

    /// <summary>
    /// Misses are cached as null too, so each type's reflection lookup runs only once.
    /// </summary>
    private static readonly Dictionary<Type, Type?> Cache = new();

    public override DataTemplate? SelectTemplate(object? item, DependencyObject container)
    {
        if (item == null)
        {
            return null;
        }
        // Persistent pages are hosted elsewhere — never re-instantiate them here, or a
        // second view would appear over an already-connected one.
        if (item is IPersistentPage)
        {
            return new DataTemplate(); // renders nothing
        }
        var vmType = item.GetType();
        if (!Cache.TryGetValue(vmType, out var viewType))
        {
            var viewName = "Zenlavia.App.Views."
                + vmType.Name.Replace("ViewModel", "View", StringComparison.Ordinal);
            viewType = Assembly.GetExecutingAssembly().GetType(viewName);
            Cache[vmType] = viewType;
        }
        if (viewType == null)
        {
            // Shows an empty TextBlock when no view matches the convention.
            return new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(TextBlock)) };
        }
        var factory = new FrameworkElementFactory(viewType);
        return new DataTemplate(vmType) { VisualTree = factory };
    }
}
