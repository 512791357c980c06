/*
 * Joins scoped then account role names with " · ", skipping blank names and case-sensitive
 * duplicates; null lists act as empty, which yields an empty string.
 */
namespace Cydario.Core;

/// <summary>Formats administrator labels without exposing an empty separator.</summary>
public static class RoleDisplay
{
    public static string Labels(IEnumerable<string>? scopedNames, IEnumerable<string>? accountNames)
        => string.Join(" · ", (scopedNames ?? Array.Empty<string>())
            .Concat(accountNames ?? Array.Empty<string>())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.Ordinal));
}
