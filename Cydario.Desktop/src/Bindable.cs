/*
 * Raises PropertyChanged for models whose properties change through Set or an explicit Changed
 * call.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Cydario.Desktop;

// Small INotifyPropertyChanged base for models the shell mutates directly
// rather than through a bound setter.
public class Bindable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values leave the field alone, raise nothing and return false, so callers can tell
        // whether anything changed.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    public void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
