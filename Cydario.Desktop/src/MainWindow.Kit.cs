/*
 * The window's error wrapper and dispatcher hop that every screen uses. Safe runs a piece of
 * work, writes any failure to the app log and shows it as a notice in user text; a cancelled
 * operation stays quiet. Ui queues work onto the window's dispatcher, so handlers raised on other
 * threads update controls on the UI thread, after the current handler has finished. Beside them
 * sit the small tree and surface helpers the screens share.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Runs work and turns a failure into a logged notice. reportBusy shows the busy cursor while
    /// the work runs; action names the operation in the notice.
    /// </summary>
    internal async Task Safe(Func<Task> work, bool reportBusy = true, Func<string>? action = null)
    {
        var cursor = Mouse.OverrideCursor;
        if (reportBusy) Mouse.OverrideCursor = Cursors.AppStarting;
        try { await work(); }
        catch (OperationCanceledException error) when (error is not TaskCanceledException) { }
        catch (Exception error)
        {
            var name = action?.Invoke();
            AppLog.Write("safe", (name is null ? "" : name + ": ") + error);
            Notice(name is null ? UserError.Format(error) : UserError.ForAction(name, error));
        }
        finally { if (reportBusy) Mouse.OverrideCursor = cursor; }
    }

    internal Task Safe(Action work, bool reportBusy = true, Func<string>? action = null)
        => Safe(() => { work(); return Task.CompletedTask; }, reportBusy, action);

    internal Task Safe(string action, Func<Task> work) => Safe(work, true, () => action);

    internal Task Safe(string action, Action work) => Safe(work, true, () => action);

    /// <summary>Queues work on the window's dispatcher; a failure there is logged and shown.</summary>
    internal void Ui(Action work)
        => Dispatcher.BeginInvoke(() =>
        {
            try { work(); }
            catch (Exception error)
            {
                AppLog.Write("ui", error.ToString());
                Notice(UserError.Format(error));
            }
        });

    /// <summary>
    /// Walks the visual tree depth-first, parent before children, so elements inside control
    /// templates are found too. The results are yielded lazily.
    /// </summary>
    internal static IEnumerable<DependencyObject> VisualDescendants(DependencyObject root)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            yield return child;
            foreach (var descendant in VisualDescendants(child)) yield return descendant;
        }
    }

    /// <summary>Moves keyboard focus to the top fixed surface, if one is open.</summary>
    void FocusFixedSurface() => TopFixedSurface?.Focus();

    /// <summary>
    /// Closes the modal when it holds element; with no element the modal closes in any case.
    /// </summary>
    internal void CloseModalOf(FrameworkElement? element)
    {
        if (element is null || _modalHost?.IsAncestorOf(element) == true) CloseModal();
    }
}
