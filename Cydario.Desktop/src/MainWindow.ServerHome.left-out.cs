// Left out of the build (see the README): copies of MainWindow members from MainWindow.ServerHome.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{

    /// <summary>
    /// The null is cast so the call resolves to the overload that takes a ProfileActionApi.
    /// </summary>
    void ShowProfile(int id) => ShowProfile(id, (ProfileActionApi?)null);
}
