/*
 * Sets a list row's attached Expanded flag while a context menu or popup opened from that row is
 * open, and plays a reveal animation when the surface opens.
 */
using System.Windows; using System.Windows.Controls; using System.Windows.Controls.Primitives;
using System.Windows.Data; using System.Windows.Media.Animation; using System.Windows.Threading;

namespace Cydario.Desktop;
/// <summary>Marks the row expanded only while its menu or popup is open.</summary>
public static class NavigationRow
{
    public static readonly DependencyProperty ExpandedProperty =
        DependencyProperty.RegisterAttached("Expanded", typeof(bool), typeof(NavigationRow), new PropertyMetadata(false));
    public static bool GetExpanded(DependencyObject element) => (bool)element.GetValue(ExpandedProperty);
    public static void SetExpanded(DependencyObject element, bool value) => element.SetValue(ExpandedProperty, value);
    /// <summary>
    /// Binds the row's flag one-way to the surface's IsOpen and removes the binding once the
    /// surface closes. It does nothing if the anchor isn't inside a ListBoxItem of the list.
    /// </summary>
    internal static void Track(ItemsControl list, FrameworkElement anchor, FrameworkElement surface)
    {
        var row = ItemsControl.ContainerFromElement(list, anchor) as ListBoxItem;
        if (row is null) return;
        BindingOperations.SetBinding(row, ExpandedProperty, new Binding(nameof(Popup.IsOpen)) { Source = surface, Mode = BindingMode.OneWay });
        void Restore()
        {
            // The binding is cleared only if it still points at this surface, so a newer surface
            // tracked on the same row keeps its binding.
            if (BindingOperations.GetBinding(row, ExpandedProperty)?.Source == surface)
                BindingOperations.ClearBinding(row, ExpandedProperty);
        }
        if (surface is ContextMenu menu)
        {
            menu.Opened += (_, _) => UiMotion.Reveal(menu);
            menu.Closed += (_, _) => Restore();
            return;
        }
        if (surface is Popup card)
        {
            card.Opened += (_, _) => { if (card.Child is UIElement content) UiMotion.Reveal(content); };
            card.Closed += (_, _) => Restore();
        }
    }
}
