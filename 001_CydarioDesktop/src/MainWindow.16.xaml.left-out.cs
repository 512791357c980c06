// Left out of the build (see the README): copies of MainWindow members from MainWindow.16.xaml.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.
using Cydario.Control;
using Cydario.Control.Integration;
using Cydario.Core;
using Microsoft.Web.WebView2.Core;
using System.Buffers;
using System.Collections.Frozen;
using System.Globalization;
using System.Collections;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using WF = System.Windows.Forms;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Result is the shared in-flight fetch, and Cursor is the cursor it was requested with;
    /// MatchingOlderMessagePage returns the record only while channel, generation and cursor still
    /// match.
    /// </summary>
    private sealed record OlderMessagePage(
        int Channel,
        int Generation,
        JsonNode Cursor,
        Task<JsonNode?> Result);
}
