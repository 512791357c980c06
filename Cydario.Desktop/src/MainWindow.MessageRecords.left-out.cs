// Left out of the build (see the README): copies of MainWindow members from MainWindow.MessageRecords.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    private sealed partial record NotificationInboxApi(
        Func<JsonObject, Task<JsonNode>> List,
        Func<int, Task<JsonNode>> GetOne,
        Func<int, Task<JsonNode>> Read,
        Func<JsonNode, Func<bool>, Task> Navigate,
        Func<int[], Task<JsonNode>> ReadMany);
}
