// Left out of the build (see the README): copies of MainWindow members from MainWindow.AttachmentTransfer.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    private sealed partial record MentionScope(
        ServerConnection? Connection, int Account, int Channel, long Access, long Permissions);
}
