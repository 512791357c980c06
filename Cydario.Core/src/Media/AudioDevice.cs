/*
 * Immutable value pairing a device id with a display name, shown by its name in lists.
 */
namespace Cydario.Core.Media;
public record AudioDevice(string Id, string Name)
{
    public override string ToString() => Name;
}
