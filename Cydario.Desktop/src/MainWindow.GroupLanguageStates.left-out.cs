// Left out of the build (see the README): copies of MainWindow members from MainWindow.GroupLanguageStates.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.
namespace Cydario.Desktop;

public partial class MainWindow
{
    private sealed partial class GroupCreateForm
    {
        /// <summary>
        /// The invalid flag is sticky: once any check fails, or Detach sets it, this keeps
        /// returning false even if the counters later match again.
        /// </summary>
        internal bool IsCurrent()
        {
            if (!SessionCurrent() || !context.ModalCurrent(owner) || modal != owner._modalOpenVersion)
            {
                invalid = true;
            }

            return !invalid;
        }
    }
}
