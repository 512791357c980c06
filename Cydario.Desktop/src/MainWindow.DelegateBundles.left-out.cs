// Left out of the build (see the README): copies of MainWindow members from MainWindow.DelegateBundles.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// A close request fixes all of these values when it is created, and two requests with
    /// identical fields compare equal.
    /// </summary>
    private sealed record DmCloseRequest(int Account, string Token,
        Cydario.Core.ServerConnection Connection, long Generation, string Server, int Channel,
        int Navigation, int Load);
}
