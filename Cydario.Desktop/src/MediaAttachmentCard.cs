/*
 * The rounded frame around an inline image or video attachment in a message. Its size follows the
 * preview inside it: a preview whose aspect changes re-measures the nearest card.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cydario.Desktop;

internal sealed class MediaAttachmentCard : Border
{
    public MediaAttachmentCard()
    {
        CornerRadius = new CornerRadius(8);
        ClipToBounds = true;
        HorizontalAlignment = HorizontalAlignment.Left;
        Margin = new Thickness(0, 4, 0, 4);
    }
}
