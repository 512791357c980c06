/*
 * Immutable value pairing a numeric id, a creation string and a display name, shown by its name in
 * lists.
 */
namespace Cydario.Core.Media;
public record AudioApplication(int Id, string Created, string Name)
{
    public override string ToString() => Name;
}
