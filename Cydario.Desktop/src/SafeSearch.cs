using System.Windows;
using System.Windows.Controls;

namespace Cydario.Core;

/// <summary>
/// Visibility of one element of a searchable list: shown while the search is empty or when the
/// text the element shows contains the search (ignoring case), hidden otherwise. The text is read
/// through the logical tree, so an element that is not placed in the panel yet is read as well.
/// </summary>
internal static class SafeSearch
{
    public static Visibility SearchVisibility(FrameworkElement element, string? query, Panel panel)
    {
        var needle = (query ?? "").Trim();
        if (needle.Length == 0) return Visibility.Visible;
        return Texts(element).Any(text => text.Contains(needle, StringComparison.CurrentCultureIgnoreCase))
            ? Visibility.Visible : Visibility.Collapsed;
    }

    static IEnumerable<string> Texts(DependencyObject element)
    {
        switch (element)
        {
            case TextBlock block: yield return block.Text; break;
            case TextBox box: yield return box.Text; break;
            case ContentControl { Content: string content }: yield return content; break;
        }
        foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
            foreach (var text in Texts(child)) yield return text;
    }
}
