/*
 * Runs the supplied clipboard writer and rethrows only ExternalException or
 * InvalidOperationException as a localized InvalidOperationException that keeps the original as
 * its inner exception.
 */
using System.Runtime.InteropServices;

namespace Cydario.Core;

public static class ClipboardText
{
    public static void Copy(string text, Action<string> writer)
    {
        try { writer(text); }
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException)
        { throw new InvalidOperationException(Localization.T("剪贴板暂时不可用，请稍后重试复制。"), ex); }
    }
}
