/*
 * Normalizes spoiler modes to click, moderated or always. Auto-reveal needs a known visible
 * source, plus either always, or moderated in a managed non-direct source.
 */
namespace Cydario.Core;

public static class SpoilerDisplayPolicy
{
    public static string Normalize(string mode) => mode is "moderated" or "always" ? mode : "click";

    public static bool Automatic(string mode, bool knownVisibleSource, bool direct, bool managesSource)
        => knownVisibleSource && (Normalize(mode) == "always" || Normalize(mode) == "moderated" && !direct && managesSource);
}
