/*
 * Joins scoped then account names with " · ", skipping null lists, blank names and exact
 * duplicates.
 */
namespace Cydario.Core;

public static class RoleDisplay
{
    public static string Labels(IEnumerable<string> scopedNames, IEnumerable<string> accountNames) =>
        string.Join(" · ", (scopedNames ?? []).Concat(accountNames ?? []).Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.Ordinal));
}
