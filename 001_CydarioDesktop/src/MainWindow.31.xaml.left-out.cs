// Left out of the build (see the README): copies of MainWindow members from MainWindow.31.xaml.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.
using Cydario;
using Cydario.Controls;
using Cydario.Controls.Native;
using Cydario.Controls.Windows;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;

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
