// Left out of the build (see the README): copies of MainWindow members from MainWindow.xaml.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// One upload state per account, channel and digest text, so the same digest under another
    /// channel or account is a separate entry. Digest strings compare ordinally and
    /// case-sensitively, so renderings of one digest in different letter case would not match.
    /// </summary>
    private readonly Dictionary<(int Account, int Channel, string Digest), AttachmentUploadState> _attachmentUploads = [];
}
